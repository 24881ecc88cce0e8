/*
 * Polls the process list on a timer and keeps three kinds of state under one lock: the pids
 * already seen, an ApplicationMetric per process of a registered application, and a file record
 * per executable of no registered application. Each tick finds new pids, marks ended metrics, sets
 * focus from the focus service, saves has-run data when something started, and queues unregistered
 * executables when due. The usage monitor pulls the metrics through CollectMetrics, where ended
 * processes are finally dropped. Start fixes the interval, performance and has-run settings; other
 * policy switches are read each tick.
 */
using Ixbeza.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Follows the running processes every ApplicationMetricIntervalMs. Each process seen start
    /// marks its executable in the has-run data; a process of a registered application gets an
    /// ApplicationMetric (kept until the usage monitor collects it after it ends) whose focus follows
    /// the foreground process; an executable of no registered application is collected and sent as
    /// a "uregistered_apps" payload every UnregisteredAppPayloadFlushIntervalSecs.
    /// </summary>
    public class ApplicationWatcher : IApplicationWatcher
    {
        /// <summary>
        /// Used when the policy's interval is not positive: one look every 30 seconds.
        /// </summary>
        private const int DefaultMetricIntervalMs = 30000;

        private readonly ILogService _logger;
        private readonly IPolicyConfig _policyConfig;
        private readonly IApplicationScanner _applicationScanner;
        private readonly IProcessUtils _processUtils;
        private readonly IDateTimeUtils _dateTimeUtils;
        private readonly ISessionManagement _sessionManagement;
        private readonly IAppFocusService _appFocusService;
        private readonly IHasRunData _hasRunData;
        private readonly IPayloadUtils _payloadUtils;
        private readonly IHashUtils _hashUtils;
        private readonly IFileRecordUtils _fileRecordUtils;

        /// <summary>
        /// Guards all the fields below. The timer tick, CollectMetrics, Start and Stop each take
        /// it, so a tick and a collection never overlap.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by pid. An entry stays after its process ends, marked not running, until the next
        /// CollectMetrics hands it over once more and removes it.
        /// </summary>
        private readonly Dictionary<int, ApplicationMetric> _metrics = new Dictionary<int, ApplicationMetric>();
        /// <summary>
        /// Pids alive at the last tick; a pid not in it is treated as a newly started process.
        /// </summary>
        private readonly HashSet<int> _seenPids = new HashSet<int>();
        /// <summary>
        /// Executables of no registered application gathered since the last successful flush, keyed
        /// by lower-cased path and compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, FileRecord> _unregistered = new Dictionary<string, FileRecord>(StringComparer.OrdinalIgnoreCase);
        private Timer _timer;
        private DateTime _nextUnregisteredFlushUtc;

        public ApplicationWatcher(ILogService logger, IPolicyConfig policyConfig, IApplicationScanner applicationScanner,
            IProcessUtils processUtils, IDateTimeUtils dateTimeUtils, ISessionManagement sessionManagement,
            IAppFocusService appFocusService, IHasRunData hasRunData, IPayloadUtils payloadUtils,
            IHashUtils hashUtils, IFileRecordUtils fileRecordUtils)
        {
            _logger = logger;
            _policyConfig = policyConfig;
            _applicationScanner = applicationScanner;
            _processUtils = processUtils;
            _dateTimeUtils = dateTimeUtils;
            _sessionManagement = sessionManagement;
            _appFocusService = appFocusService;
            _hasRunData = hasRunData;
            _payloadUtils = payloadUtils;
            _hashUtils = hashUtils;
            _fileRecordUtils = fileRecordUtils;
        }

        public bool IsRunning { get; private set; }
        public bool CollectPerformanceData { get; private set; }
        public bool EnableHasRunActive { get; private set; }

        /// <summary>
        /// Takes the interval, performance-data and has-run settings from the current policy and
        /// looks at the processes at once, then every interval.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (IsRunning)
                {
                    return;
                }
                var policy = _policyConfig.CurrentPolicy;
                int intervalMs = policy.ApplicationMetricIntervalMs > 0 ? policy.ApplicationMetricIntervalMs : DefaultMetricIntervalMs;
                // These two switches hold for the whole run; a policy change reaches them only
                // through Stop and Start.
                CollectPerformanceData = policy.EnableApplicationMetrics;
                EnableHasRunActive = policy.EnableHasRun;
                // The first unregistered flush comes one flush interval after start; an interval
                // of 0 makes the first tick flush.
                _nextUnregisteredFlushUtc = _dateTimeUtils.CurrentTimeUtc.AddSeconds(policy.UnregisteredAppPayloadFlushIntervalSecs);
                _logger.Log(LogLevel.Info, $"ApplicationWatcher: starting, interval {intervalMs} ms, performance data {CollectPerformanceData}, has-run {EnableHasRunActive}");
                IsRunning = true;
                // With a due time of 0, the first look happens at once on a pool thread.
                _timer = new Timer(state => WatchProcesses(), null, 0, intervalMs);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (IsRunning)
                {
                    _logger.Log(LogLevel.Info, "ApplicationWatcher: stopping");
                }
                IsRunning = false;
                _timer?.Dispose();
                _timer = null;
                // Metrics not yet collected are lost. Clearing the seen pids makes every running
                // process count as newly started after the next Start, so has-run updates and
                // start counts happen again.
                _metrics.Clear();
                _seenPids.Clear();
            }
        }

        /// <summary>
        /// Brings each metric up to now and hands them all to collect; then drops the metrics of
        /// ended processes and restarts the times of the others, so the next collection counts
        /// from here.
        /// </summary>
        public void CollectMetrics(Action<IEnumerable<ApplicationMetric>> collect)
        {
            lock (_lock)
            {
                foreach (var metric in _metrics.Values)
                {
                    metric.UpdateMetrics();
                }
                // The callback gets the live dictionary values and runs under the lock, so it must
                // finish with them before returning. Ended processes are included this one last
                // time.
                collect(_metrics.Values);
                // ToList copies the values because entries are removed from the dictionary inside
                // the loop.
                foreach (var metric in _metrics.Values.ToList())
                {
                    if (metric.IsRunning)
                    {
                        metric.ResetMetricTimes();
                    }
                    else
                    {
                        _metrics.Remove(metric.Pid);
                    }
                }
            }
        }

        private void WatchProcesses()
        {
            lock (_lock)
            {
                // A tick already started by the timer when Stop ran sees IsRunning false and does
                // nothing.
                if (!IsRunning)
                {
                    return;
                }
                try
                {
                    var policy = _policyConfig.CurrentPolicy;
                    var alive = new HashSet<int>();
                    bool newProcesses = false;
                    foreach (var process in _processUtils.GetProcesses())
                    {
                        // Each process object is disposed after this tick, whether or not it could
                        // be read.
                        using (process)
                        {
                            try
                            {
                                string path = process.Path;
                                // Processes without a path are neither tracked nor counted alive,
                                // so a metric whose process stops yielding a path is marked ended.
                                if (string.IsNullOrEmpty(path))
                                {
                                    continue;
                                }
                                alive.Add(process.Id);
                                // HashSet.Add is true only the first time a pid is seen, so
                                // ProcessStarted runs once per process.
                                if (_seenPids.Add(process.Id))
                                {
                                    newProcesses = true;
                                    // The lower-cased path is the key for has-run data, the
                                    // registered-application lookup and unregistered records.
                                    ProcessStarted(process, path.ToLower(), policy);
                                }
                            }
                            catch (Exception e)
                            {
                                // Processes of other users or that just ended can't be read.
                                _logger.Log(LogLevel.Trace, "ApplicationWatcher: skipping a process - " + e.Message);
                            }
                        }
                    }
                    // A pid that is gone may come back for another process.
                    _seenPids.IntersectWith(alive);

                    // Without the focus service running, no metric gets focus.
                    int focusPid = _appFocusService.IsRunning ? _appFocusService.ForegroundProcessId : 0;
                    foreach (var metric in _metrics.Values)
                    {
                        // A metric whose pid is gone is marked ended and loses focus; it keeps its
                        // times for the next collection.
                        if (metric.IsRunning && !alive.Contains(metric.Pid))
                        {
                            metric.HasFocus = false;
                            metric.IsRunning = false;
                        }
                        if (metric.IsRunning)
                        {
                            // Only the metric whose pid is the foreground pid has focus; every
                            // other running metric loses it.
                            metric.HasFocus = metric.Pid == focusPid;
                        }
                    }

                    if (newProcesses && EnableHasRunActive)
                    {
                        // Saved at most once per tick, and only when some process started while
                        // has-run is on.
                        _hasRunData.HasRunDataSave();
                    }
                    // Runs even when no process started, so flushing follows time rather than
                    // activity.
                    FlushUnregisteredIfDue(policy);
                }
                catch (Exception e)
                {
                    // Errors are logged and the timer keeps running, so the next tick tries again.
                    _logger.Log(LogLevel.Error, "ApplicationWatcher: failed to look at the processes - " + e.Message);
                }
            }
        }

        private void ProcessStarted(IProcess process, string path, Policy policy)
        {
            DateTime? startTimeUtc = null;
            try
            {
                // Reading the start time can throw, for example for a process that cannot be
                // opened. The process is still recorded, just without a start time.
                startTimeUtc = process.StartTime.ToUniversalTime();
            }
            catch (Exception)
            {
                // No start time: counted without one.
            }

            if (EnableHasRunActive)
            {
                _hasRunData.HasRunDataUpdateWithTrue(path, process.Id, startTimeUtc);
            }

            var application = _applicationScanner.GetRegisteredApplication(path);
            if (application != null)
            {
                // A registered application's process gets a metric only if usage is enabled at the
                // tick it is first seen. A process first seen while usage was off never gets one,
                // because its pid is already marked seen.
                if (policy.EnableApplicationUsage)
                {
                    string username = _sessionManagement.GetUsernameForSession((uint)process.SessionId, true);
                    _logger.Log(LogLevel.Debug, $"ApplicationWatcher: {path} (pid:{process.Id}) of {application.Name}, user {username}");
                    // The indexer replaces any earlier metric for the same pid.
                    _metrics[process.Id] = new ApplicationMetric(_logger, _processUtils, _dateTimeUtils, _sessionManagement,
                        Path.GetFileName(path), process.Id, process.SessionId, path, application, username, CollectPerformanceData);
                }
            }
            else if (policy.EnableUnregisteredAppCollection && _fileRecordUtils.IsExecutableFile(path))
            {
                if (!_unregistered.TryGetValue(path, out FileRecord record))
                {
                    _logger.Log(LogLevel.Debug, $"ApplicationWatcher: {path} (pid:{process.Id}) belongs to no registered application");
                    // The file record is read once per executable from the process's own path,
                    // hashed when the policy asks; the lower-cased path is then stored in it.
                    record = _fileRecordUtils.GetFileRecord(process.Path, policy.IncludeFileHash);
                    record.Path = path;
                    record.HasRun = true;
                    record.HasRecentlyRun = true;
                    _unregistered[path] = record;
                }
                // Every start is counted, and first and last start keep the earliest and latest
                // known times. For example, a start at 09:00 then one at 08:00 seen later give
                // first 08:00 and last 09:00; a start without a time only raises the count.
                record.ProcessStartCount++;
                if (startTimeUtc.HasValue)
                {
                    if (!record.FirstStartTimeUtc.HasValue || startTimeUtc < record.FirstStartTimeUtc)
                    {
                        record.FirstStartTimeUtc = startTimeUtc;
                    }
                    if (!record.LastStartTimeUtc.HasValue || startTimeUtc > record.LastStartTimeUtc)
                    {
                        record.LastStartTimeUtc = startTimeUtc;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the executables collected since the last flush as applications of their own, each
        /// with its file; they stay collected when the payload can't be queued.
        /// </summary>
        private void FlushUnregisteredIfDue(Policy policy)
        {
            var now = _dateTimeUtils.CurrentTimeUtc;
            // While collection is off, nothing is flushed and the time is not moved, so once it is
            // back on, records still held go out at the next tick.
            if (!policy.EnableUnregisteredAppCollection || now < _nextUnregisteredFlushUtc)
            {
                return;
            }
            // The next flush is counted from now, before the queue result is known, so a failed
            // queue is retried one interval later.
            _nextUnregisteredFlushUtc = now.AddSeconds(policy.UnregisteredAppPayloadFlushIntervalSecs);
            if (_unregistered.Count == 0)
            {
                return;
            }

            var payload = new ApplicationUsagePayload();
            foreach (var record in _unregistered.Values)
            {
                var application = new Application(_logger, _hashUtils, _fileRecordUtils)
                {
                    Name = Path.GetFileName(record.Path),
                    InstallLocation = Path.GetDirectoryName(record.Path)
                };
                // Each executable becomes a one-file application named after its file and located
                // in its folder.
                application.Evidence.FileSystem = new FileSystemEvidence { Files = new List<FileRecord> { record } };
                payload.Applications.Add(application);
            }
            if (_payloadUtils.QueueUsagePayload("uregistered_apps", payload))
            {
                _logger.Log(LogLevel.Info, $"ApplicationWatcher: queued {payload.Applications.Count} unregistered applications");
                // Records are cleared only after queuing succeeds; otherwise they stay and keep
                // gathering start counts.
                _unregistered.Clear();
            }
        }
    }
}
