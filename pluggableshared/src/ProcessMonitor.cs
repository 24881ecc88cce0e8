/*
 * Samples one process on a timer to build an average CPU utilization, and reports how far its
 * working set has grown since construction. Each tick adds to a running total the share of all
 * cores' time that the process used in that interval, and AverageCpuPercentage divides that total
 * by the tick count. The timer keeps running until Dispose stops it or a sampling error does.
 */
using Ixbeza.Common;
using System;
using System.Diagnostics;
using System.Threading;
using System.Timers;

namespace pluggableshared
{
    public class ProcessMonitor : IProcessMonitor, IDisposable
    {
        private readonly ILogService _logger;

        private readonly IProcess _process;

        /// <summary>
        /// Milliseconds of CPU time that all cores could supply in one interval, ProcessorCount
        /// times intervalMs.
        /// </summary>
        private readonly long _totalAvailableProcTimePerInterval;

        private readonly System.Timers.Timer _monitorTimer;
        private readonly long _workingSetInitial;

        private long _intervals;

        private TimeSpan _lastIntervalProcessorTime = new TimeSpan(0);

        private double _totalCpuUsage; // in cpu counter intervals

        public ProcessMonitor(int intervalMs, IProcess proc, ILogService logger)
        {
            try
            {
                _logger = logger;
                _process = proc;

                _logger.Log(LogLevel.Debug, $"Creating process monitor for process {proc.Id} with interval {intervalMs}");

                // If this initial read fails the baselines stay zero, so the first tick counts all
                // CPU time the process has used since it started, and WorkingSetDelta reports the
                // full working set.
                try
                {
                    proc.Refresh();
                    _lastIntervalProcessorTime = proc.TotalProcessorTime;
                    _workingSetInitial = proc.WorkingSet64;
                }
                catch (Exception exc)
                {
                    _logger.Log(LogLevel.Warn, $"Unable to initialize cpu time for monitor process {proc.Id}: {exc.Message}");
                }

                _monitorTimer = new System.Timers.Timer();
                _monitorTimer.Interval = intervalMs;
                _monitorTimer.Elapsed += _monitorTimer_Elapsed;
                _monitorTimer.Start();
                _totalAvailableProcTimePerInterval = ((long)Environment.ProcessorCount) * intervalMs;
            }
            catch (Exception exc)
            {
                _logger.Log(LogLevel.Warn, "Unable to initialize process monitor: " + exc.Message);
            }
        }

        private void _monitorTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Ticks after the process exits are not counted, so they do not dilute the
                // average.
                if (!_process.HasExited)
                {
                    _intervals++;

                    var currentInterval = _process.TotalProcessorTime;

                    // With 4 cores and a 1000 ms interval, 4000 ms are available, and 1000 ms of
                    // new processor time gives 0.25 for this tick.
                    double utilizationThisInterval = (currentInterval - _lastIntervalProcessorTime).TotalMilliseconds / ((double)_totalAvailableProcTimePerInterval);

                    _totalCpuUsage += utilizationThisInterval;

                    _lastIntervalProcessorTime = currentInterval;
                }
            }
            catch (Exception exc)
            {
                _logger.Log(LogLevel.Warn, $"Encountered issue monitor performance for process {_process.Id}: {exc.Message}");
                // After a sampling error no further ticks run, and the average keeps the intervals
                // already gathered.
                _monitorTimer.Stop();
            }
        }

        public double AverageCpuPercentage
        {
            get
            {
                if (_intervals > 0)
                {
                    // A total of 0.25 + 0.75 over two ticks gives 50.
                    return (_totalCpuUsage / _intervals) * 100;
                }
                return 0;
            }
        }

        public long WorkingSetDelta
        {
            get
            {
                try
                {
                    _process.Refresh();
                    return _process.WorkingSet64 - _workingSetInitial;
                }
                catch
                {
                    return 0;
                }
            }
        }


        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _monitorTimer.Stop();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
