/*
 * Wraps one scan's applications with a schema version, scan and reboot timestamps and hashes for
 * JSON output. An empty application list and a blank config hash are left out of the output.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public class ApplicationPayload : IApplicationPayload
    {
        public const string PAYLOAD_VERSION = "1.3";
        /// <summary>
        /// Defaults to the constant and has no public setter, so callers cannot change the reported
        /// schema version.
        /// </summary>
        public string PayloadSchemaVersion { get; private set; } = PAYLOAD_VERSION;
        public string ApplicationsHash { get; set; }
        public string SngVersion { get; set; }
        public string ConfigHashSha256 { get; set; }
        [JsonConverter(typeof(DateFormatConverter), "yyyy'-'MM'-'ddTHH'\\:'mm'\\:'ss'.'fffZ")]
        public DateTime ScanTimeUtc { get; set; }
        [JsonConverter(typeof(DateFormatConverter), "yyyy'-'MM'-'ddTHH'\\:'mm'\\:'ss'.'fffZ")]
        public DateTime ScanEndTimeUtc { get; set; }
        [JsonConverter(typeof(DateFormatConverter), "yyyy'-'MM'-'ddTHH'\\:'mm'\\:'ss'.'fffZ")]
        public DateTime LastRebootUtc { get; set; } // ESP-15835 to provide emui reboot signal
        public bool HasCorrelated { get; set; }
        private List<Application> _applications = new List<Application>();

        public List<Application> Applications
        {
            get { return _applications;  }
            set { _applications = value;  }
        }

        /// <summary>
        /// Applications is omitted when the list has no entries.
        /// </summary>
        public bool ShouldSerializeApplications()
        {
            return _applications.Count > 0;
        }

        /// <summary>
        /// ConfigHashSha256 is omitted when null, empty or only whitespace.
        /// </summary>
        public bool ShouldSerializeConfigHashSha256()
        {
            return !String.IsNullOrWhiteSpace(ConfigHashSha256);
        }
    }
}
