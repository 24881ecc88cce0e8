/*
 * Event trigger of the SSIDChange type; StartSchedulers gathers each distinct trigger type and
 * passes the list to network change monitoring.
 */
using Ixbeza.Common;

namespace pluggableshared
{
    public class SSIDChangeEventTrigger : EventTrigger
    {
        public const string TriggerName = "ssidchange";

        public SSIDChangeEventTrigger(ILogService logger) : base(logger)
        {
        }

        public override EventTriggerTypes EventType
        {
            get
            {
                // The inherited Set method logs this value and then signals a one-time trigger
                // evaluation.
                return EventTriggerTypes.SSIDChange;
            }
        }
    }
}
