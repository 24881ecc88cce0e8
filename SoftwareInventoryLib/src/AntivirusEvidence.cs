using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The reporting executable that Security Center names for the application's antivirus
    /// product, capped at 1024 characters, shortened in the middle, when written to JSON.
    /// </summary>
    public class AntivirusEvidence
    {
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Middle)]
        public string ReportingPath { set; get; }
    }
}
