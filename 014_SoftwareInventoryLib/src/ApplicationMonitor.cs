using System;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Sums application usage and flushes it as payloads. Monitoring belongs to the usage
    /// monitoring; until that work fills it, starting monitors and session events throw.
    /// </summary>
    public class ApplicationMonitor : IApplicationMonitor
    {
        private bool _monitorsRunning;

        public bool DebugMode { get; set; }

        public void RunUsageMonitorIfEnabled()
        {
            throw new NotImplementedException();
        }

        public void StopUsageMonitors()
        {
            _monitorsRunning = false;
        }

        public bool ProcessSessionChangeEvent(AppUsageEvent appUsageEvent)
        {
            throw new NotImplementedException();
        }
    }
}
