using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    // Per-file run history: the persisted, sticky HasRun flag plus volatile
    // per-scan recency state (recently run, distinct process count and the
    // first/last process start times). The volatile fields are never persisted.
    public class HasRunRecord
    {
        /// <summary>
        /// The only field written to HasRunData.json; it stays true once set, apart from explicit
        /// AddOrUpdate calls.
        /// </summary>
        public bool HasRun { get; set; }

        // Volatile recency state, rebuilt on every sync and never persisted.
        [JsonIgnore]
        public bool HasRecentlyRun { get; set; }

        [JsonIgnore]
        public int ProcessStartCount { get; set; }

        [JsonIgnore]
        public DateTime? FirstStartTimeUtc { get; set; }

        [JsonIgnore]
        public DateTime? LastStartTimeUtc { get; set; }

        // Distinct PIDs counted during the current sync so a PID is never
        // counted twice.
        [JsonIgnore]
        public HashSet<int> CountedPids { get; set; }

        public void ResetRecency()
        {
            HasRecentlyRun = false;
            ProcessStartCount = 0;
            FirstStartTimeUtc = null;
            LastStartTimeUtc = null;
            CountedPids = null;
        }

        // Property names of the volatile recency fields.
        public static readonly string[] VolatileRecencyFieldNames =
        {
            "hasRecentlyRun",
            "processStartCount",
            "firstStartTimeUtc",
            "lastStartTimeUtc"
        };
    }
}
