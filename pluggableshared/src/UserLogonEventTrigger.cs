namespace pluggableshared
{
    /// <summary>
    /// Event-driven like SystemRestartEventTrigger, but it keeps the base NextTriggerTime instead
    /// of overriding it.
    /// </summary>
    public class UserLogonEventTrigger : EventTrigger
    {
        // what our trigger is called in the policy, not the actual event class type name.
        public const string TriggerName = "userlogon";

        public override EventTriggerTypes EventType { get { return EventTriggerTypes.UserLogon; } }

        public UserLogonEventTrigger(Ixbeza.Common.ILogService logger) : base(logger) { }

    }
}
