/*
 * Policy settings read from JSON; ConfigHashSha256 is never serialized, and IsDefault stays true
 * until PolicyConfig loads a file.
 */
using System;
using Newtonsoft.Json;

namespace CtesDurSvc
{
    public class Policy
    {
        [JsonIgnore] 
        public string ConfigHashSha256 { get; set; } = String.Empty;
        public bool IsDefault { get; set; } = true;

        public int SleepWakeDelay { get; set; } = Constants.SleepWakeDelaySecs;

        public int PolicyCheckIntervalSecs { get; set; } = 600;
    }
}
