using System;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Follows the running processes of registered applications. Watching belongs to the usage
    /// monitoring; until that work fills Start, it throws, so the watcher never runs.
    /// </summary>
    public class ApplicationWatcher : IApplicationWatcher
    {
        public bool IsRunning { get; private set; }
        public bool CollectPerformanceData { get; private set; }
        public bool EnableHasRunActive { get; private set; }

        public void Start()
        {
            throw new NotImplementedException();
        }

        public void Stop()
        {
            IsRunning = false;
        }
    }
}
