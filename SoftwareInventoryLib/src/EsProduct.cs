/*
 * Holds one product record, with drive, hardware encryption and key fields, for JSON output
 * through Newtonsoft.Json. Each serialized string goes through MaxStringLengthConverter with a
 * length limit and TruncateType.Right. Name, Ver, DetectedBy, DetectedValue and PathNames carry
 * JsonIgnore, so they stay in memory but are left out of the JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public class EsProduct
    {
        /// <summary>
        /// The converter arguments are the length limit (100 here, 1024 for the longer text fields)
        /// and the truncation side.
        /// </summary>
        [JsonConverter(typeof(MaxStringLengthConverter), 100, TruncateType.Right)]
        public string AllDrivesEncrypted { get; set; }
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string DebugString { get; set; }
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string ErrorString { get; set; }
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string HDDDescription { get; set; }
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string HDDFirmware { get; set; }
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string HDDSerialNumber { get; set; }
        [JsonConverter(typeof(MaxStringLengthConverter), 100, TruncateType.Right)]
        public string HWEncryption { get; set; }
        [JsonIgnore]
        public string Name { get; set; }
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string Status { get; set; }
        [JsonIgnore]
        public string Ver { get; set; }
        [JsonIgnore]
        public string DetectedBy { get; set; }
        [JsonIgnore]
        public string DetectedValue { get; set; }
        /// <summary>
        /// Algorithm, AppStart and KeySize start as "N/A", so an unset value serializes as that
        /// text rather than null.
        /// </summary>
        [JsonConverter(typeof(MaxStringLengthConverter), 100, TruncateType.Right)]
        public string Algorithm { get; set; } = "N/A";
        [JsonConverter(typeof(MaxStringLengthConverter), 100, TruncateType.Right)]
        public string AppStart { get; set; } = "N/A";
        [JsonConverter(typeof(MaxStringLengthConverter), 100, TruncateType.Right)]
        public string KeySize { get; set; } = "N/A";
        /// <summary>
        /// Starts as an empty list, so paths can be added without a null check.
        /// </summary>
        [JsonIgnore]
        public List<string> PathNames { get; set; } = new List<string>();

    }
}
