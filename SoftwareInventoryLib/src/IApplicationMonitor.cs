/*
 * Declares a settable debug flag, calls to start and stop usage monitoring, and a session-change
 * handler that takes an AppUsageEvent and returns a bool.
 */
namespace SoftwareInventoryLib
{
    public interface IApplicationMonitor
    {
        bool DebugMode { get; set; }
        void RunUsageMonitorIfEnabled();
        void StopUsageMonitors();
        bool ProcessSessionChangeEvent(AppUsageEvent appUsageEvent);
    }
}
