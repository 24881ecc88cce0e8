/*
 * Contract for a startable, stoppable watcher that exposes the foreground process id.
 */
namespace SoftwareInventoryLib
{
    public interface IAppFocusService
    {
        bool IsRunning { get; }
        int ForegroundProcessId { get; }
        void Start();
        void Stop();
    }
}
