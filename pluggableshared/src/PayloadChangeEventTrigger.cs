using System;
using Ixbeza.Common;

namespace pluggableshared
{
    /// <summary>
    /// Represents a custom event trigger that can be called from the ProtoRulesPolicy Engine <pluggableshared/PolicyTriggerSource.cs>
    /// <payloadchange>
    /// </summary>
    public class PayloadChangeEventTrigger : EventTrigger
    {
        public const string TriggerName = "payloadchange";

        public override EventTriggerTypes EventType { get { return EventTriggerTypes.PayloadChange; } }

        public PayloadChangeEventTrigger(ILogService logger) : base(logger)
        { }

        // the payload change event can never approach a cron schedule or a alarm schedule
        // it only fires on an actual payload change
        public override DateTimeOffset NextTriggerTime(DateTime lastScanTimeUtc)
        {
            return DateTimeOffset.MaxValue;
        }
    }
}
