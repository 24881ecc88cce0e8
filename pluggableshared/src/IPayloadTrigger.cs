/*
 * Declares a named trigger checked against the last-scan and current UTC times, which also
 * predicts its next time.
 */
using System;

namespace pluggableshared
{
    public interface IPayloadTrigger
    {
        string Name { get; }
        bool IsTriggerSatisfied(DateTime lastScanTimeUtc, DateTime timeNowUtc);
        DateTimeOffset NextTriggerTime(DateTime lastScanTimeUtc);
        void Reset();
    }
}
