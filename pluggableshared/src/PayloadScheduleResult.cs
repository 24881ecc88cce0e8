/*
 * Records one payload's policy, hash and last scan and payload times; both times default to
 * DateTime.MinValue when never set.
 */
using System;

namespace pluggableshared
{
    public class PayloadScheduleResult : IPayloadScheduleResult
    {
        public string Name { get; set; }
        public string Policy { get; set; }
        public string Hash { get; set; }
        public DateTime LastScanTime { get; set; } = DateTime.MinValue;
        public DateTime LastPayloadTime { get; set; } = DateTime.MinValue;
    }
}
