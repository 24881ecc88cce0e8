using Ixbeza.Common;
using System.Timers;

namespace pluggableshared
{
    // Handles creating schedulers for an evaluation group name
    public class SchedulerManager : ISchedulerManager
    {
        private readonly ILogService _logger;
        private readonly IDateTimeUtils _datetimeUtils;
        private readonly IPayloadGenerator _payloadGenerator;
        private readonly IEnvironment _environment;
        private readonly ISessionManagement _sessionManagement;
        private readonly IPolicyConfig _policyConfig;
        private readonly IPayloadScheduleResults _lastPayloadScheduleResults;
        private readonly IMonitorNetworkChange _monitorNetworkChange;
        private readonly IPersistedStorageContainer _persistedStorage;
        /// <summary>
        /// Maps evaluation group name to its scheduler. StartSchedulers replaces the whole map with
        /// only the groups still in use, so a reference held from before a restart of schedulers
        /// can point at a stopped instance.
        /// </summary>
        private Dictionary<string, IScheduler> _schedulerInstances = new Dictionary<string, IScheduler>();

        // Track the last clean check to periodically clean up old data files
        private DateTime _lastCleanCheck = DateTime.UtcNow;

        // Don't send events added to the queue during an SM restart
        // the original event was already sent pre-SM restart
        private bool _initialStart = true;
        /// <summary>
        /// Fires CheckForExpiredData on every interval. The interval is read once at construction,
        /// so a later change to the stored aging interval only changes the age threshold, not how
        /// often the timer fires.
        /// </summary>
        private System.Timers.Timer _cleanupTimer = new System.Timers.Timer();
        /// <summary>
        /// Guards CheckForExpiredData so the timer thread and a caller passing a scan time cannot
        /// run cleanup at the same time.
        /// </summary>
        private object _cleanupLock = new object();

