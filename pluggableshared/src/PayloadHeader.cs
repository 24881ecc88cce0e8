/*
 * Carries header fields for a payload: name, collection time in UTC, reason, version and platform.
 */
using System;

namespace pluggableshared
{
    public class PayloadHeader
    {
        public string PayloadName { get; set; }
        public DateTime CollectionUtc { get; set; }
        public string Reason { get; set; }
        public string Version  { get; set; }
        public string Platform { get; set; }
    }
}
