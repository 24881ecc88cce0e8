/*
 * Declares a watcher that can be started and stopped, with three read-only flags and a call that
 * hands ApplicationMetric items to a callback the caller supplies.
 */
using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IApplicationWatcher
    {
        bool IsRunning { get; }
        bool CollectPerformanceData { get; }
        bool EnableHasRunActive { get; }
        void Start();
        void Stop();
        void CollectMetrics(Action<IEnumerable<ApplicationMetric>> collect);
    }
}
