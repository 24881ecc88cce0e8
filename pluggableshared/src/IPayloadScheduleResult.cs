/*
 * Holds a named payload's hash with its last scan and last payload times.
 */
using System;

namespace pluggableshared
{
    public interface IPayloadScheduleResult
    {
        public string Name { get; set; }
        public string Hash { get; set; }
        public DateTime LastScanTime { get; set; }
        public DateTime LastPayloadTime { get; set; }
    }
}
