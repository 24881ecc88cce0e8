/*
 * Runs payload item rules in separate helper processes and reads their JSON output back from
 * files. Each rule is written to a random temp file. Rules with a group name go to a long-lived
 * process for that group, under a per-group lock. Rules without one, or whose shared attempt
 * fails, run in a one-off process started with file arguments. Evaluate wraps EvaluateAsync in a
 * polling loop that enforces timeout thresholds; the shared path checks memory and CPU thresholds,
 * and EvaluateAsync checks result size. Tracked group processes sit in two maps guarded by one
 * lock, which a timer also takes to kill idle processes past the recycle time.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Ixbeza.Common;
using Mono.Unix.Native;
using NeoSmart.AsyncLock;

namespace pluggableshared
{
    /// <summary>
    /// Dispose and the constructor both kill every running process that carries the configured
    /// helper process name, other than the current process.
    /// </summary>
    public class SubProcessPayloadItemEvaluator : IPayloadItemEvaluator, IDisposable
    {
        /// <summary>
        /// Poll interval of the Evaluate wait loop; each pass waits at most this long for the
        /// evaluation task before timeout thresholds are checked again.
        /// </summary>
        const int TIMEOUT_SLEEP_INTERVAL_MS = 500;
        const int INVALID_SLEEP_MULTIPLIER = 20;
        readonly ILogService _logger;
        readonly IEnvironment _environment;
        readonly IFileSystemUtils _fileSystemUtils;
        readonly IObjectSerializer _objectSerializer;
        readonly IProcessUtils _processUtils;
        readonly ISessionManagement _sessionManagement;
        readonly ILockingFileManager _fileManager;
        readonly IPersistedStorageContainer _storageContainer;
        readonly IPerformanceMonitor _performanceMonitor;
        /// <summary>
        /// Both start from the environment defaults and are replaced only by positive values read
        /// from the cdc_settings storage in the constructor.
        /// </summary>
        readonly long _evalProcessRecycleTimeSecs;
        readonly long _evalProcessStartupTimeoutMs;

        /// <summary>
        /// Guards both evaluator maps and every EvaluatorProcess.inUse flag. The recycle timer,
        /// group process lookup and every kill in the shared path take it, because KillEvalProcess
        /// does not lock by itself.
        /// </summary>
        object _evalProcLock = new object();
        /// <summary>
        /// One AsyncLock per group name, created on first use and never removed; holding it keeps
        /// evaluations of the same group from overlapping on that group's shared process.
        /// </summary>
        Dictionary<string, AsyncLock> _groupLocks = new Dictionary<string, AsyncLock>();
        /// <summary>
        /// Keyed by group name, each entry is the shared helper process for that group;
        /// system-context and logged-in-user processes are kept in separate maps, so one group can
        /// have one process of each kind.
        /// </summary>
        Dictionary<string, EvaluatorProcess> _systemContextEvaluators = new Dictionary<string, EvaluatorProcess>();
        Dictionary<string, EvaluatorProcess> _usercontextEvaluators = new Dictionary<string, EvaluatorProcess>();
        /// <summary>
        /// Once the constructor sets its interval and enables it, it fires every recycle period and
        /// its handler runs on a thread-pool thread.
        /// </summary>
        System.Timers.Timer _evalProcessCleanupTimer = new System.Timers.Timer();

        /// <summary>
        /// Kills leftover helpers, resolves the recycle time and startup timeout from storage or
        /// defaults, then starts the recycle timer with the resolved recycle time.
        /// </summary>
        public SubProcessPayloadItemEvaluator(
            ILogService logger,
            IEnvironment environment,
            IFileSystemUtils fileSystemUtils,
            IObjectSerializer objectSerializer,
            IProcessUtils processUtils,
            ISessionManagement sessionManagement,
            ILockingFileManager fileManager,
            IPersistedStorageContainer storageContainer,
            IPerformanceMonitor performanceMonitor)
        {
            _logger = logger;
            _environment = environment;
            _fileSystemUtils = fileSystemUtils;
            _objectSerializer = objectSerializer;
            _processUtils = processUtils;
            _sessionManagement = sessionManagement;
            _fileManager = fileManager;
            _storageContainer = storageContainer;
            _performanceMonitor = performanceMonitor;

            // Runs after the services are assigned because it needs the process utilities,
            // environment and logger; helpers left running from an earlier run are killed before
            // any new ones are tracked.
            CleanupEvalProcesses();

            _evalProcessRecycleTimeSecs = _environment.EvalProcessRecycleTimeSecs;
            _evalProcessStartupTimeoutMs = _environment.EvalProcessStartupTimeoutMs;

            try
            {
                var storage = _storageContainer.GetStorage("cdc_settings");
                if(storage == null)
                {
                    throw new Exception("get storage for cdc_settings returned null");
                }

                try
                {
                    // A missing key, a value Convert.ToInt64 cannot parse, or a zero or negative
                    // value all land in the catch below, which writes the current field value back
                    // to storage. For example a stored 0 is replaced by the environment default
                    // and that default is saved, while a stored 600 is kept and not rewritten.
                    var recycleTimeSecs = storage.GetValue("evalProcessRecycleTime");
                    _evalProcessRecycleTimeSecs = Convert.ToInt64(recycleTimeSecs);
                    if(_evalProcessRecycleTimeSecs <= 0)
                    {
                        // fall back to default if the value was set to an invalid zero or negative value
                        _evalProcessRecycleTimeSecs = _environment.EvalProcessRecycleTimeSecs;
                        throw new Exception("Process recycle times must be greater than zero");
                    }
                }
                catch (Exception)
                {
                    // the value was not set in storage, set the default value
                    storage.SetValue("evalProcessRecycleTime", _evalProcessRecycleTimeSecs);
                }

                try
                {
                    // Handled like the recycle time: only a positive parsed value replaces the
                    // environment default, and any other outcome stores that default.
                    var startupTimeoutMs = storage.GetValue("evalProcessStartupTimeout");
                    _evalProcessStartupTimeoutMs = Convert.ToInt64(startupTimeoutMs);
                    if(_evalProcessStartupTimeoutMs <= 0)
                    {
                        // fall back to default if the value was set to an invalid zero or negative value
                        _evalProcessStartupTimeoutMs = _environment.EvalProcessStartupTimeoutMs;
                        throw new Exception("Process startup timeout must be greater than zero");
                    }
                }
                catch (Exception)
                {
                    // the value was not set in storage, set the default value
                    storage.SetValue("evalProcessStartupTimeout", _evalProcessStartupTimeoutMs);
                }

            }
            catch(Exception ex)
            {
                // Reached when the storage lookup fails, returns null, or a write of a default
                // throws; the settings keep whatever values they held at that point.
                _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Unable to load eval process settings from storage: {ex.Message}");
            }

            // Each eval process stays hot for process recycle time waiting for evaluation requests to come in
            // on a regular interval run cleanup and kill evaluation processes that exceeded recycle time
            try
            {
                // The interval equals the recycle time, so an idle process can live up to about
                // two periods. With 300 seconds, a process started 10 seconds after a tick is 290
                // seconds old at the next tick, under the limit, and is killed at the tick after,
                // aged 590. A value outside the timer's allowed interval range throws and is
                // logged below.
                _evalProcessCleanupTimer.Interval = _evalProcessRecycleTimeSecs * 1000;
                _evalProcessCleanupTimer.Elapsed += _evalProcessCleanupTimer_Elapsed;
                _evalProcessCleanupTimer.Enabled = true;
            }
            catch(Exception ex)
            {
                _logger.Log(LogLevel.LOGLEVEL_WARN, $"Unable to start eval process recycle timer: {ex.Message}");
            }
        }

        // Represents eval process with group and execell process metadata
        public class EvaluatorProcess
        {
            // group for the evaluation process
            public string? groupName { get; set; }

            // process id
            public int pid { get; set; }

            // session hosting the process
            public uint sessionId { get; set; }

            // who is using the evaluation process
            public bool inUse { get; set; }

            // where to put request and results
            public string? requestPath { get; set; }

            // when was process started
            public DateTime startDate { get; set; }
        }

        // Recycle eval processes which do not currently have an eval taking place and 
        // exceed configured recycle time
        Dictionary<string, EvaluatorProcess> RecycleEvalProcesses(Dictionary<string, EvaluatorProcess> evaluators)
        {
            // keys to remove from evaluator process list
            List<string> keysToRemove = new List<string>();

            // Age is measured from the UTC start time; the absolute value counts a start date
            // lying in the future as elapsed time too. Entries marked inUse are skipped however
            // old they are.
            foreach (var evaluator in evaluators)
            {
                long runSeconds = (long)Math.Abs((DateTime.UtcNow - evaluator.Value.startDate).TotalSeconds);
                _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Checking if runtime for eval process {evaluator.Value.pid} ({runSeconds}) exceeds configured value of {_evalProcessRecycleTimeSecs}");

                if (runSeconds >= _evalProcessRecycleTimeSecs && evaluator.Value.inUse == false)
                {
                    var proc = _processUtils.GetProcessById(evaluator.Value.pid);
                    // The kill happens only when the pid still belongs to a process with the
                    // helper's name, so a pid now used by another program is left alone and only
                    // logged. When no process is found for the pid, nothing is killed or logged.
                    if (proc != null && (string.Compare(proc.Name, _environment.ProcessName, ignoreCase: true) == 0))
                    {
                        _logger.Log(LogLevel.LOGLEVEL_INFO, $"Recycling eval process {evaluator.Value.pid} with runtime {runSeconds} which exceeds configured recycle time of {_evalProcessRecycleTimeSecs}");
                        KillEvalProcess(evaluator.Value.pid);
                    }
                    else if (proc != null)
                    {
                        _logger.Log(LogLevel.LOGLEVEL_WARN, $"Failed to recycle eval process {evaluator.Value.pid} with runtime {runSeconds} which exceeds configured recycle time of {_evalProcessRecycleTimeSecs} due to process \"{proc.Name}\" not matching \"{_environment.ProcessName}\"");
                    }
                }
            }

            // return all in use and respond evaluators 
            return evaluators.Where(d => !keysToRemove.Contains(d.Key)).ToDictionary(d => d.Key, d => d.Value);
        }

        /// <summary>
        /// Runs on each timer tick under _evalProcLock, so it cannot interleave with group process
        /// lookup or inUse updates, and it replaces each map with the dictionary
        /// RecycleEvalProcesses returns.
        /// </summary>
        void _evalProcessCleanupTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            lock (_evalProcLock)
            {
                _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Checking for eval processes to recycle...");
                _systemContextEvaluators = RecycleEvalProcesses(_systemContextEvaluators);
                _usercontextEvaluators = RecycleEvalProcesses(_usercontextEvaluators);
            }
        }

        /// <summary>
        /// Synchronous entry point: starts EvaluateAsync with a token linked to a per-call source
        /// and the environment's token, then polls the task so timeout thresholds are enforced from
        /// this thread. Besides the null checks, only the sleep-detection exception is rethrown;
        /// other failures are written to the evaluation trace and the method returns null.
        /// </summary>
        public Dictionary<string, object>? Evaluate(IEvaluationParams evalParams)
        {
            if (evalParams.itemRule == null)
            {
                throw new InvalidOperationException("Evaluate unable to evaluate due to null item rule");
            }

            if (evalParams.evaluationTrace == null)
            {
                throw new InvalidOperationException("Evaluate unable to evaluate due to null evaluation trace");
            }

            using CancellationTokenSource ruleEvalCancel = new CancellationTokenSource();

            // Cancelling ruleEvalCancel stops only this call's evaluation, while the environment's
            // token comes from outside; the linked source fires when either is cancelled.
            List<CancellationToken> cancellationTokens = new List<CancellationToken>() {
                ruleEvalCancel.Token,
                _environment.CancellationToken
            };

            using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens.ToArray());

            Dictionary<string, object>? result = null;

            try
            {
                // The async method runs synchronously up to its first await, so temp folder checks
                // and the rule file write happen before the stopwatch starts.
                Task<Dictionary<string, object>?> evalTask = EvaluateAsync(evalParams, linkedCancellationTokenSource.Token);

                Stopwatch evalTimer = new Stopwatch();
                evalTimer.Start();
                var lastElapsedMilliseconds = evalTimer.ElapsedMilliseconds;

                // The loop ends when the task completes; if the task faults or is cancelled, Wait
                // throws an AggregateException, handled below.
                while (!evalTask.Wait(TIMEOUT_SLEEP_INTERVAL_MS))
                {
                    // One pass should take about 500 ms, so a gap above 10 seconds means this
                    // thread was stalled. For example lastElapsed 2000 and elapsed 14500 give
                    // 12500, which ends the evaluation.
                    if ((evalTimer.ElapsedMilliseconds - lastElapsedMilliseconds) > (10 * 1000))
                    {
                        _logger.Log(LogLevel.LOGLEVEL_WARN, $"Last sleep time significantly higher than expected sleep time, perhaps system sleep occurred? Last Elapsed: {lastElapsedMilliseconds} Elapsed: {evalTimer.ElapsedMilliseconds}");
                        throw new InvalidEvaluationException("Terminating rule evaluation due to unexpected sleep time");
                    }

                    // Only Timeout thresholds are checked here, against the milliseconds elapsed
                    // so far; one at error level throws ThresholdViolationException and leaves the
                    // loop, while a lower level only updates the trace.
                    foreach (var threshold in evalParams.thresholds.Where(t => t.Type == EvaluationThresholdTypes.Timeout))
                    {
                        if (evalTimer.ElapsedMilliseconds % 10000 == 0)
                        {
                            _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Checking if timeout threshold exceeded.  Threshold: {threshold.Value}, Elapsed: {evalTimer.ElapsedMilliseconds}");
                        }
                        CheckForThresholdViolation(threshold, evalTimer.ElapsedMilliseconds, evalParams);
                    }

                    lastElapsedMilliseconds = evalTimer.ElapsedMilliseconds;
                }

                // The task has completed by this point, so Result returns without blocking.
                result = evalTask.Result;

                // A null result with no recorded error counts as a failure and goes to the general
                // catch; a null result with LastError set is returned as null. The empty
                // dictionary EvaluateAsync returns when no user is logged in passes this check.
                if (result == null && evalParams.evaluationTrace.LastError == null)
                {
                    throw new Exception("rule did not evaluate to a dictionary");
                }
            }
            catch (InvalidEvaluationException)
            {
                // Cancelling the per-call source reaches the running EvaluateAsync through the
                // linked token, where the shared path kills its group process and the standalone
                // registration kills its own process; the exception then goes to the caller.
                ruleEvalCancel.Cancel();
                throw;
            }
            catch (ThresholdViolationException tve)
            {
                // Comes from a Timeout threshold in the loop above. CheckForThresholdViolation
                // already OR-ed these status bits in, so doing it again changes nothing. The
                // running evaluation is cancelled and the error recorded, not rethrown.
                _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Threshold exception thrown: " + tve.Message);
                ruleEvalCancel.Cancel();
                evalParams.evaluationTrace.ErrorCount += 1;
                evalParams.evaluationTrace.AddTraceMessage(tve.Message);
                evalParams.evaluationTrace.LastError = new Error(tve);
                evalParams.evaluationTrace.StatusCode |= tve.Threshold.StatusCode;
            }
            catch (AggregateException ae)
            {
                // Failures from inside EvaluateAsync arrive wrapped by Wait, and only the first
                // inner exception is recorded. Cancellations and threshold violations are traced
                // but not logged as errors.
                ruleEvalCancel.Cancel();
                if (ae.InnerExceptions.Any())
                {
                    evalParams.evaluationTrace.LastError = new Error(ae.InnerExceptions.First());
                    evalParams.evaluationTrace.ErrorCount += 1;
                    evalParams.evaluationTrace.AddTraceMessage(ae.InnerExceptions.First().Message);

                    if (ae.InnerExceptions.First() is not TaskCanceledException && ae.InnerExceptions.First() is not ThresholdViolationException)
                    {
                        _logger.Log(LogLevel.LOGLEVEL_ERROR, $"Evaluate for item '{evalParams.key}' - An error occurred during rule evaluation: {ae.InnerExceptions.First()}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches the null-result exception thrown above; the same message is logged
                // and added to the trace.
                string msg = $"Failed to evaluate rule '{evalParams.key}' for group '{evalParams.groupName}': {ex.Message} ";
                _logger.Log(LogLevel.LOGLEVEL_ERROR, msg);
                evalParams.evaluationTrace.LastError = new Error(ex);
                evalParams.evaluationTrace.ErrorCount += 1;
                evalParams.evaluationTrace.AddTraceMessage(msg);
            }

            return result;
        }

        /// <summary>
        /// Prepares a temp folder, writes the rule to a file, runs it in the group's shared process
        /// or a standalone one, then reads the result and trace files, deleting all three temp
        /// files at the end. Cancellation and threshold errors are rethrown after setting status
        /// bits; other errors are logged and give null.
        /// </summary>
        public async Task<Dictionary<string, object>?> EvaluateAsync(IEvaluationParams evalParams, CancellationToken cancellationToken)
        {
            Dictionary<string, object>? result = null;

            if (evalParams.itemRule == null)
            {
                throw new InvalidOperationException("EvaluateAsync unable to evaluate due to null item rule");
            }

            if (evalParams.evaluationTrace == null)
            {
                throw new InvalidOperationException("EvaluateAsync unable to evaluate due to null evaluation trace");
            }

            string tempPath = _environment.ComponentTempPath;
            // Logged-in-user rules run only on Windows, need an active console session, and use a
            // temp folder under the user evaluation files path, the same folder
            // GetGroupEvalProcess builds user-context request paths from.
            if (evalParams.impersonation == ImpersonationLevels.loggedinuser)
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    throw new Exception("User context data points are not supported on this platform.");
                }

                // if there is no active console session for interactive impersonation
                // then don't evaluate
                if (_sessionManagement.GetActiveConsoleSession() <= 0)
                {
                    _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Unable to run sub-process user context evaluation for data point '{evalParams.key}' as there is no logged in user, skipping eval.");
                    // Returning an empty, non-null dictionary means Evaluate does not report the
                    // skipped evaluation as a failure.
                    return new Dictionary<string, object>();
                }

                _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Verifying user files path '" + _environment.UserEvaluationFilesPath + "'");
                // Creation is attempted only when the folder is missing, and a failed create
                // aborts before any file is written.
                if (!_fileSystemUtils.DirectoryExists(_environment.UserEvaluationFilesPath) && !_fileSystemUtils.DirectoryCreate(_environment.UserEvaluationFilesPath))
                {
                    throw new Exception("Failed to create user files path '" + _environment.UserEvaluationFilesPath + "'");
                }

                tempPath = Path.Combine(_environment.UserEvaluationFilesPath, "temp");
            }

            _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Verifying temp folder for rule evalaution '" + tempPath + "'");
            if (!_fileSystemUtils.DirectoryExists(tempPath))
            {
                _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Creating temp folder for rule evalaution '" + tempPath + "'");
                if (!_fileSystemUtils.DirectoryCreate(tempPath))
                {
                    throw new Exception("Failed to create temp files path '" + tempPath + "'");
                }
                // restrict the temp folder to the owner on Linux
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // Applied only when this call created the folder, so an existing folder keeps
                    // its mode; S_IRWXU grants read, write and execute to the owner alone.
                    Syscall.chmod(tempPath, FilePermissions.S_IRWXU);
                }
            }

            // Each evaluation gets three fresh random names, so concurrent evaluations sharing the
            // temp folder never write over each other's rule, result or trace files.
            string tempRuleFile = Path.Combine(tempPath, Path.GetRandomFileName() + ".json");
            string tempResultFile = Path.Combine(tempPath, Path.GetRandomFileName() + ".json");
            string traceFile = Path.Combine(tempPath, Path.GetRandomFileName() + ".json");

            string itemRule = string.Empty;
            // A string rule is written unchanged; any other object is serialized first.
            if(evalParams.itemRule is string)
            {
                itemRule = evalParams.itemRule as string;
            }
            else
            {
                itemRule = _objectSerializer.SerializeObject(evalParams.itemRule);
            }
            
            // Writing with append false replaces any content, and a false return stops the
            // evaluation before any process is started.
            if (!_fileSystemUtils.FileWrite(tempRuleFile, itemRule, append: false))
            {
                throw new Exception("Failed to write rule file: " + tempRuleFile);
            }

            IDisposable? groupLock = null;

            try
            {
                bool hasExecuted = false;

                // Run rule evaluation using shared eval process with group name
                if (!string.IsNullOrEmpty(evalParams.groupName))
                {
                    AsyncLock? usingLock = null;
                    _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Obtaining lock for eval group '" + evalParams.groupName + "'");
                    // The dictionary lock covers only lookup and creation, so two callers of a new
                    // group get the same AsyncLock; awaiting it happens outside because C# does
                    // not allow an await inside a lock statement.
                    lock (_groupLocks)
                    {
                        if (!_groupLocks.TryGetValue(evalParams.groupName, out usingLock))
                        {
                            usingLock = new AsyncLock();
                            _groupLocks[evalParams.groupName] = usingLock;
                        }
                    }
                    // The group lock is held through the shared attempt and any standalone
                    // fallback, and is released in the finally only after the temp files are
                    // deleted.
                    groupLock = await usingLock.LockAsync();
                    // Returns false when no shared process could be obtained or the request failed
                    // for a reason other than cancellation or a threshold violation; those two
                    // propagate and skip the fallback.
                    hasExecuted = await RunSharedProcessEvaluation(tempRuleFile, tempResultFile, traceFile,
                        cancellationToken, evalParams);
                }

                // if group based rule evaluation wasn't in use or failed then fall 
                // back to standalone rule evaluation
                if (!hasExecuted)
                {
                    // Also the only path for rules with no group name.
                    hasExecuted = await RunStandaloneProcessEvaluation(tempRuleFile, tempResultFile, traceFile,
                        cancellationToken, evalParams);
                }

                // check result file if anything was written
                if (hasExecuted && _fileSystemUtils.FileExists(tempResultFile))
                {
                    long dataSize = _fileSystemUtils.FileLength(tempResultFile);
                    if (dataSize > 0)
                    {
                        // DataSize thresholds are checked against the byte length before the file
                        // is read, so an error-level threshold throws before an oversized result
                        // is loaded.
                        foreach (var threshold in evalParams.thresholds.Where(t => t.Type == EvaluationThresholdTypes.DataSize))
                        {
                            CheckForThresholdViolation(threshold, dataSize, evalParams);
                        }

                        string resultData = _fileSystemUtils.FileReadAllText(tempResultFile);
                        _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Rule evaluation process for group '{evalParams.groupName}' resulted in output '{resultData}'");
                        result = _objectSerializer.DeserializeObject<Dictionary<string, object>>(resultData);
                    }
                }

                // check if trace data was written and merge with results
                if (_fileSystemUtils.FileExists(traceFile))
                {
                    // Read even when no process ran. The helper's ErrorCount, LastError and
                    // EvalStatus replace the caller's values, while its trace messages and
                    // triggered events are appended.
                    string traceData = _fileSystemUtils.FileReadAllText(traceFile);
                    if (!string.IsNullOrEmpty(traceData))
                    {
                        PayloadEvaluationTrace? ruleTrace = _objectSerializer.DeserializeObject<PayloadEvaluationTrace>(traceData);
                        evalParams.evaluationTrace.ErrorCount = ruleTrace.ErrorCount;
                        foreach (var traceMsg in ruleTrace.TraceMessages)
                        {
                            evalParams.evaluationTrace.AddTraceMessage(traceMsg);
                        }
                        evalParams.evaluationTrace.LastError = ruleTrace.LastError;
                        evalParams.evaluationTrace.EvalStatus = ruleTrace.EvalStatus;
                        foreach (var triggeredEvent in ruleTrace.TriggeredEvents)
                        {
                            evalParams.evaluationTrace.TriggeredEvents.Add(triggeredEvent);
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Assigns Timeout outright, replacing status bits already set, whereas the
                // threshold catch below ORs its bits in.
                evalParams.evaluationTrace.StatusCode = StatusCodes.Timeout;
                throw;
            }
            catch (ThresholdViolationException tve)
            {
                evalParams.evaluationTrace.StatusCode |= tve.Threshold.StatusCode;
                throw;
            }
            catch (Exception ex)
            {
                // Swallowed here, so the result stays null and Evaluate reports a failure unless
                // the trace already holds an error.
                _logger.Log(LogLevel.LOGLEVEL_ERROR, "Error attempting to run sub-process rule evaluation for '" + evalParams.key + "': " + ex.Message);
            }
            finally
            {
                // cleanup temp files
                if (_fileSystemUtils.FileExists(tempRuleFile))
                {
                    // Each temp file is deleted only if present, since a failed run may never
                    // create the result or trace file.
                    _fileSystemUtils.FileDelete(tempRuleFile);
                }
                if (_fileSystemUtils.FileExists(tempResultFile))
                {
                    _fileSystemUtils.FileDelete(tempResultFile);
                }
                if (_fileSystemUtils.FileExists(traceFile))
                {
                    _fileSystemUtils.FileDelete(traceFile);
                }
                if (groupLock != null)
                {
                    _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Releasing lock for group '" + evalParams.groupName + "'");
                    // Releasing the AsyncLock lets the next waiting evaluation for this group
                    // proceed.
                    groupLock.Dispose();
                }
            }

            return result;
        }

        // Kills evaluation process with the provided PID identifier
        // Note: This function is NOT thread safe and should be called with a lock taken
        public void KillEvalProcess(int pid)
        {
            // Every map entry with this pid is removed from both maps before the kill, so the pid
            // is untracked even if the kill then fails. Callers hold _evalProcLock because the
            // maps change here without locking; any exception is logged as a warning.
            try
            {
                // Remove from tracked groups if necessary
                _systemContextEvaluators.Where(e => e.Value.pid == pid).ToList().ForEach(i => _systemContextEvaluators.Remove(i.Key));
                _usercontextEvaluators.Where(e => e.Value.pid == pid).ToList().ForEach(i => _usercontextEvaluators.Remove(i.Key));

                // Kill process
                _processUtils.KillProcess(pid);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.LOGLEVEL_WARN, $"Unable to recycle eval process with pid {pid}: {ex.Message}");
            }
        }

        // Kills prior evaluate processes which are still hanging around
        public void CleanupEvalProcesses()
        {
            // Targets every process with the helper's name except the current one, not only those
            // in the maps. Each kill goes through KillEvalProcess, so matching map entries are
            // dropped too, and a failure on one process does not stop the rest.
            int currentPid = _processUtils.GetCurrentProcessId();

            foreach (var proc in _processUtils.GetProcesses(_environment.ProcessName))
            {
                try
                {
                    if (proc.Id != currentPid)
                    {
                        _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Cleaning up leftover eval process with id {proc.Id}");
                        KillEvalProcess(proc.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.LOGLEVEL_WARN, $"Unable to cleanup eval process with id {proc.Id}: {ex.Message}");
                }
            }
        }

        // Quotes a single command line argument so embedded quotes and backslashes cannot break out of it
        static string QuoteArgument(string? value)
        {
            // Follows the Windows command-line convention: backslashes before a quote are doubled
            // and the quote escaped, and trailing backslashes are doubled so they cannot escape
            // the closing quote. For example a\"b becomes "a\\\"b" and dir\ becomes "dir\\"; null
            // gives "".
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        // Obtains the evaluation process for the provided group
        // If process has already been started for the group reuse it, otherwise start a new process
        // for the group and track it
        public EvaluatorProcess? GetGroupEvalProcess(string groupName, bool userContext)
        {
            // Called with _evalProcLock held, as RunSharedProcessEvaluation does, since it reads
            // and changes the evaluator maps and may block while a new process starts. The
            // defaults describe a system-context process; the user-context branch swaps in the
            // user map, temp folder and executable copy.
            var evaluators = _systemContextEvaluators;
            var tempPath = _environment.ComponentTempPath;
            var processName = Path.Combine(_environment.ComponentPath, _environment.ExecutableName);
            var args = $"--group-name {QuoteArgument(groupName)}";
            uint sessionId = 0;

            try
            {
                if (userContext)
                {
                    evaluators = _usercontextEvaluators;
                    tempPath = Path.Combine(_environment.UserEvaluationFilesPath, "temp");
                    processName = Path.Combine(_environment.UserEvaluationFilesPath, _environment.ExecutableName);

                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // The session id stays 0 for system-context processes and for user context
                        // off Windows, so only Windows user-context processes record the active
                        // console session.
                        sessionId = _sessionManagement.GetActiveConsoleSession();
                    }
                }

                // The request folder is the group's folder under the temp path plus infiles; its
                // existence is what marks the group's process as ready.
                var requestLocation = Path.Combine(Path.Combine(tempPath, groupName), "infiles");

                // since the process had previously started for the group continue using 
                // its process, otherwise start a new process for the group.
                if (evaluators.ContainsKey(groupName))
                {
                    IProcess? proc = null;
                    int pid = 0;
                    try
                    {
                        var evaluator = evaluators[groupName];
                        pid = evaluator.pid;

                        _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Evaluator process for '{groupName}' should already be running with pid {pid}, verifying...");
                        proc = _processUtils.GetProcessById(pid);
                        // A tracked entry is reused only if its pid is alive, not exited and named
                        // like the helper, and it also matches the current session with its
                        // request folder still present. For example an entry started in session 1
                        // while session 2 is now active is killed and restarted.
                        if (proc != null && !proc.HasExited && string.Compare(proc.Name, _environment.ProcessName, ignoreCase: true) == 0)
                        {
                            if ((evaluator.sessionId == sessionId) && _fileSystemUtils.DirectoryExists(requestLocation))
                            {
                                // An entry still marked inUse is returned anyway after a warning.
                                if (evaluator.inUse)
                                {
                                    _logger.Log(LogLevel.LOGLEVEL_WARN, $"Eval process '{groupName}' with pid {pid} reported still in use from previous eval.");
                                }

                                return evaluator;
                            }

                            // Reached when the process is alive but in another session or has lost
                            // its request folder; it is killed before a replacement starts.
                            KillEvalProcess(pid);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Log(LogLevel.LOGLEVEL_WARN, $"Unable to verify process {pid} still running: {ex.Message}, will re-start.");
                        // will re-launch process
                    }

                    // Whether the old process died, was killed or could not be checked, its entry
                    // is dropped so a new one can be stored under the group name.
                    evaluators.Remove(groupName);
                    _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Evaluation process '{processName}' with pid {pid} is no longer running, will restart with args '{args}', impersonation={userContext}, session={sessionId}");
                }
                else
                {
                    _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Starting rule evaluation process '{processName}' with args '{args}', impersonation={userContext}, session={sessionId}");
                }

                // clean-up any old request files
                if (_fileSystemUtils.DirectoryExists(requestLocation))
                {
                    // The wait below treats the folder's appearance as the new process's readiness
                    // signal, so a leftover folder would pass that check at once.
                    _fileSystemUtils.DirectoryDelete(requestLocation, recursive: true);
                }

                IProcess? newProc = null;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && (userContext == true))
                {
                    // If the user copy of the helper cannot be prepared, newProc stays null and
                    // the exception below ends the attempt.
                    if (EnsureFilesForUserImpersonation())
                    {
                        newProc = _processUtils.StartProcessInteractive(sessionId, processName, args, true, true);
                    }
                }
                else
                {
                    newProc = _processUtils.StartProcess(processName, args, true, true, _environment.ComponentPath);
                }

                if (newProc == null)
                {
                    throw new Exception("Failed to start evaluation process.");
                }

                // wait for the process to create it's incoming folder before returning the process to the caller
                // otherwise the caller may end up writing to the folder before the process creates it 
                try
                {
                    _logger.Log(LogLevel.LOGLEVEL_INFO, $"Started shared evaluation process '{groupName}' with pid {newProc.Id}.");

                    var newEvaluator = new EvaluatorProcess
                    {
                        startDate = DateTime.UtcNow,
                        pid = newProc.Id,
                        sessionId = sessionId,
                        inUse = false,
                        groupName = groupName,
                        requestPath = requestLocation,
                    };

                    // Registered before the readiness wait so a timeout or failure can kill it and
                    // drop it by the same group key.
                    evaluators[groupName] = newEvaluator;

                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    // Polls every 250 ms until the startup timeout; with 5000 ms that is about 20
                    // checks. The calling thread, holding _evalProcLock, is blocked for the whole
                    // wait. On timeout the process is killed and null returned, which the shared
                    // path turns into a standalone fallback.
                    while (!_fileSystemUtils.DirectoryExists(requestLocation))
                    {
                        if (timer.ElapsedMilliseconds > _evalProcessStartupTimeoutMs)
                        {
                            _logger.Log(LogLevel.LOGLEVEL_WARN, $"Shared evaluation process '{groupName}' with pid {newProc.Id} failed to create incoming request folder.");
                            KillEvalProcess(newProc.Id);
                            evaluators.Remove(groupName);
                            return null;
                        }

                        System.Threading.Thread.Sleep(250);
                    }

                    return newEvaluator;
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.LOGLEVEL_ERROR, $"Error waiting for shared evaluation process '{groupName}' with pid {newProc.Id}: {ex.Message}");
                }
                // Reached only through the catch above, so a failure while registering or waiting
                // also kills and untracks the new process before null is returned.
                KillEvalProcess(newProc.Id);
                evaluators.Remove(groupName);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.LOGLEVEL_ERROR, $"Error attempting to run shared evaluation process '{processName}' with args '{args}': {ex.Message}");
            }

            // Null means no usable group process; RunSharedProcessEvaluation turns that into an
            // exception and a false result.
            return null;
        }

        /// <summary>
        /// ShouldRaiseViolation decides whether val breaks the threshold. A violation ORs the
        /// threshold's status code into the trace, sets EvalStatus to its level and logs at that
        /// level cast to a LogLevel; only a level with the error flag throws, so lower levels are
        /// recorded while evaluation continues.
        /// </summary>
        void CheckForThresholdViolation(IEvaluationThreshold threshold, IComparable val, IEvaluationParams evalParams)
        {
            if (threshold.ShouldRaiseViolation(val))
            {
                evalParams.evaluationTrace.StatusCode |= threshold.StatusCode;
                evalParams.evaluationTrace.EvalStatus = threshold.Level;
                string msg = $"Rule '{evalParams.key}' exceeded {threshold.Type} {threshold.Level} threshold '{threshold.Name}'." +
                    $"  {val} {threshold.Comparison} {threshold.Value}.";
                _logger.Log((LogLevel)threshold.Level, msg);
                if (threshold.Level.HasFlag(EvalStatus.error))
                {
                    throw new ThresholdViolationException(threshold, msg);
                }
            }
        }

        /// <summary>
        /// Writes a request file into the group process's request folder and waits for the output
        /// file to appear. True means the output exists; false means the shared path could not be
        /// used and the caller should run a standalone evaluation. Cancellation and error-level
        /// threshold violations kill the group process and are rethrown.
        /// </summary>
        async Task<bool> RunSharedProcessEvaluation(string inputRule, string outputFile, string traceFile, CancellationToken cancellationToken, IEvaluationParams evalParams)
        {
            RuleEvalRequest ruleRequest = null;
            EvaluatorProcess? evalProcess = null;

            // The request carries only file paths and flags, the rule itself staying in its temp
            // file; forceTrace is always true here.
            ruleRequest = new RuleEvalRequest
            {
                inputFile = inputRule,
                outputFile = outputFile,
                traceFile = traceFile,
                verboseTrace = evalParams.evaluationTrace.Verbose,
                forceTrace = true,
                triggerId = evalParams.triggerId,
            };

            IProcessMonitor? procMonitor = null;

            try
            {
                // Lookup and the inUse mark happen under one lock, so the recycle timer cannot
                // kill the process between being chosen and being marked busy.
                lock(_evalProcLock)
                {
                    evalProcess = GetGroupEvalProcess(evalParams.groupName, evalParams.impersonation == ImpersonationLevels.loggedinuser);
                    if (evalProcess == null)
                    {
                        throw new Exception("unable to get shared eval process for '" + evalParams.groupName + "', will fallback to standalone.");
                    }

                    evalProcess.inUse = true;
                }

                try
                {
                    var eval = _processUtils.GetProcessById(evalProcess.pid);
                    if(eval != null)
                    {
                        // If the pid cannot be found or the monitor fails to start, procMonitor
                        // stays null and evaluation carries on.
                        procMonitor = _performanceMonitor.StartProcessMonitor(eval, 100);
                    }
                }
                catch(Exception ex)
                {
                    _logger.Log(LogLevel.LOGLEVEL_WARN, $"Unable to start process monitor for shared eval process '{evalParams.groupName}' with pid {evalProcess.pid}: {ex.Message}");
                }

                // Reuses the random part of the rule file name, so request names are unique per
                // evaluation; for example a rule file abc12345.xyz.json gives
                // abc12345.xyz_request.json.
                var requestFilename = Path.Combine(evalProcess.requestPath, Path.GetFileNameWithoutExtension(inputRule) + "_request.json");

                // create rule eval request
                _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Creating rule request '{requestFilename}' for eval group '{evalParams.groupName}'");
                // The wait blocks with Thread.Sleep, so it runs on a thread-pool thread; passing
                // the token to Task.Run keeps an already cancelled token from starting the work.
                await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // register a task to cleanup the request if cancelled
                    var registration = cancellationToken.Register(() => {
                        // On cancellation a request file that is still present is removed, since
                        // nothing waits for its answer any more.
                        if(_fileSystemUtils.FileExists(requestFilename))
                        {
                            _fileManager.FileDelete(requestFilename);
                        }
                    });
                    try
                    {
                        string reqRuleFormatted = _objectSerializer.SerializeObject(ruleRequest);
                        if (reqRuleFormatted == null)
                        {
                            throw new Exception("Failed to serialize rule request");
                        }
                        if (!_fileManager.FileWrite(requestFilename, reqRuleFormatted, append: false))
                        {
                            throw new Exception("Failed to write rule request: " + requestFilename);
                        }
                        _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Created rule request file '{evalProcess.requestPath}' for eval group '{evalParams.groupName}', waiting for result.");

                        // Completion is detected only by the output file appearing; there is no
                        // deadline here, so the loop ends through the output, cancellation, or an
                        // error-level threshold violation.
                        while (_fileManager.FileExists(ruleRequest.outputFile) == false)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                throw new TaskCanceledException();
                            }

                            // Just run every 100ms or so to check for valid response this will give the process time to respond
                            System.Threading.Thread.Sleep(100);

                            // check thresholds for CPU and Memory
                            foreach (var threshold in evalParams.thresholds.Where(t => t.Type == EvaluationThresholdTypes.Memory || t.Type == EvaluationThresholdTypes.Cpu))
                            {
                                // Memory is measured as the change in working set since monitoring
                                // started, not the ixbeza size, because the helper is
                                // long-lived.
                                var val = threshold.Type == EvaluationThresholdTypes.Memory ? (IComparable)procMonitor.WorkingSetDelta : procMonitor.AverageCpuPercentage;

                                // Checked about every 100 ms; an error-level Memory or Cpu
                                // violation throws out of the loop into the threshold catch below.
                                CheckForThresholdViolation(threshold, val, evalParams);
                            }
                        }

                        _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Eval group '{evalParams.groupName}' found rule result '{ruleRequest.outputFile}' for request '{evalProcess.requestPath}'.");
                    }
                    finally
                    {
                        registration.Dispose();
                    }
                }, cancellationToken);


                return true;
            }
            catch(TaskCanceledException)
            {
                // Unlike EvaluateAsync's own timeout handling, this ORs Timeout into the existing
                // bits and also marks the evaluation as an error.
                evalParams.evaluationTrace.StatusCode |= StatusCodes.Timeout;
                evalParams.evaluationTrace.EvalStatus = EvalStatus.error;

                _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Timed out evaluating on '{evalParams.groupName}' with pid {evalProcess.pid}, killing eval process...");
                try
                {
                    lock(_evalProcLock)
                    {
                        var proc = _processUtils.GetProcessById(evalProcess.pid);
                        if(proc != null && (string.Compare(proc.Name, _environment.ProcessName, ignoreCase: true) == 0) && !proc.HasExited)
                        {
                            // The name and HasExited checks keep a reused or already finished pid
                            // from being killed; after the kill the process gets up to three
                            // seconds to exit before the cancellation is rethrown.
                            KillEvalProcess(evalProcess.pid);
                            // Wait for eval process to exit if we've been cancelled
                            // Cancel should kill the process first
                            proc.WaitForExit(3000);
                        }
                    }
                }
                catch(Exception ex)
                {
                    _logger.Log(LogLevel.LOGLEVEL_WARN, $"Timed out but unable to kill eval process '{evalParams.groupName}' with pid '{evalProcess.pid}': {ex.Message}");
                }
                throw;
            }
            catch (ThresholdViolationException tve)
            {
                // Killing the group process means the group's next evaluation finds the pid gone
                // and GetGroupEvalProcess starts a fresh process.
                _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Threshold violation '{tve.Threshold.Name}' occurred on '{evalParams.groupName}' with pid {evalProcess.pid}, killing eval process...");
                try
                {
                    lock (_evalProcLock)
                    {
                        var proc = _processUtils.GetProcessById(evalProcess.pid);
                        if (proc != null && (string.Compare(proc.Name, _environment.ProcessName, ignoreCase: true) == 0) && !proc.HasExited)
                        {
                            KillEvalProcess(evalProcess.pid);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.LOGLEVEL_WARN, $"Threshold failed out but unable to kill eval process '{evalParams.groupName}' with pid '{evalProcess.pid}': {ex.Message}");
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and swallowed, so the method returns false and
                // EvaluateAsync falls back to a standalone run.
                _logger.Log(LogLevel.LOGLEVEL_ERROR, $"Failed to use shared evaluation process for '{evalParams.key}' '{evalParams.groupName}': {ex.Message}");
            }
            finally
            {
                if (procMonitor != null)
                {
                    _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Finished shared eval for group '{evalParams.groupName}' with average cpu '{procMonitor.AverageCpuPercentage}' and delta working set '{procMonitor.WorkingSetDelta}'");
                    // Disposed after its final CPU and working-set figures are logged.
                    procMonitor.Dispose();
                }

                if (evalProcess != null)
                {
                    lock(_evalProcLock)
                    {
                        // Clearing inUse under the lock makes the process eligible for the recycle
                        // timer again; recycleEvalProc also kills it at once, so the group's next
                        // evaluation starts a new process.
                        evalProcess.inUse = false;
                        // kill shared eval processes which request recycling
                        if (evalParams.recycleEvalProc == true)
                        {
                            _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Recycling shared eval for group '{evalParams.groupName}' per payload setting");
                            try
                            {
                                var proc = _processUtils.GetProcessById(evalProcess.pid);
                                if (proc != null && (string.Compare(proc.Name, _environment.ProcessName, ignoreCase: true) == 0) && !proc.HasExited)
                                {
                                    KillEvalProcess(evalProcess.pid);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Log(LogLevel.LOGLEVEL_WARN, $"Unable to recycle eval process '{evalParams.groupName}' with pid '{evalProcess.pid}': {ex.Message}");
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Starts a fresh helper for one rule, passing the rule, result and trace file paths on its
        /// command line, and waits for it to exit. Logged-in-user rules use the executable copy
        /// under the user evaluation files path. Cancellation is rethrown; other failures are
        /// logged and give false.
        /// </summary>
        async Task<bool> RunStandaloneProcessEvaluation(string inputRule, string outputRule, string traceFile, CancellationToken cancellationToken, IEvaluationParams evalParams)
        {
            // run the process to evaluate the rule and write the results to the result file
            string processName = Path.Combine(_environment.ComponentPath, _environment.ExecutableName);
            string args = $"--infile \"{inputRule}\" --outfile \"{outputRule}\"";
            try
            {
                if (evalParams.impersonation == ImpersonationLevels.loggedinuser)
                {
                    processName = Path.Combine(_environment.UserEvaluationFilesPath, _environment.ExecutableName);
                }
                args += $" --trace-file \"{traceFile}\" --verbose-trace={evalParams.evaluationTrace.Verbose}";

                IProcess? proc = null;

                await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Cancelling the rule's token kills the started process by pid; if it fires
                    // before proc is assigned, nothing is killed. Disposing the registration in
                    // finally stops it from firing after the run.
                    var registration = cancellationToken.Register(() => {
                        if(proc != null)
                        {
                            _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Killing process for pid {proc.Id}");
                            _processUtils.KillProcess(proc.Id);
                        }
                    });

                    try
                    {
                        uint sessionId = 0;

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            // Read on Windows for every standalone run, but used to start a
                            // process only for logged-in-user rules; otherwise it is just logged.
                            sessionId = _sessionManagement.GetActiveConsoleSession();
                        }

                        _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Starting standalone rule evaluation process '{processName}' with args '{args}', impersonation={evalParams.impersonation.ToString()}, session={sessionId}");

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && (evalParams.impersonation == ImpersonationLevels.loggedinuser))
                        {
                            if (EnsureFilesForUserImpersonation())
                            {
                                // Only interactive user-context runs get a log folder argument,
                                // given as a relative path.
                                args += " --log-folder ./logs";
                                proc = _processUtils.StartProcessInteractive(sessionId, processName, args, true, true);
                            }
                        }
                        else
                        {
                            proc = _processUtils.StartProcess(processName, args, true, true, _environment.ComponentPath);
                        }

                        if (proc == null)
                        {
                            throw new Exception("Failed to start standalone evaluation process.");
                        }

                        _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Started standalone rule evaluation process with pid {proc.Id}.");
                        // Reading stdout to the end waits for the helper to close it, and also keeps
                        // a full pipe from blocking it; its exit code is there once it has exited.
                        // Only the agent token is passed here; a rule cancellation works by killing
                        // the process.
                        proc.StandardOutput.ReadToEndAsync().Wait(_environment.CancellationToken);
                        // After stdout closes, this waits with no timeout until the process has
                        // exited, so ExitCode can be read.
                        proc.WaitForExit();

                        int exitCode = proc.ExitCode;
                        _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Rule evaluation process with pid {proc.Id} finished with exit code {exitCode}");

                        return (exitCode == 0);
                    }
                    finally
                    {
                        registration.Dispose();
                    }
                }, cancellationToken).ConfigureAwait(false);

                return true;
            }
            catch (TaskCanceledException)
            {
                // Rethrown instead of logged so the cancellation reaches EvaluateAsync, which sets
                // the Timeout status on the trace.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.LOGLEVEL_ERROR, $"Error attempting to run evaluation process for '{evalParams.key}' '{processName}' with args '{args}': {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Keeps a copy of the helper under the user evaluation files path for user-context runs.
        /// The copy is refreshed only when missing or when its executable's hash differs from the
        /// component's, compared case-insensitively; on a mismatch the user folder is cleaned
        /// first. Any failure is logged and gives false, so the caller starts no process.
        /// </summary>
        bool EnsureFilesForUserImpersonation()
        {
            _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Ensuring user files exist for user impersonation rule evaluation");

            bool success = true;
            try
            {
                string componentPath = Path.Combine(_environment.ComponentPath, _environment.ExecutableName);
                string userPath = Path.Combine(_environment.UserEvaluationFilesPath, _environment.ExecutableName);

                _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Checking for pre-existing eval exe '" + userPath + "'");
                if (_fileSystemUtils.FileExists(userPath))
                {
                    string sourceHash = _fileSystemUtils.FileHash(componentPath);
                    string destHash = _fileSystemUtils.FileHash(userPath);

                    _logger.Log(LogLevel.LOGLEVEL_DEBUG, $"Comparing hash of source '{componentPath} ({sourceHash}) to destination '{userPath} ({destHash})'");

                    if (string.Compare(sourceHash, destHash, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Hash matches, no action required.");
                        return true;
                    }

                    _logger.Log(LogLevel.LOGLEVEL_DEBUG, "Hash mismatch, cleaning user files path and replacing.");

                    if (!_fileSystemUtils.DirectoryClean(_environment.UserEvaluationFilesPath))
                    {
                        throw new Exception("Failed to clean user files path '" + _environment.UserEvaluationFilesPath + "'");
                    }
                }

                // Copies the directory holding the component executable into the directory holding
                // the user executable; plugins are then copied into a plugins subfolder with
                // DirectoryCopy's extra flag set.
                if (!_fileSystemUtils.DirectoryCopy(Path.GetDirectoryName(componentPath), Path.GetDirectoryName(userPath)))
                {
                    throw new Exception($"failed to copy '{Path.GetDirectoryName(componentPath)}' to '{Path.GetDirectoryName(userPath)}'");
                }

                var sourcePlgFolder = Path.Combine(_environment.ComponentPath, "plugins");
                var destPlgFolder = Path.Combine(_environment.UserEvaluationFilesPath, "plugins");

                if(!_fileSystemUtils.DirectoryCopy(sourcePlgFolder, destPlgFolder, true))
                {
                    throw new Exception($"failed to copy plugins from '{sourcePlgFolder}' to '{destPlgFolder}'");
                }

                var impersonationFilePath = Path.Join(_environment.UserEvaluationFilesPath, "policy.zip");
                // Any policy.zip in the user folder is deleted after each refresh, including one
                // the copy brought over.
                _fileSystemUtils.FileDelete(impersonationFilePath);

            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.LOGLEVEL_ERROR, $"Unable to copy files for user impersonation: {ex.Message}");
                success = false;
            }

            return success;
        }

        public void Dispose()
        {
            // Kills every process with the helper's name except the current one, including any not
            // tracked in the maps.
            CleanupEvalProcesses();
        }

        /// <summary>
        /// Formats as the in-process evaluator does, which runs the rules inside the evaluation process.
        /// </summary>
        public List<string> FormatParameters(IEnumerable<object> parameters)
        {
            // Builds a new InProcessPayloadItemEvaluator on each call and returns its formatting,
            // so both evaluators format parameters alike.
            return new InProcessPayloadItemEvaluator(_logger, null, _environment, _storageContainer).FormatParameters(parameters);
        }
    }
}
