using System.Collections.Generic;

namespace pluggableshared
{
    // This class and children is deserialized from the jsonPolicy element in the
    // causeprocessor component config. It contains the definition of payloads to be
    // produced.
    // Note that this interface also contains "policy evaluation behavior" options such
    // as traceLevel, outputFormat, so in a sense is not just a data structure.
    public interface IPolicyV1
    {
        List<IPayloadDefinition> Payloads { get; set; }

        /// <summary>
        /// This is used by policy editors to inject event trigger into policy directly without involving scheduler. 
        /// This bypasses whole payload triggering logic (such as cooloff period, periodic/event trigger, etc.) and immediately executes the payload/policy action.
        /// </summary>
        void RaisePayloadEventTrigger(EventTriggerTypes eventTriggerType, object args);
        /// <summary>
        /// This is used by policy editors to inject event trigger into policy directly without involving scheduler.
        /// This bypasses whole payload triggering logic (such as cooloff period, periodic/event trigger, etc.) and immediately executes the payload/policy action.
        /// </summary>
        void RaisePayloadEventTrigger(EventTriggerTypes eventTriggerType, string id, object args);
    }
}
