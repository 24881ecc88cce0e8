namespace SoftwareInventoryLib
{
    /// <summary>
    /// Makes WMI event watchers. Nothing calls it yet; the usage monitoring gives it its members
    /// if it watches process starts through WMI events.
    /// </summary>
    public class WmiEventWatcherFactory : IWmiEventWatcherFactory
    {
    }
}
