/*
 * Event trigger for monitor power status changes. Its Id is the power status name, taken by
 * casting the trigger's Arg to MonitorPowerStatus, and it falls back to MonitorUnknown when Arg is
 * null or the cast throws.
 */
using Ixbeza.Common;

namespace pluggableshared
{
    /// <summary>
    /// Represents a monitor power status change event trigger
    /// <monitorpowerstatuschange>
    /// </summary>
    public class MonitorPowerStatusChangeEventTrigger : EventTrigger
    {
        public const string TriggerName = "monitorpowerstatuschange";

        public override string Id { get { return PowerStatus.ToString(); } }
        public MonitorPowerStatus PowerStatus
        { 
            get 
            {
                MonitorPowerStatus p = MonitorPowerStatus.MonitorUnknown;
                if (this.Arg != null)
                {
                    try
                    {
                        // An Arg whose boxed type cannot be unboxed to the enum, such as a string,
                        // makes this throw, and the status stays unknown.
                        p = (MonitorPowerStatus)this.Arg;
                    }
                    catch { }
                }
                return p;
            }
        }
        public override EventTriggerTypes EventType { get { return EventTriggerTypes.MonitorPowerStatusChange; } }

        public MonitorPowerStatusChangeEventTrigger(ILogService logger) : base(logger)
        { }
    }
}
