/*
 * Holds one product record. The regex patterns, name, version and paths are marked JsonIgnore, so
 * they stay in memory only. JSON output carries just DefFile, DefDate, Status and the error code,
 * and each is capped by MaxStringLengthConverter. DefFile keeps both of its ends when cut, while
 * the others are cut from the right.
 */
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    public class AVProduct
    {
        [JsonIgnore]
        public string NameMatchRegex { get; set; }

        [JsonIgnore]
        public string PublisherMatchRegex { get; set; }
        [JsonIgnore]
        public string Name { get; set; } = "";

        [JsonIgnore]
        public string Version { get; set; } = "";

        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Middle)]
        public string DefFile { get; set; } = "";
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string DefDate { get; set; } = "";
        [JsonConverter(typeof(MaxStringLengthConverter), 100, TruncateType.Right)]
        public string Status { get; set; } = "";

        [JsonIgnore]
        public string ExePath { get; set; } = "";
        [JsonIgnore]
        public string ReportingPath { get; set; } = "";
        [JsonIgnore]
        public string InstallPath { get; set; } = "";
        /// <summary>
        /// Serialized under the name errorCode; the default value is kept until some caller assigns
        /// another.
        /// </summary>
        [JsonProperty("errorCode")]
        [JsonConverter(typeof(MaxStringLengthConverter), 100, TruncateType.Right)]
        public string InnerErrorCode { get; set; } = "AVP206";
    }
}
