/*
 * Holds four strings named Wmi, Process, Service and Device. Each one is cut from the right to
 * 1024 characters when it is written to JSON.
 */
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    public class EncryptionEvidence
    {
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string Wmi { set; get; }
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string Process { set; get; }
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string Service { set; get; }
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string Device { set; get; }
    }
}
