/*
 * Holds product, version and company strings. Each is serialized through MaxStringLengthConverter
 * with the arguments 1024 and TruncateType.Right, and the constructor sets all three.
 */
using System;
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    public class MetaData
    {
        [Newtonsoft.Json.JsonConverter(typeof(MaxStringLengthConverter), 1024, MaxStringLengthConverter.TruncateType.Right)]
        public String Product { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(MaxStringLengthConverter), 1024, MaxStringLengthConverter.TruncateType.Right)]
        public String Version { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(MaxStringLengthConverter), 1024, MaxStringLengthConverter.TruncateType.Right)]
        public String Company { get; set; }

        public MetaData(String prod, String ver, String comp)
        {
            Product = prod;
            Version = ver;
            Company = comp;
        }
    }
}
