/*
 * Event trigger that reports PublicIpChange as its type, so PolicyV1 routes public IP change
 * events to it; everything else is inherited from EventTrigger.
 */
using Ixbeza.Common;

namespace pluggableshared
{
    public class PublicIPChangeEventTrigger : EventTrigger, IEventTrigger
    {
        public const string TriggerName = "publicipchange";

        public override EventTriggerTypes EventType { get => EventTriggerTypes.PublicIpChange; }

        public PublicIPChangeEventTrigger(ILogService logger): base(logger)
        {

        }
    }
}
