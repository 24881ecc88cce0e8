/*
 * Holds a list of service names, serialized to JSON through MaxStringLengthListConverter with
 * arguments 1024 and TruncateType.Right.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    public class ServiceEvidence
    {
        /// <summary>
        /// Work service names
        /// </summary>
        [JsonConverter(typeof(MaxStringLengthListConverter), 1024, TruncateType.Right)]
        public List<string> ServiceNames { get; set; } = new List<string>();
    }
}
