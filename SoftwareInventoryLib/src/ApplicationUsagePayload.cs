/*
 * Holds one application usage report (schema version, timestamp, applications, hourly summaries)
 * and checks whether it falls on a given UTC calendar day.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SoftwareInventoryLib
{
    public class ApplicationUsagePayload : IApplicationUsagePayload
    {
        public const string PAYLOAD_VERSION = "1.0";      

        public string PayloadSchemaVersion { get; private set; } = PAYLOAD_VERSION;

        /// <summary>
        /// Writes milliseconds and the UTC offset, so the local report time can be read back
        /// unambiguously.
        /// </summary>
        [JsonConverter(typeof(DateFormatConverter), "yyyy'-'MM'-'ddTHH'\\:'mm'\\:'ss'.'fffzzz")]
        public DateTime ReportDate { get; set; } = DateTime.Now;

        public List<Application> Applications { get; set; } = new List<Application>();

        public List<HourlyUsageSummary> AppUsageReport { get; set; } = new List<HourlyUsageSummary>();

        public bool IsReportForUtcDate(DateTime utcDate)
        {
            if(utcDate.Kind != DateTimeKind.Utc)
            {
                // Local or Unspecified values are converted to UTC, so both dates compare on the
                // same clock.
                utcDate = utcDate.ToUniversalTime();
            }

            DateTime reportForUTC = ReportDate.ToUniversalTime();
            // Compares only the calendar date, ignoring time of day.
            return (reportForUTC.Year == utcDate.Year && reportForUTC.Month == utcDate.Month && reportForUTC.Day == utcDate.Day);
        }
    }
}
