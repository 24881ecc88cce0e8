/*
 * Defines an event trigger of type DataPoint whose identity is the id supplied by the caller. The
 * logger goes to the EventTrigger base class, and TriggerName gives the name "datapoint" for this
 * kind.
 */
namespace pluggableshared
{
    using Newtonsoft.Json;
    using Ixbeza.Common;
    using Ixbeza.PluginCore;
    using JsonLogic.Net;

    public class DataPointEventTrigger : EventTrigger
    {
        public const string TriggerName = "datapoint";

        public override EventTriggerTypes EventType { get { return EventTriggerTypes.DataPoint; } }
        public override string Id { get { return _id; } }
        private string _id { get; set; }
        public DataPointEventTrigger(string id, ILogService logger) : base(logger)
        {
            _id = id;
        }
    }
}
