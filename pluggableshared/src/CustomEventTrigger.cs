/*
 * Defines an event trigger of type Custom whose identity is the id supplied by the caller. The
 * logger is handed to the EventTrigger base class, and TriggerName gives the name "custom" for
 * this kind.
 */
namespace pluggableshared
{
    using Newtonsoft.Json;
    using Ixbeza.Common;
    using Ixbeza.PluginCore;
    using JsonLogic.Net;

    public class CustomEventTrigger : EventTrigger
    {
        public const string TriggerName = "custom";
        public override EventTriggerTypes EventType { get { return EventTriggerTypes.Custom; } }
        public override string Id { get { return _id; } }
        private string _id { get; set; }

        public CustomEventTrigger(string id, ILogService logger) : base(logger)
        {
            _id = id;
        }

    }
}