        public SchedulerManager(ILogService logger,
            IPayloadGenerator payloadGenerator,
            IDateTimeUtils datetimeUtils,
            IEnvironment environment,
            ISessionManagement sessionManagement,
            IPolicyConfig policyConfig,
            IPayloadScheduleResults payloadScheduleResults,
            IMonitorNetworkChange monitorNetworkChange,
            IPersistedStorageContainer persistedStorage)
        {
            _logger = logger;
            _payloadGenerator = payloadGenerator;
            _datetimeUtils = datetimeUtils;
            _environment = environment;
            _sessionManagement = sessionManagement;
            _policyConfig = policyConfig;
            _lastPayloadScheduleResults = payloadScheduleResults;
            _monitorNetworkChange = monitorNetworkChange;
            _persistedStorage = persistedStorage;

            try
            {
                // set the initial delay to adjust the data aging interval
                _cleanupTimer.Elapsed += _cleanupTimer_Elapsed;
                // Example: an interval of 3600 seconds gives a timer interval of 3,600,000 ms. A
                // stored value of zero or less makes the Interval setter throw, and that is caught
                // below, so the timer is never started.
                _cleanupTimer.Interval = DataAgingIntervalSecs * 1000; // milliseconds
                _cleanupTimer.Start();
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "SchedulerManager - Failed to start data aging timer: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the aging interval from "cdc_settings" storage. It falls back to the environment
        /// default when the stored value is missing or not a long, and seeds storage with that
        /// default so later reads find it. Any storage failure is logged and the default is
        /// returned.
        /// </summary>
        private long DataAgingIntervalSecs
        {
            get
            {
                long dataAgingIntervalSeconds = _environment.DataAgingIntervalSeconds;

                try
                {
                    var storage = _persistedStorage.GetStorage("cdc_settings");
                    if (storage == null)
                    {
                        throw new Exception("get storage for 'cdc_settings' returned null");
                    }

                    object value = storage.GetValue("dataAgingIntervalSeconds");
                    // The stored value must be boxed as a long exactly. An int or a double is
                    // treated as unset and is overwritten with the default.
                    if (value != null && value is long)
                    {
                        dataAgingIntervalSeconds = (long)value;
                    }
                    else
                    {
                        // not yet set in storage, initialize it
                        storage.SetValue("dataAgingIntervalSeconds", _environment.DataAgingIntervalSeconds);
                    }
                }
                catch (Exception e)
                {
                    _logger.Log(LogLevel.Debug, $"Failed to load aging interval from storage, using default of {dataAgingIntervalSeconds}: {e.Message}");
                }

                return dataAgingIntervalSeconds;
            }
        }

        private void _cleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckForExpiredData(_datetimeUtils.CurrentTimeUtc);
        }

        public IScheduler GetSchedulerForEvalGroup(string groupName)
        {
            IScheduler result = null;

            // 'default'  was the original name of the evaluation group to use
            // if a group was not specified as part of the payload
            if (String.IsNullOrEmpty(groupName))
            {
                // Must match the fallback in StartSchedulers, or a payload with no group would get
                // a scheduler under a different key.
                groupName = "default";
            }

            if (!_schedulerInstances.TryGetValue(groupName, out result))
            {
                // Created here with the restart flag false. StartSchedulers keeps an existing
                // instance, so a scheduler first made here never sees a detected system restart
                // through its constructor.
                result = new Scheduler(groupName, _logger, _payloadGenerator, _datetimeUtils, _sessionManagement, _policyConfig, _lastPayloadScheduleResults, false);
                _schedulerInstances[groupName] = result;
            }

            return result;
        }

        public void StartSchedulers()
        {
            var schedulersInUse = new Dictionary<string, IScheduler>();
            Boolean systemRestartDetected = false;

            if (_initialStart)
            {
                _lastPayloadScheduleResults.LoadLastResults();

                // Track whether SM restarted.
                // look at last previous process start time, calling IsSMRestart would yield inaccurate results as IsSMRestart uses current process start time
                DateTime lastRestart = DateTime.UtcNow.AddMilliseconds(-Environment.TickCount64);
                // MinValue means no restart time was ever saved, such as on first run, so no
                // restart event is raised.
                if (_lastPayloadScheduleResults.LastProcessedSystemRestart != DateTime.MinValue)
                {
                    TimeSpan delta = _lastPayloadScheduleResults.LastProcessedSystemRestart - lastRestart;

                    // adding some buffer so we do not count a delta of 10ms as a system restart
                    _logger.Log(LogLevel.Debug,
                        $"StartSchedulers: Checking if system restart event occurred.  previousRestart:{_lastPayloadScheduleResults.LastProcessedSystemRestart} lastRestart:{lastRestart}");

                    // The boot time worked out on each start drifts by clock and tick jitter. Only
                    // a shift of more than one minute from the saved boot time counts as a new
                    // system restart.
                    if (Math.Abs(delta.TotalMinutes) > 1)
                    {
                        _logger.Log(LogLevel.Debug,
                            $"StartSchedulers: System restart occurred since last check, raising SystemRestart event. previousRestart:{_lastPayloadScheduleResults.LastProcessedSystemRestart} lastRestart:{lastRestart}");
                        systemRestartDetected = true;
                    }
                }

                // Saved so the next process start compares against this boot. It is only persisted
                // when UpdateAndSaveResults runs, which needs at least one payload.
                _lastPayloadScheduleResults.LastProcessedSystemRestart = lastRestart;
                _initialStart = false;
            }

            List<EventTriggerTypes> uniqueEventTypes = new List<EventTriggerTypes>();
            Boolean atLeastOnePayload = false;
            foreach (IPolicy policy in _policyConfig.Policies)
            {
                try
                {
                    _logger.Log(LogLevel.Debug, $"StartSchedulers - evaluating policy '{policy.Name}' with hash '{policy.PolicyHash}'");

                    IPolicyV1 pv1 = policy.PolicyVersion1;

                    if (pv1 != null)
                    {
                        if (pv1.Payloads != null && pv1.Payloads.Count > 0)
                        {
                            atLeastOnePayload = true;

                            // get all last schedules for payloads in this policy
                            List<PayloadScheduleResult> lastPolicyScheduleResults = _lastPayloadScheduleResults.PolicyResults(policy.Name);
                            foreach (var payload in pv1.Payloads)
                            {
                                // find last payload schedule results
                                PayloadScheduleResult lastPayloadScheduleResult = lastPolicyScheduleResults.FirstOrDefault(r => r.Name == payload.PayloadId);

                                _logger.Log(LogLevel.Debug, $"StartSchedulers: checking payload '{payload.PayloadId}' for payload change, hash: {payload.Hash}, last hash: {lastPayloadScheduleResult?.Hash ?? "(null)"}");

                                // if payload has changed, reset paylaod change trigger associated with the payload to re-start execution of the payload
                                if (lastPayloadScheduleResult == null || lastPayloadScheduleResult.Hash != payload.Hash)
                                {
                                    _logger.Log(LogLevel.Debug, $"StartSchedulers: Payload '{payload.PayloadId}' with hash {payload.Hash} changed from previous saved hash '{lastPayloadScheduleResult?.Hash ?? ""}'");

                                    // reset any payload change triggers to execute the changed payload
                                    payload.PayloadTriggers
                                        .Where(t => t is IEventTrigger && ((IEventTrigger)t).EventType == EventTriggerTypes.PayloadChange)
                                        .Select(t => t as IEventTrigger)
                                        .ToList().ForEach(t => { t.Set(null); });
                                }

                                // use the scheduler specified for the payload's evaluation group or the default scheduler for the agent
                                string groupName = payload.EvaluationGroup;
                                if (String.IsNullOrEmpty(groupName))
                                {
                                    groupName = "default";
                                }

                                if (!_schedulerInstances.TryGetValue(groupName, out IScheduler scheduler))
                                {
                                    _logger.Log(LogLevel.Debug, $"StartSchedulers: created new scheduler instance for group '{groupName}'");
                                    // The restart flag only reaches schedulers created in this
                                    // pass. Schedulers that already exist keep the flag they were
                                    // built with.
                                    scheduler = new Scheduler(groupName, _logger, _payloadGenerator, _datetimeUtils, _sessionManagement, _policyConfig, _lastPayloadScheduleResults, systemRestartDetected);
                                    _schedulerInstances[groupName] = scheduler;
                                }

                                schedulersInUse[groupName] = scheduler;
                            }

                            // Restores the saved last scan and run times onto the payloads in
                            // memory, which are rebuilt when policies load, so time triggers
                            // continue from where they stopped.
                            foreach (PayloadScheduleResult payloadSchedule in lastPolicyScheduleResults)
                            {
                                // set last scan time for triggers
                                pv1.Payloads.Where(p => p.PayloadId == payloadSchedule.Name).ToList().ForEach(pl => pl.LastScanTimeUtc = payloadSchedule.LastScanTime);

                                //set last time the payload was run for triggers
                                pv1.Payloads.Where(p => p.PayloadId == payloadSchedule.Name).ToList()
                                    .ForEach(pl =>
                                    {
                                        if (payloadSchedule.LastPayloadTime > DateTime.MinValue)
                                        {
                                            pl.LastPayloadTimeUtc = payloadSchedule.LastPayloadTime;
                                        }
                                        else
                                        {
                                            // set last payload time to the last scan filter time if 
                                            // the payload has never been run before, this will have the effect
                                            // that payload triggers will wait until the end of the first period to run
                                            pl.LastPayloadTimeUtc = payloadSchedule.LastScanTime;
                                        }
                                    });
                            }

                            // raise system restart event after setting last run times so time triggers know when they were run
                            if (systemRestartDetected)
                            {
                                pv1.RaisePayloadEventTrigger(EventTriggerTypes.SystemRestart, null);
                            }

                            // Gathered across all policies, not only this one, and recomputed for
                            // each policy that has payloads. Policies without version-1 data or
                            // without a payload list are skipped.
                            uniqueEventTypes = _policyConfig.Policies.Select(r => r.PolicyVersion1).Where(r => r != null && r.Payloads != null).SelectMany(r => r.Payloads).SelectMany(r => r.PayloadTriggers).OfType<IEventTrigger>().Select(r => r.EventType).Distinct().ToList();
                        }
                        else
                        {
                            _logger.Log(LogLevel.Information, $"StartSchedulers - no payloads for policy '{policy.Name}', nothing to do.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing policy is logged and skipped, so the other policies still get
                    // schedulers.
                    _logger.Log(LogLevel.Debug, $"StartSchedulers - failed to start policy '{policy.Name}' with hash '{policy.PolicyHash}': {ex.Message}");
                }
            }

            if (atLeastOnePayload)
            {
                _lastPayloadScheduleResults.UpdateAndSaveResults();
                // Network monitoring is started only for the event types some trigger actually
                // uses.
                _monitorNetworkChange.Start(uniqueEventTypes);
            }
            else
            {
                // ensure we force an evaluation next time if there are policies to load
                _lastPayloadScheduleResults.LastPublicIPAddress = String.Empty;
                _monitorNetworkChange.Stop();
            }

            // control scheduling by removing any scheduler instances that are not needed
            _schedulerInstances.ToList().ForEach(kp =>
            {
                // check if scheduler should be stopped
                if (!schedulersInUse.ContainsKey(kp.Key))
                {
                    _logger.Log(LogLevel.Debug, $"StartSchedulers: removing scheduler for group '{kp.Key}' as it was not found in policies.");
                    kp.Value.Stop();
                }
                else // check if scheduler should be started
                {
                    _logger.Log(LogLevel.Debug, $"StartSchedulers: starting scheduler for group '{kp.Key}'");
                    if (!kp.Value.Start())
                    {
                        _logger.Log(LogLevel.Error, $"StartSchedulers: scheduler start failed for group '{kp.Key}'.");
                    }
                }
            });

            // reset the scheduler instances to the schedulers still in use
            _schedulerInstances = schedulersInUse;
        }

        public void StopSchedulers()
        {
            _schedulerInstances.ToList()
                .ForEach(kp =>
                {
                    _logger.Log(LogLevel.Debug, $"StopSchedulers: stopping scheduler for group '{kp.Key}'.");
                    kp.Value.Stop();
                });
        }

        public void CheckForExpiredData(DateTime scanAndCheckTimeUtc)
        {
            long dataAgingIntervalSecs = DataAgingIntervalSecs;
            // Measured against the scan time passed in, not the wall clock. Example: a last clean
            // at 10:00 and a scan at 11:30 gives 5400 seconds.
            long secsSinceLastClean = (long)(scanAndCheckTimeUtc - _lastCleanCheck).TotalSeconds;
            _logger.Log(LogLevel.Debug, $"Checking if time to age and cleanup persisted data, last clean {_lastCleanCheck}, interval {dataAgingIntervalSecs}, secs since last clean {secsSinceLastClean}");
            if (secsSinceLastClean > dataAgingIntervalSecs)
            {
                bool lockAcquired = false;

                try
                {
                    // Waits at most 500 ms. If cleanup is already running, this call skips instead
                    // of queuing a second cleanup.
                    if (Monitor.TryEnter(_cleanupLock, 500))
                    {
                        lockAcquired = true;
                        _logger.Log(LogLevel.Debug, $"Time to age and cleanup persisted data since last clean {secsSinceLastClean} > {dataAgingIntervalSecs}");

                        // have to lock all schedulers while cleanup runs, it performs just for its own data
                        // some data only existing in policy loaded in memory. Locking ensures that data is not written
                        // to data store while cleaning its files

                        List<object> schedulerLocks = new List<object>();
                        try
                        {
                            // lock all schedulers so that we block all writes while cleaning the data
                            foreach (var kp in _schedulerInstances)
                            {
                                _logger.Log(LogLevel.Debug, $"CheckForExpiredData - obtaining scheduler lock for scheduler '{kp.Key}' ");
                                bool lockTaken = false;
                                // Blocks until each scheduler finishes its current evaluation.
                                // Locks are always taken in dictionary order, and this lock is
                                // held throughout, so two cleanups never interleave.
                                Monitor.Enter(kp.Value.EvalLock, ref lockTaken);
                                if (lockTaken)
                                {
                                    _logger.Log(LogLevel.Debug, $"CheckForExpiredData - scheduler lock obtained for scheduler '{kp.Key}' ");
                                    schedulerLocks.Add(kp.Value.EvalLock);
                                }
                            }

                            // Updated before cleanup runs, so a failing cleanup is not retried
                            // until another full interval has passed.
                            _lastCleanCheck = scanAndCheckTimeUtc;

                            _persistedStorage.CleanupData(dataAgingIntervalSecs);
                        }
                        finally
                        {
                            // Only the locks actually taken are released, which keeps Enter and
                            // Exit balanced when an exception occurs partway through.
                            foreach (var lockObj in schedulerLocks)
                            {
                                // in case of exception above 
                                Monitor.Exit(lockObj);
                            }
                        }
                    }
                    else
                    {
                        _logger.Log(LogLevel.Debug, $"CheckForExpiredData - another instance is already waiting to cleanup, skipping...");
                    }
                }
                finally
                {
                    if (lockAcquired) { Monitor.Exit(_cleanupLock); }
                }
            }
        }
    }
}
