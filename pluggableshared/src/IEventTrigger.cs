/*
 * Extends payload triggers with an event id, an event type, a Set signal and a WaitToken.
 */
using System.Threading;

namespace pluggableshared
{
    public interface IEventTrigger : IPayloadTrigger
    {
        const string TriggerName = "events";
        string Id {get;}
        EventTriggerTypes EventType { get; }
        void Set(object args);
        CancellationToken WaitToken { get; }
        void CatchUpToLatest();
    }
}
