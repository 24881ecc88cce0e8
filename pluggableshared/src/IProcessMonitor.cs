using System;

namespace pluggableshared
{
    /// <summary>
    /// Monitor process over the lifetime of CauseProcessor. This accumulates process stats.
    /// </summary>
    public interface IProcessMonitor : IDisposable
    {
        /// <summary>
        /// Calculates cpu usage percent as ratio of kernel/user process and thread time to the virtual elapsed time.
        /// Actual number may exceed 100 depending on the number of threads running (i.e. parallelism).
        ///
        /// WorkingSetDelta is the difference between the working set size of the process between the end of the first evaluation
        /// and the end of the last one, which aims to detect a leak.
        ///
        /// Either of these conditions could be used to cancel the evaluation.
        /// </summary>
        double AverageCpuPercentage { get; }
        /// <summary>
        /// Can be negative when the working set shrank between the first and last evaluation.
        /// </summary>
        long WorkingSetDelta { get; }
    }
}
