/*
 * Runs a background loop for one evaluation group that checks payload definitions' triggers,
 * generates payloads when a trigger fires outside its cooloff, then sleeps until the earliest next
 * trigger time or until an event trigger signals. Start launches the loop on a worker task that
 * holds _schedulerLock for its whole life, then polls until the loop sets _started. Stop raises
 * _stopRequested and cancels the token source, then takes the same lock, so it blocks until the
 * loop has exited. Each pass calls ProcessTriggers, which mutates payload definitions and triggers
 * in place, calls CreatePayloadFromDefinition under _evalLock, and returns the next wakeup capped
 * at the maximum interval.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Ixbeza.Common;
using Newtonsoft.Json;

namespace pluggableshared
{
    /// <summary>
    /// Dispose stops the loop if it is running, so a using block or container disposal blocks until
    /// the worker has left its loop.
    /// </summary>
    public class Scheduler : IScheduler, IDisposable
    {
        /// <summary>
        /// Set to true by the worker task once it holds _schedulerLock; Start's wait loop polls it
        /// and Stop clears it.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Checked by the scheduler loop after each pass and by ProcessTriggers between payloads,
        /// so a stop takes effect without finishing the whole pass.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Recreated on every Start; its token is linked into each wait, so cancelling it in Stop
        /// ends the current one-second wait at once.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Held by the worker for the entire loop, which is what makes Stop wait for the loop to
        /// finish and keeps two loops of one instance from running together.
        /// </summary>
        private readonly object _schedulerLock = new object();
        private readonly object _evalLock = new object();
        /// <summary>
        /// Exposes the lock that serializes payload generation, so other code can hold off
        /// evaluation while it works on shared state.
        /// </summary>
        public object EvalLock => _evalLock;
        private readonly ILogService _logger;
        private readonly IDateTimeUtils _datetimeUtils;
        private readonly IPayloadGenerator _payloadGenerator;
        private readonly ISessionManagement _sessionManagement;
        private readonly IPolicyConfig _policyConfig;
        /// <summary>
        /// Used as its own lock object when results are saved, so other code saving the same
        /// results must lock on this instance too.
        /// </summary>
        private readonly IPayloadScheduleResults _lastPayloadScheduleResults;
        /// <summary>
        /// True only until the first pass finishes; while set, ProcessTriggers applies the restart
        /// stagger delay instead of evaluating.
        /// </summary>
        private bool _isSystemRestarted;
        /// <summary>
        /// Compared with each payload's EvaluationGroup to pick the payloads this instance handles.
        /// </summary>
        private readonly string _groupName;

        /// <summary>
        /// Only stores dependencies; nothing runs until Start is called. Passing isSystemRestarted
        /// as true makes the first pass stagger payloads rather than evaluate them at once.
        /// </summary>
        public Scheduler(string groupName,
            ILogService logger,
            IPayloadGenerator payloadGenerator,
            IDateTimeUtils datetimeUtils,
            ISessionManagement sessionManagement,
            IPolicyConfig policyConfig,
            IPayloadScheduleResults payloadScheduleResults,
            bool isSystemRestarted = false)
        {
            _groupName = groupName;
            _logger = logger;
            _payloadGenerator = payloadGenerator;
            _datetimeUtils = datetimeUtils;
            _sessionManagement = sessionManagement;
            _policyConfig = policyConfig;
            _lastPayloadScheduleResults = payloadScheduleResults;
            _isSystemRestarted = isSystemRestarted;
        }

        /// <summary>
        /// A payload belongs to this group when its EvaluationGroup equals the group name; a null
        /// or empty group counts as "default". Example: the "default" scheduler takes payloads with
        /// group null, "" or "default".
        /// </summary>
        private bool IsPayloadInGroup(IPayloadDefinition p)
        {
            bool isMatch = p.EvaluationGroup == _groupName
                || (string.IsNullOrEmpty(p.EvaluationGroup) && _groupName == "default");
            return isMatch;
        }

        /// <summary>
        /// Returns true once the worker loop is running, and false when an exception is thrown or
        /// the loop fails to start in time.
        /// </summary>
        public bool Start()
        {
            bool success = true;

            try
            {
                _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': starting...");
                // Calling Start on a running scheduler restarts it; Stop blocks until the old loop
                // has released _schedulerLock.
                if (_started)
                {
                    _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': already started, stopping...");
                    Stop();
                }
                // Cleared so the wait loop below waits for the new worker rather than seeing the
                // old flag.
                _started = false;

                _cancellationTokenSource = new CancellationTokenSource();

                // The task gets the token as well; a token already cancelled before the task
                // starts keeps it from running, and Start then times out.
                Task.Run(() =>
                {
                    // Taken before _started is set, so Start only returns after this worker owns
                    // the lock.
                    lock (_schedulerLock)
                    {
                        _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': started.");

                        _started = true;
                        // Cleared inside the worker, after any Stop that ran during Start has
                        // finished, so the new loop does not exit at once.
                        _stopRequested = false;
                        while (_stopRequested == false)
                        {
                            // A pass runs only while the token is not cancelled; after
                            // cancellation the loop only waits for _stopRequested.
                            if (_cancellationTokenSource.IsCancellationRequested == false)
                            {
                                var scanAndCheckTimeUtc = _datetimeUtils.CurrentTimeUtc;
                                // The pass's scan time is taken once and handed to every trigger
                                // check, so all payloads in a pass see the same instant.
                                var nextWakeup = ProcessTriggers(scanAndCheckTimeUtc);
                                // Stop may be requested while ProcessTriggers is running; leaving
                                // here skips the wait.
                                if (_stopRequested)
                                {
                                    _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': stop was requested, exiting scheduler loop.");
                                    break;
                                }
                                // Stagger applies only to the first pass after a restart; later
                                // passes honour the due times it set.
                                _isSystemRestarted = false;
                                // Event triggers of group payloads that are not suspended (in
                                // stagger or held in cooloff) are gathered so their wait tokens
                                // can wake the loop early.
                                var eventTriggers = _policyConfig.Policies.SelectMany(p => p.PolicyVersion1.Payloads.Where(a => IsPayloadInGroup(a) && !a.SuspendEventTriggers))
                                    .SelectMany(p => p.PayloadTriggers.Where(t => t is IEventTrigger))
                                    .Select(t => t as IEventTrigger);

                                // Measured from the current time rather than the scan time, so
                                // time spent in ProcessTriggers counts against the wait.
                                var timeToWakeup = nextWakeup - _datetimeUtils.CurrentTimeUtc;

                                // Logs only when the interval is an exact whole number of minutes,
                                // zero included.
                                if (Math.Abs(timeToWakeup.TotalMinutes) % 1 == 0)
                                {
                                    _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}' time to wakeup: {timeToWakeup}");
                                }

                                // Clamps the wait to the minimum and maximum intervals; a wakeup
                                // already in the past becomes the minimum wait.
                                if (timeToWakeup.TotalMilliseconds < Constants.MinScheduleIntervalMs)
                                {
                                    timeToWakeup = new TimeSpan(0, 0, 0, 0, Constants.MinScheduleIntervalMs);
                                }
                                else if (timeToWakeup.TotalMilliseconds > Constants.MaxScheduleIntervalMs)  // 60 mins
                                {
                                    timeToWakeup = new TimeSpan(0, 0, 0, 0, Constants.MaxScheduleIntervalMs);
                                }

                                // spit apart to allow wakeup in seconds rather than waiting full timeToWakeup
                                List<CancellationToken> tokenList = new()
                                {
                                    _cancellationTokenSource.Token
                                };
                                // Each event trigger's WaitToken joins the list so its signal
                                // cancels the linked source below.
                                foreach (var eventTrigger in eventTriggers)
                                {
                                    tokenList.Add(eventTrigger.WaitToken);
                                }
                                // The linked source is cancelled as soon as any of the listed
                                // tokens is, and the using declaration disposes it at the end of
                                // the pass.
                                using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource([.. tokenList]);
                                {
                                    // Waiting in one-second slices lets the remaining time be
                                    // recounted from the clock each round.
                                    while (timeToWakeup.TotalSeconds > 0)
                                    {
                                        var loopStart = _datetimeUtils.CurrentTimeUtc;

                                        // WaitOne returns true when the linked token is cancelled,
                                        // by Stop or by a signaled event trigger.
                                        if (tokenSource.Token.WaitHandle.WaitOne(1000))
                                        {
                                            _logger.Log(LogLevel.debug, $"Waking up scheduler '{_groupName}' due to signaled event");

                                            // Keeps passes at least about a second apart. Example:
                                            // a signal 300 ms after the scan time sleeps the
                                            // remaining 700 ms before the next pass; at 1000 ms or
                                            // more it goes straight on.
                                            var loopMs = Math.Abs((long)(loopStart - scanAndCheckTimeUtc).TotalMilliseconds);
                                            if (loopMs >= 1000)
                                            {
                                                break;
                                            }
                                            Thread.Sleep((int)(1000 - loopMs));
                                            break;
                                        }

                                        // Subtracts the real elapsed time, with Duration making it
                                        // positive even when the clock steps backwards. Example: 5
                                        // s left and a full 1 s wait leaves 4 s.
                                        timeToWakeup = timeToWakeup.Subtract((_datetimeUtils.CurrentTimeUtc - loopStart).Duration());
                                        if (timeToWakeup.TotalSeconds <= 0)
                                        {
                                            _logger.Log(LogLevel.debug, $"Time to wake up scheduler '{_groupName}'.  TimeToWakeup: {timeToWakeup}");
                                        }
                                    }
                                }
                            }
                        }
                        // Reached when _stopRequested is found set, after which the lock is
                        // released and a waiting Stop can go on.
                        _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': timer loop exited.");
                    }
                }, _cancellationTokenSource.Token);

                //wait for to start, fail after 10 sec.
                var sw = new Stopwatch();
                // Measures how long the worker takes to set _started against the start timeout.
                sw.Start();
                // Polls every 500 ms; if the worker cannot take _schedulerLock in time, the
                // exception below turns the call into a false result.
                while (_started == false)
                {
                    if (sw.ElapsedMilliseconds > Constants.SchedulerStartTimeoutMs)
                    {
                        throw new Exception($"Scheduler '{_groupName}' timed out after {sw.ElapsedMilliseconds} ms attempting to start scheduler ");
                    }

                    Thread.Sleep(500);
                }
                sw.Stop();
            }
            catch (Exception ex)
            {
                // Any failure, the timeout included, is logged and reported as false with _started
                // cleared.
                _logger.Log(LogLevel.error, $"Scheduler '{_groupName}': failed to start. Reason:" + ex.Message);
                success = false;
                _started = false;
            }
            return success;
        }

        /// <summary>
        /// Always returns true. The flag is set and the token cancelled before taking the lock so
        /// the loop leaves its wait and releases the lock quickly.
        /// </summary>
        public bool Stop()
        {
            bool success = true;
            _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': requesting stop...");
            _stopRequested = true;

            // Null when Start was never called, in which case only the flag and lock steps run.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
            }

            // Blocks until the worker loop has exited; when no loop runs the lock is taken at
            // once.
            lock (_schedulerLock)
            {
                _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': stopped");
                _started = false;
            }

            return success;
        }

        /// <summary>
        /// Walks every payload of the group once, generating the ones whose triggers fired outside
        /// cooloff, and returns the earliest time any payload needs another scan, capped at the
        /// maximum interval from the scan time.
        /// </summary>
        public DateTimeOffset ProcessTriggers(DateTime scanAndCheckTimeUtc)
        {
            // MaxValue means no payload has offered a next time yet.
            var nextWakeup = DateTimeOffset.MaxValue;
            try
            {
                // The console session is looked up lazily and reused for later payloads in this
                // pass while it is nonzero.
                uint consoleSession = 0;
                // Set when any payload was generated or a scan time corrected; it spans the whole
                // pass, not one payload.
                var resultsChanged = false;
                _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}' wakeup to determine if there are any payload triggers set");

                // Iterates a list built before the loop, so the set of payloads is fixed for this
                // pass.
                foreach (IPayloadDefinition payloadDefinition in _policyConfig.Policies.SelectMany(p => p.PolicyVersion1.Payloads.Where(y => IsPayloadInGroup(y))).ToList())
                {
                    if (payloadDefinition == null)
                    {
                        continue;
                    }
                    // Returning here skips saving results; the caller sees _stopRequested and
                    // leaves its loop without using the value.
                    if (_stopRequested)
                    {
                        _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': stop requested, stop processing payloads." );
                        return DateTimeOffset.MaxValue;
                    }
 
                    if (_isSystemRestarted)
                    {
                        // A reversed range is replaced with the default range.
                        if (payloadDefinition.MaxStaggerInitialScanDelayMinutes < payloadDefinition.MinStaggerInitialScanDelayMinutes)
                        {
                            payloadDefinition.MaxStaggerInitialScanDelayMinutes = Constants.defaultMaxStaggerInitialScanDelayMinutes;
                            payloadDefinition.MinStaggerInitialScanDelayMinutes = Constants.defaultMinStaggerInitialScanDelayMinutes;
                        }
                        // When the range is still reversed or both bounds are zero, no stagger is
                        // applied and the payload is evaluated normally in this pass.
                        if (payloadDefinition.MaxStaggerInitialScanDelayMinutes < payloadDefinition.MinStaggerInitialScanDelayMinutes ||
                            (payloadDefinition.MaxStaggerInitialScanDelayMinutes == 0 && payloadDefinition.MinStaggerInitialScanDelayMinutes == 0))
                        {
                            // no schedule stagger
                        }
                        else
                        {
                            int delayMinutes;
                            // Equal bounds give a fixed delay with no randomness.
                            if (payloadDefinition.MaxStaggerInitialScanDelayMinutes == payloadDefinition.MinStaggerInitialScanDelayMinutes)
                            {
                                delayMinutes = payloadDefinition.MaxStaggerInitialScanDelayMinutes;
                            }
                            else
                            {
                                Random randomDelay = new Random();
                                // Random.Next excludes its upper bound, so Min 2 and Max 5 yield
                                // 2, 3 or 4 minutes.
                                delayMinutes = randomDelay.Next(payloadDefinition.MinStaggerInitialScanDelayMinutes, payloadDefinition.MaxStaggerInitialScanDelayMinutes);
                            }
                            // The payload is held back until its due time and its event triggers
                            // are suspended so they do not wake the loop meanwhile; it is not
                            // evaluated this pass.
                            payloadDefinition.payloadInitialDelayDueTime = _datetimeUtils.CurrentTimeUtc.AddMinutes(delayMinutes);
                            payloadDefinition.SuspendEventTriggers = true;
                            _logger.Log(LogLevel.information, $"Scheduler - MinStagger: {payloadDefinition.MinStaggerInitialScanDelayMinutes}, MaxStagger: {payloadDefinition.MaxStaggerInitialScanDelayMinutes}, delay {delayMinutes} minutes for {payloadDefinition.PayloadId}. Will due {payloadDefinition.payloadInitialDelayDueTime}");
                            // The loop then wakes no later than the earliest stagger due time.
                            if (nextWakeup > payloadDefinition.payloadInitialDelayDueTime)
                            {
                                nextWakeup = payloadDefinition.payloadInitialDelayDueTime;
                            }
                            continue;
                        }
                    }
                    else
                    {
                        // Later passes skip the payload until its stagger due time is reached;
                        // SuspendEventTriggers stays as it was until the payload is next
                        // evaluated.
                        if (_datetimeUtils.CurrentTimeUtc < payloadDefinition.payloadInitialDelayDueTime)
                        {
                            if (nextWakeup > payloadDefinition.payloadInitialDelayDueTime)
                            {
                                nextWakeup = payloadDefinition.payloadInitialDelayDueTime;
                            }
                            continue;
                        }
                    }

                    // A last scan time after the scan time is pulled back to the scan time so
                    // trigger windows are never negative.
                    if (payloadDefinition.LastScanTimeUtc > scanAndCheckTimeUtc)
                    {
                        _logger.Log(LogLevel.warning, $"Scheduler '{_groupName}' detected last payload scan time in future for '{payloadDefinition.PayloadId}', resetting to current time (this may trigger a cooloff period).  Payload last scan: {payloadDefinition.LastScanTimeUtc.ToString("O")}, Current scan time: {scanAndCheckTimeUtc.ToString("O")}");
                        payloadDefinition.LastScanTimeUtc = scanAndCheckTimeUtc;
                        resultsChanged = true;
                    }

                    try
                    {
                        // The first trigger in definition order that is satisfied wins; a trigger
                        // that throws is logged and the others are still checked.
                        IPayloadTrigger? satisfiedTrigger = null;
                        foreach (IPayloadTrigger trigger in payloadDefinition.PayloadTriggers)
                        {
                            try
                            {
                                if (trigger.IsTriggerSatisfied(payloadDefinition.LastScanTimeUtc, scanAndCheckTimeUtc))
                                {
                                    satisfiedTrigger = trigger;
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Log(LogLevel.warning, $"Scheduler '{_groupName}': unable to check if trigger satisfied for '{trigger.Name}': {ex.Message}");
                            }
                        }

                        // Will hold the earliest next time over all the payload's triggers.
                        var payloadNextScanTimeUtc = DateTimeOffset.MaxValue;
                        // Seconds of cooloff remaining, where zero or less means the payload may
                        // run. Example: a 300 s cooloff with the last payload 120 s ago leaves
                        // 180. The ixbeza value treats a last payload time in the future the
                        // same way as one in the past.
                        var cooloffSeconds = payloadDefinition.CooloffPeriodSecs - Math.Abs((long)(scanAndCheckTimeUtc - payloadDefinition.LastPayloadTimeUtc).TotalSeconds);

                        if (satisfiedTrigger != null)
                        {
                            // Logged-in-user payloads on Windows need an active console session;
                            // without one the payload is skipped entirely, so its triggers are not
                            // reset and it adds no next time this pass.
                            if (payloadDefinition.Impersonation == ImpersonationLevels.loggedinuser && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                if (consoleSession == 0)
                                {
                                    consoleSession = _sessionManagement.GetActiveConsoleSession();
                                }
                                // The value is unsigned, so this is true only for zero, and the
                                // lookup is tried again for the next such payload.
                                if (consoleSession <= 0)
                                {
                                    _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': Skipping payload evaluation for payload {payloadDefinition.PayloadId} as there is no console session and impersonation is '{payloadDefinition.Impersonation.ToString()}'");
                                    continue;
                                }
                            }

                            // When events are not handled one by one, every event trigger is
                            // caught up so pending events fold into this single payload.
                            if (payloadDefinition.TriggerEventsIndividually == false)
                            {
                                //catch up other eventtriggers                                
                                _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': payload '{payloadDefinition.PayloadId}' individual triggering disabled, catch up to latest event.");
                                foreach (IPayloadTrigger trigger in payloadDefinition.PayloadTriggers)
                                {
                                    if (trigger is IEventTrigger eventTrigger)
                                    {
                                        eventTrigger.CatchUpToLatest();
                                    }
                                }
                            }


                            var triggerName = satisfiedTrigger.Name;
                            // Cooloff is over: all triggers are reset, even if generation then
                            // fails. After a successful send the recount gives the full period,
                            // e.g. 300 s; after a failure it stays zero or below.
                            if (cooloffSeconds <= 0)
                            {
                                resultsChanged = true;
                                _logger.Log(LogLevel.information, $"Scheduler '{_groupName}': Payload trigger '{triggerName}' was set for payload '{payloadDefinition.PayloadId}', generating payload");
                                var triggerlist = payloadDefinition.PayloadTriggers.ToList();
                                triggerlist.ForEach(t => t.Reset());

                                if (CreatePayloadFromDefinition(payloadDefinition, scanAndCheckTimeUtc, triggerName))
                                {
                                    payloadDefinition.LastPayloadTimeUtc = scanAndCheckTimeUtc;
                                }
                                cooloffSeconds = payloadDefinition.CooloffPeriodSecs - Math.Abs((long)(scanAndCheckTimeUtc - payloadDefinition.LastPayloadTimeUtc).TotalSeconds);
                            }
                            else
                            {
                                // The trigger stays satisfied; the suspension and next-scan logic
                                // below hold it until the cooloff ends.
                                _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': Payload trigger '{satisfiedTrigger.Name} was set for payload '{payloadDefinition.PayloadId}', however due to cooloff period payload will not be generated. Cooloff ends in {cooloffSeconds} secs");
                            }
                        }

                        // Next times are counted from LastScanTimeUtc, which a generation attempt
                        // has already moved to the scan time.
                        foreach (IPayloadTrigger trigger in payloadDefinition.PayloadTriggers)
                        {
                            try
                            {
                                var triggerNextScanTimeUtc = trigger.NextTriggerTime(payloadDefinition.LastScanTimeUtc);
                                if (triggerNextScanTimeUtc < payloadNextScanTimeUtc)
                                {
                                    payloadNextScanTimeUtc = triggerNextScanTimeUtc;
                                }


                            }
                            catch (Exception ex)
                            {
                                _logger.Log(LogLevel.warning, $"Scheduler '{_groupName}': unable to get next trigger time for trigger '{trigger.Name}': {ex.Message}");
                            }
                        }

                        // Suspends event triggers only when a trigger fired but cooloff held it
                        // back and nothing has changed results earlier in this pass, so the held
                        // trigger does not keep waking the loop.
                        payloadDefinition.SuspendEventTriggers = cooloffSeconds > 0 && satisfiedTrigger != null && resultsChanged == false;

                        // While in cooloff, a next trigger time before cooloff ends is pushed to
                        // its end. Example: 180 s of cooloff left and a trigger due in 60 s gives
                        // a next scan 180 s from now.
                        if (payloadDefinition.SuspendEventTriggers || (cooloffSeconds > 0 && payloadNextScanTimeUtc < _datetimeUtils.CurrentTimeUtc.AddSeconds(cooloffSeconds)))
                        {
                            payloadNextScanTimeUtc = _datetimeUtils.CurrentTimeUtc.AddSeconds(cooloffSeconds);
                            _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': payload '{payloadDefinition.PayloadId}' now in cooloff period ending in {cooloffSeconds} secs");
                        }
                        _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': next scan time for payload {payloadDefinition.PayloadId} will be {payloadNextScanTimeUtc.ToLocalTime().ToString("o")}");

                        // Keeps the earliest next scan time over all payloads.
                        if (payloadNextScanTimeUtc < nextWakeup)
                        {
                            nextWakeup = payloadNextScanTimeUtc;
                        }
                    }
                    catch (InvalidEvaluationException invalidEx)
                    {
                        // Retries the pass about a second after the scan time and stops evaluating
                        // the remaining payloads; results are still saved below.
                        // CreatePayloadFromDefinition rethrows this exception so it arrives here.
                        _logger.Log(LogLevel.warning, $"Scheduler '{_groupName}': received invalid evaluation exception: {invalidEx.Message}, will re-run schedule.");
                        nextWakeup = scanAndCheckTimeUtc.AddMilliseconds(1000);

                        break;
                    }
                    catch (Exception ex)
                    {
                        // Other failures skip only this payload, which then adds no next time to
                        // the wakeup.
                        _logger.Log(LogLevel.error, $"Scheduler '{_groupName}': failed to evaluate payload '{payloadDefinition.PayloadId}': {ex.Message}");
                    }
                }

                if (resultsChanged)
                {
                    _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': one ore more payloads were triggered, updating last scan results.");
                    // Saved once per pass under the results lock, and only when something changed.
                    lock (_lastPayloadScheduleResults)
                    {
                        _lastPayloadScheduleResults.UpdateAndSaveResults();
                    }
                }
                _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': finished checking for triggered payloads.");
            }
            catch (Exception ex)
            {
                // The wakeup found so far is kept and still capped below.
                _logger.Log(LogLevel.error, $"Scheduler '{_groupName}': failed to process timer interval. Reason: {ex.Message}");
            }
            if (nextWakeup == DateTimeOffset.MaxValue)
            {
                // The cap below turns MaxValue into the maximum interval.
                _logger.Log(LogLevel.warning, $"Scheduler '{_groupName}': no payload returned a valid next trigger time, using failsafe of {Constants.MaxScheduleIntervalMs} ms.");
                //failsafe value = 1hr
            }
            // The cap is counted from the scan time. Example: MaxValue becomes the scan time plus
            // the maximum interval.
            if (nextWakeup > scanAndCheckTimeUtc.AddMilliseconds(Constants.MaxScheduleIntervalMs))   //1hr
            {
                _logger.Log(LogLevel.debug, $"Scheduler '{_groupName}': next scheduler wakeup is later than max interval of {Constants.MaxScheduleIntervalMs}, adjusting next wakeup time.");
                nextWakeup = scanAndCheckTimeUtc.AddMilliseconds(Constants.MaxScheduleIntervalMs);
            }
            _logger.Log(LogLevel.debug, "Next scheduler wakeup for scheduler '" + _groupName + "' will be " + nextWakeup.LocalDateTime.ToString("o"));
            return nextWakeup;
        }

        /// <summary>
        /// Runs under _evalLock and returns true only when the payload reached the outbox.
        /// LastScanTimeUtc moves to the scan time once the generator returns, even when the payload
        /// is empty or the send fails.
        /// </summary>
        protected bool CreatePayloadFromDefinition(IPayloadDefinition payloadDefinition, DateTime scanAndCheckTimeUtc, string triggerId)
        {
            bool retValue = false;

            lock (_evalLock)
            {
                try
                {
                    var payload = _payloadGenerator.CreatePayloadFromDefinition(payloadDefinition, triggerId);
                    payloadDefinition.LastScanTimeUtc = scanAndCheckTimeUtc;

                    // A null or empty payload is skipped; for jsonWithTrace the inner "payload"
                    // entry must also be a non-empty Dictionary<string, object>.
                    bool shouldGeneratePayload = payload != null && payload.Keys.Count > 0;
                    if (payload != null && (payloadDefinition.OutputFormat == OutputFormats.jsonWithTrace))
                    {
                        shouldGeneratePayload &= payload.ContainsKey("payload") && payload["payload"] is Dictionary<string, object> && ((Dictionary<string, object>)payload["payload"]).Keys.Count() > 0;
                    }

                    if (shouldGeneratePayload)
                    {
                        //step 6: post payload, get reference
                        //step 6.a: here we need to signal a datapoint occurred
                        //if any consolidators are looped on the DataPoint signal
                        foreach (var d in payload.Keys)
                        {
                            foreach (var policy in _policyConfig.Policies)
                            {
                                // Raises a DataPoint event for every top-level key in every policy
                                // before sending, which can signal event triggers waited on by
                                // this or other schedulers.
                                policy.PolicyVersion1.RaisePayloadEventTrigger(EventTriggerTypes.DataPoint, d, null);
                            }
                        }

                        string hash = string.Empty;
                        // The header carries the hash of the first policy that holds this
                        // definition, or an empty string when none does.
                        var policyWithAssignment = _policyConfig.Policies.FirstOrDefault(p => p.PolicyVersion1.Payloads.Contains(payloadDefinition));
                        if (policyWithAssignment != null)
                        {
                            hash = policyWithAssignment.PolicyHash;
                        }

                        var header = payloadDefinition.GetHeaderContents(scanAndCheckTimeUtc, triggerId, hash);
                        // The outbox result decides the return value and so whether
                        // ProcessTriggers records the payload time.
                        retValue = _payloadGenerator.SendPayloadToOutbox(payload, header, payloadDefinition);
                        if (retValue)
                        {
                            _logger.Log(LogLevel.information, $"Scheduler '{_groupName}': created payload for: {payloadDefinition.PayloadId}, trigger:{triggerId}");
                        }
                        else
                        {
                            _logger.Log(LogLevel.warning, $"Scheduler '{_groupName}': failed to create payload for: {payloadDefinition.PayloadId}, trigger:{triggerId}");
                        }
                    }
                    else
                    {
                        _logger.Log(LogLevel.information, $"Scheduler '{_groupName}': payload creation skipped for {payloadDefinition.PayloadId}, trigger:{triggerId}");
                    }
                }
                catch (InvalidEvaluationException)
                {
                    // Rethrown so ProcessTriggers can schedule a quick retry; any other exception
                    // is logged and the method returns false.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.error, $"Scheduler '{_groupName}': CreatePayloadFromDefinition failed to generate payload for {payloadDefinition.PayloadId}, trigger:{triggerId}. Reason:{ex.Message}");
                }
            }
            return retValue;
        }

        public void Dispose()
        {
            // Stop is called only when the loop was started, and blocks until the loop exits.
            if (_started)
            {
                Stop();
            }
        }
    }
}
