/*
 * Holds an operating-system component name whose JSON runs through a length-limiting converter set
 * to 1024.
 */
using Ixbeza.Common;
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    public class OsComponentEvidence
    {
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string OsComponentName { get; set; } = string.Empty;
    }
}
