using Ixbeza.Common;
using JsonLogic.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace pluggableshared
{
    //EventTriggerTypes
    // Specifies the type of event that will be raised by a IEventTrigger.
    // When the Event Trigger Condition is true, it tells the Payload associated
    // with the IEventTrigger to run by calling Set on IEventTrigger.  The Set method
    // in turn calls its parent IPayloadDefinition's SetEventTrigger method.  When
    // the IPayloadDefinition.SetEventTrigger is called it find's all IEventTrigger's who
    // have the given EventTriggerTypes, and calls those Event Trigger's IEventTrigger. By using
    // one IEventTrigger for custom events, such as UpdateAppId,  allows the underlying
    // trigger to be what ever is necessary, such as running HTTP API for Telemetry.
    public enum EventTriggerTypes
    {
        Unknown,

        // Used by a Network Change Event that polls if for a change in the
        // public IP address.  This event can run a JsonLogic operation to see
        // if it is running on a Cisco Umbrella managed network.  The JsonLogic operation
        // accepts one IP address array of Cisco Umbrella [public] IPs that redirect to the
        // router most directly connected and returns TRUE if any of the IPs are found.
        PublicIPChange,

        /// <summary>
        /// AnyNetworkChange, SSIDChange and BSSIDChange are values StartSchedulers passes to the
        /// network monitor when a trigger uses them.
        /// </summary>
        AnyNetworkChange,

        SSIDChange,

        BSSIDChange,

        // An interface becomes active with an IP address after DHCP lease has been acquired,
        // after startup, can happen
        NetworkUp,

        // An interface's IP address is no longer valid, after startup a NetworkChange event 
        // is raised if any network interfaces are invalid. DHCP lease was lost, or
        // or is about to be released so network is no longer valid. 
        // An active interface becomes non-active
        NetworkDown,

        Continuous,

        NetworkProbeTime,

        /// <summary>
        /// StartSchedulers sets triggers of this type when a payload's hash differs from the saved
        /// hash or no saved result exists.
        /// </summary>
        PayloadChange,

        /// <summary>
        /// Raised once per policy when the boot time moves by more than a minute between process
        /// starts.
        /// </summary>
        SystemRestart,
    }

    public interface IEventTrigger : IPayloadTrigger
    {
        EventTriggerTypes EventType { get; }

        Boolean Set(Object context);
    }

    public abstract partial class EventTrigger : IEventTrigger
    {
        private readonly ILogService _logger;

        public EventTrigger(ILogService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Marks the trigger so it is evaluated once. It always returns false, so callers cannot
        /// use the result to tell whether anything ran. The context argument is ignored here.
        /// </summary>
        public Boolean Set(Object context)
        {
            _logger.Log(LogLevel.Debug, $"Event Trigger Setting to TRUE {this.EventType.ToString()}");

            _setToEvaluateTriggerOnce.Set();

            return false;
        }

        /// <summary>
        /// Order -500 writes the condition fields ahead of the usual properties in the serialized
        /// JSON.
        /// </summary>
        [JsonProperty(Order = -500)]
        [JsonConverter(typeof(StringEnumConverter))]
        public triggerConditionTypes TriggerConditions { get; set; } = triggerConditionTypes.always;

        [JsonProperty(Order = -500)]
        public string TriggerConditionJsonLogic { get; set; } = string.Empty;

        public abstract EventTriggerTypes EventType
        {
            get;
        }

    }



}
