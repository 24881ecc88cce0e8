using System;

namespace pluggableshared
{
    /// <summary>
    /// Fired by a restart event, not by time.
    /// </summary>
    public class SystemRestartEventTrigger : EventTrigger
    {
        // what our trigger is called in the policy, not the actual event class type name.
        public const string TriggerName = "systemrestart";

        public override EventTriggerTypes EventType { get { return EventTriggerTypes.SystemRestart; } }

        public SystemRestartEventTrigger(Ixbeza.Common.ILogService logger) : base(logger) { }

        /// <summary>
        /// MaxValue lies after any real time, so a comparison against the current time never finds
        /// this trigger due.
        /// </summary>
        public override DateTimeOffset NextTriggerTime(DateTime lastScanTimeUtc)
        {
            // we are event based, we will be triggered elsewhere we can't forsee the next trigger time 
            return DateTimeOffset.MaxValue;
        }
    }
}
