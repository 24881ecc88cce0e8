using Ixbeza.Common;

namespace pluggableshared
{
    public interface IPerformanceMonitor
    {
        /// <summary>
        /// This starts a process monitor. Typically the returned object needs to be disposed
        /// to stop the monitor.
        /// </summary>
        IProcessMonitor StartProcessMonitor(IProcess process, int intervalMs);
    }
}
