/*
 * Creates a ProcessMonitor for a given process and interval in milliseconds, handing it the logger
 * this factory was built with.
 */
using Ixbeza.Common;

namespace pluggableshared
{
    public class PerformanceMonitor : IPerformanceMonitor
    {
        private readonly ILogService _logger;
        public PerformanceMonitor(ILogService logger)
        {
            _logger = logger;
        }
        public IProcessMonitor StartProcessMonitor(IProcess process, int intervalMs)
        {
            return new ProcessMonitor(intervalMs, process, _logger);
        }

    }
}
