/*
 * Lists registry keys as evidence, serialized via MaxStringLengthListConverter with limit 1024 and
 * TruncateType.Middle.
 */
using System.Collections.Generic;
using Ixbeza.Common;
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    public class RegistryEvidence
    {
        [JsonConverter(typeof(MaxStringLengthListConverter), 1024, TruncateType.Middle)]
        public List<string> Keys { get; set; } = new List<string>();
    }
}
