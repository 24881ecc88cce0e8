/*
 * Turns the application watcher's per-process metrics into hourly usage reports and queues them.
 * Each enabled RunUsageMonitorIfEnabled call, and each session change while running, asks the
 * watcher for its metrics. Those metrics are folded through AddUsage into one payload keyed by
 * local hour, user and application id. ScheduleNextFlush computes the flush moment in UTC. Once
 * that moment has passed, a non-empty payload is queued and a fresh one takes its place.
 */
using Ixbeza.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Sums the application watcher's metrics per hour, user and application into an
    /// ApplicationUsagePayload (with the applications used) at each run and at each session
    /// change, and queues it as an "app_usage" payload every AppUsagePayloadFlushIntervalSecs: at
    /// the interval's boundaries plus AppUsageReportingOffsetSecs and up to
    /// AppUsageReportingMaxJitterSecs (neither in DebugMode).
    /// </summary>
    public class ApplicationMonitor : IApplicationMonitor
    {
        private readonly ILogService _logger;
        private readonly IPolicyConfig _policyConfig;
        private readonly IApplicationWatcher _applicationWatcher;
        private readonly IPayloadUtils _payloadUtils;
        private readonly IDateTimeUtils _dateTimeUtils;
        /// <summary>
        /// Used only for the flush jitter.
        /// </summary>
        private readonly Random _random = new Random();

        /// <summary>
        /// Set by the first enabled run and cleared by StopUsageMonitors. It gates collection on
        /// session changes and tells the next enabled run to start a fresh payload and schedule.
        /// </summary>
        private bool _monitorsRunning;
        /// <summary>
        /// Gathers usage until the next flush that finds data, then is replaced; a new start also
        /// replaces it.
        /// </summary>
        private ApplicationUsagePayload _usagePayload = new ApplicationUsagePayload();
        /// <summary>
        /// UTC moment at or after which the next run queues the payload.
        /// </summary>
        private DateTime _nextFlushUtc;

        public ApplicationMonitor(ILogService logger, IPolicyConfig policyConfig, IApplicationWatcher applicationWatcher,
            IPayloadUtils payloadUtils, IDateTimeUtils dateTimeUtils)
        {
            _logger = logger;
            _policyConfig = policyConfig;
            _applicationWatcher = applicationWatcher;
            _payloadUtils = payloadUtils;
            _dateTimeUtils = dateTimeUtils;
        }

        public bool DebugMode { get; set; }

        public void RunUsageMonitorIfEnabled()
        {
            // The policy is read on every run, so turning usage off takes effect at the next call;
            // the watcher itself is not stopped here.
            if (!_policyConfig.CurrentPolicy.EnableApplicationUsage)
            {
                StopUsageMonitors();
                return;
            }
            if (!_monitorsRunning)
            {
                _logger.Log(LogLevel.Info, "ApplicationMonitor: usage monitor started");
                _monitorsRunning = true;
                // Starting again discards anything summed before the last stop that was never
                // queued.
                _usagePayload = new ApplicationUsagePayload();
                ScheduleNextFlush();
            }

            // Collection comes before the flush check, so usage up to this call is in the payload
            // that gets queued.
            CollectUsage();

            if (_dateTimeUtils.CurrentTimeUtc >= _nextFlushUtc)
            {
                // With nothing collected, no payload is queued, but the flush time still moves to
                // the next boundary.
                if (_usagePayload.AppUsageReport.Count > 0)
                {
                    if (!_payloadUtils.QueueUsagePayload("app_usage", _usagePayload))
                    {
                        _logger.Log(LogLevel.Error, "ApplicationMonitor: failed to queue the app_usage payload");
                    }
                    // The payload is replaced even when queuing failed, so after the logged error
                    // that interval's usage is not kept.
                    _usagePayload = new ApplicationUsagePayload();
                }
                ScheduleNextFlush();
            }
        }

        public void StopUsageMonitors()
        {
            if (_monitorsRunning)
            {
                _logger.Log(LogLevel.Info, "ApplicationMonitor: usage monitor stopped");
            }
            // Only the flag is cleared; the payload and flush time stay until the next start
            // replaces them.
            _monitorsRunning = false;
        }

        /// <summary>
        /// Sums the usage up to the change, so what ran before a lock, logoff or disconnect is
        /// counted with the session as it was.
        /// </summary>
        public bool ProcessSessionChangeEvent(AppUsageEvent appUsageEvent)
        {
            try
            {
                _logger.Log(LogLevel.Info, "ApplicationMonitor: session change " + appUsageEvent);
                // The event is logged and true is returned whether or not monitors run; false
                // comes only when collecting throws.
                if (_monitorsRunning)
                {
                    CollectUsage();
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "ApplicationMonitor: session change " + appUsageEvent + " failed - " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds one collection of metrics to the hour's summary: per user and application the
        /// longest runtime of its processes, per executable the runtime, focus and processor time
        /// of its processes and, with performance data, their working set as one memory sample.
        /// </summary>
        public void AddUsage(DateTime hour, IEnumerable<ApplicationMetric> metrics)
        {
            // Metrics without a registered application are dropped, and the rest are grouped by
            // user name and application id. When none remain, no hour summary is created.
            var byUserAndApp = metrics.Where(m => m.RegisteredApplication != null).GroupBy(m => new { m.Username, m.RegisteredApplication.Id }).ToList();
            if (byUserAndApp.Count == 0)
            {
                return;
            }
            // Summaries are matched by exact hour value, so repeated collections within one local
            // hour add to the same summary.
            var summary = _usagePayload.AppUsageReport.FirstOrDefault(h => h.Hour == hour);
            if (summary == null)
            {
                summary = new HourlyUsageSummary { Hour = hour };
                _usagePayload.AppUsageReport.Add(summary);
            }

            foreach (var appMetrics in byUserAndApp)
            {
                var entry = summary.Usage.FirstOrDefault(u => u.User == appMetrics.Key.Username && u.AppId == appMetrics.Key.Id);
                if (entry == null)
                {
                    entry = new UserAppUsageEntry { User = appMetrics.Key.Username, AppId = appMetrics.Key.Id };
                    summary.Usage.Add(entry);
                    // Each application is listed once per payload by id, however many hours or
                    // users use it.
                    if (!_usagePayload.Applications.Any(a => a.Id == entry.AppId))
                    {
                        _usagePayload.Applications.Add(appMetrics.First().RegisteredApplication);
                    }
                }
                // Processes of one application running side by side are not added up here; the
                // entry gets the longest runtime. For example, processes of 20 s and 30 s add 30 s
                // to the entry, while the executables below get their own sums (50 s if both run
                // the same file).
                entry.TotalSecs += appMetrics.Max(m => m.RuntimeSeconds);

                foreach (var exeMetrics in appMetrics.GroupBy(m => m.Path))
                {
                    var executable = entry.Executables.FirstOrDefault(e => e.Path == exeMetrics.Key);
                    if (executable == null)
                    {
                        executable = new ExecutableSummary { Path = exeMetrics.Key };
                        entry.Executables.Add(executable);
                    }
                    executable.TotalSecs += exeMetrics.Sum(m => m.RuntimeSeconds);
                    executable.InFocusSecs += exeMetrics.Sum(m => m.InFocusSeconds);
                    executable.CpuTimeMs += exeMetrics.Sum(m => m.DeltaProcessorTime);
                    // The working sets of an executable's processes in this collection form one
                    // sample. SampleMemTotal divided by NumSamples gives the mean per sample, and
                    // CurrentSampleTotal keeps the latest sample.
                    if (exeMetrics.Any(m => m.IncludePerformanceData))
                    {
                        executable.CurrentSampleTotal = exeMetrics.Sum(m => m.WorkingSet);
                        executable.SampleMemTotal += executable.CurrentSampleTotal;
                        executable.NumSamples++;
                    }
                }
            }
        }

        private void CollectUsage()
        {
            var now = _dateTimeUtils.CurrentTimeLocal;
            // Truncates local time to the hour, e.g. 14:37:12 becomes 14:00:00, which is the key
            // AddUsage matches on.
            var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Local);
            // The callback runs inside the watcher's CollectMetrics, before it drops ended
            // processes and restarts the others' times, so each stretch of time is counted once.
            _applicationWatcher.CollectMetrics(metrics => AddUsage(hour, metrics));
        }

        private void ScheduleNextFlush()
        {
            var policy = _policyConfig.CurrentPolicy;
            // A non-positive interval falls back to 300 s.
            long interval = policy.AppUsagePayloadFlushIntervalSecs > 0 ? policy.AppUsagePayloadFlushIntervalSecs : 300;
            // Seconds since DateTime's zero point, so boundaries are whole multiples of the
            // interval. For intervals that divide a day, they land on the same UTC clock marks
            // every day.
            long now = (long)TimeSpan.FromTicks(_dateTimeUtils.CurrentTimeUtc.Ticks).TotalSeconds;
            // This is the next boundary strictly after now. With interval 300 and now at 1000 s,
            // 1000/300 is 3, so next is 4 × 300 = 1200; at exactly 1200 it would be 1500.
            long next = (now / interval + 1) * interval;
            if (!DebugMode)
            {
                // Outside DebugMode, the offset plus a random 0 to MaxJitter seconds is added,
                // with negative jitter treated as 0. For example, offset 10 and jitter 20 move
                // 1200 to somewhere from 1210 to 1230.
                next += policy.AppUsageReportingOffsetSecs + _random.Next(Math.Max(policy.AppUsageReportingMaxJitterSecs, 0) + 1);
            }
            _nextFlushUtc = new DateTime(TimeSpan.FromSeconds(next).Ticks, DateTimeKind.Utc);
            _logger.Log(LogLevel.Debug, "ApplicationMonitor: next app_usage payload at " + _nextFlushUtc.ToString("u"));
        }
    }
}
