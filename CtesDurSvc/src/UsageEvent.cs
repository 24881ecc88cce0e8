/*
 * One usage event as written into the report's JSON: its type, its time, and the user, boot,
 * network and Wi-Fi details, all as text. eventDate is read back from eventDateISO and is not
 * serialized.
 */
using System;
using Newtonsoft.Json;

namespace CtesUsgSvc
{
    public class UsageEvent
    {
        public UsageEventTypes eventType { get; set; }
        public string eventDateISO { get; set; }
        public string lastBootTimeISO { get; set; }
        public string userName { get; set; }
        public string orgUnits { get; set; }
        public string domain { get; set; }
        public string ipV4Address { get; set; }
        public string ipV6Address { get; set; }
        public string publicIp { get; set; }
        public string publicIPv6 { get; set; }
        public string defaultGateWay { get; set; }
        public string defaultGateWayIPv6 { get; set; }
        public string networkSSID { get; set; }
        public string bssId { get; set; }
        public string skippedSleeps { get; set; }
        public string skippedWakes { get; set; }

        /// <summary>
        /// The time of eventDateISO, the only one of the two that is stored.
        /// </summary>
        [JsonIgnore]
        public DateTimeOffset eventDate
        {
            get
            {
                DateTimeOffset date;
                // A null or unparseable eventDateISO leaves date at default(DateTimeOffset), the
                // year-1 value with zero offset, instead of throwing.
                DateTimeOffset.TryParse(eventDateISO, out date);
                return date;
            }
        }
    }
}
