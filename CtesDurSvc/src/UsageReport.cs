using System;
using System.Collections.Generic;
using CtesDurSvc;
using Newtonsoft.Json;

namespace CtesUsgSvc
{
    /// <summary>
    /// One day's report, kept in Temp as yyyyMMdd.json.
    /// </summary>
    public class UsageReport : IUsageReport
    {
        /// <summary>
        /// The report's day as written, without its offset.
        /// </summary>
        [JsonIgnore]
        public DateTime reportDate
        {
            get { return reportDateISO.DateTime; }
        }

        [JsonProperty("reportDate")]
        [JsonConverter(typeof(DateWithISOTimezoneOffsetConverter))]
        public DateTimeOffset reportDateISO { get; set; }

        public List<UsageEvent> events { get; set; } = new List<UsageEvent>();
        public List<UsageEntry> usage { get; set; } = new List<UsageEntry>();
    }
}
