using System.Collections.Generic;

namespace pluggableshared
{
    /// <summary>
    /// Provides APIs to start event triggering of endpoint network changes and stopping those events.
    /// This keeps track of only entering/leaving NetworkAvailable state. Specific calling point
    /// can determine what action to take.
    /// </summary>
    public interface IMonitorNetworkChange
    {
        /// <summary>
        /// Only the event types in triggerTypes are raised; Stop ends them.
        /// </summary>
        void Start(List<EventTriggerTypes> triggerTypes);

        void Stop();

        /// <summary>
        /// canRetry lets the caller allow another attempt when the network state cannot yet be
        /// determined.
        /// </summary>
        void ProcessNetworkAddressChanged(bool canRetry);
    }
}
