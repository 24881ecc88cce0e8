namespace SoftwareInventoryLib
{
    /// <summary>
    /// Makes WMI event watchers. Program registers it, but nothing calls it: the application
    /// watcher follows the processes by looking at them each interval.
    /// </summary>
    public class WmiEventWatcherFactory : IWmiEventWatcherFactory
    {
    }
}
