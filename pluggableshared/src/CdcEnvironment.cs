/*
 * Gives the rest of the service one place for the folders it uses, the process names it goes by, a
 * shared shutdown signal, a cleanup routine and fixed timing limits. Most folder paths hang off
 * the folder that holds the running binaries; they are computed on first read and then cached in
 * fields. The plugins, cache and evaluation files folders are rebuilt on each read. Shutdown works
 * through one lazily made token source: callers read CancellationToken to get the token, and
 * IssueShutdown cancels it and raises IsShuttingDown. PerformCleanup uses the injected process and
 * file system helpers to stop other service processes and remove the temp folder, logging each
 * failure.
 */
using Ixbeza.Common;
using Ixbeza.PluginCore;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace pluggableshared
{
    /// <summary>
    /// Supplies the component's folder layout, the shutdown token, cleanup, and fixed timing
    /// limits. Paths are computed on first use and then kept.
    /// </summary>
    public class CdcEnvironment : IEnvironment
    {
        /// <summary>
        /// 3600 seconds is one hour; DataAgingIntervalSeconds returns it.
        /// </summary>
        private const long DATA_AGE_INTERVAL_SECS = 3600;
        /// <summary>
        /// 30 days × 86,400 seconds a day = 2,592,000; MaxDataAgeSeconds returns it.
        /// </summary>
        private const long MAX_DATA_AGE_SECS = 2592000; // 30 days
        /// <summary>
        /// EvalProcessRecycleTimeSecs returns this in seconds, unlike the two millisecond limits
        /// below.
        /// </summary>
        private const long EVAL_PROCESS_RECYCLE_SECS = 3600; // 1 hour
        /// <summary>
        /// EvalProcessStartupTimeoutMs returns this value as milliseconds: 60000 ms is 1 minute.
        /// </summary>
        private const long EVAL_PROCESS_STARTUP_TIMEOUT_MS = 60000; // 1 min
        private const long PERSISTED_STORAGE_CACHE_REFRESH_CHECK_MS = 30000; // 30 secs

        /// <summary>
        /// Path fields start null and are filled on first read by their properties; an empty value
        /// counts as unset and is computed again.
        /// </summary>
        private string _componentPath;
        private string _componentsFolderPath;
        private string _tempPath;
        private string _lastScanResultsPath;
        private string _outboxPath;
        private string _policyPath;
        private string _componentPolicyPath;
        private string _executableName;
        private string _processName;
        /// <summary>
        /// Stays null until CancellationToken is first read; IssueShutdown cancels it only if it
        /// exists.
        /// </summary>
        private System.Threading.CancellationTokenSource _cdcServiceCancellationTokenSource;
        private ILogService _logger;
        private IProcessUtils _processUtils;
        private IFileSystemUtils _fileSystemUtils;
        /// <summary>
        /// Only stores the helpers; no path is computed and no token source is made here.
        /// </summary>
        public CdcEnvironment(ILogService logger, IProcessUtils processUtils, IFileSystemUtils fileSystemUtils)
        {
            _logger = logger;
            _processUtils = processUtils;
            _fileSystemUtils = fileSystemUtils;
        }

        /// <summary>
        /// Set only by IssueShutdown and never cleared, so it signals shutdown even when no token
        /// was ever handed out.
        /// </summary>
        public bool IsShuttingDown { get; private set; }

        public CancellationToken CancellationToken
        {
            get
            {
                // The token source is made on first access. IssueShutdown before any access sets
                // only the flag and does not cancel a token.
                if (_cdcServiceCancellationTokenSource == null)
                {
                    _cdcServiceCancellationTokenSource = new CancellationTokenSource();
                }
                // The source is never replaced, so every caller gets the same token, and after
                // IssueShutdown every read returns the cancelled token.
                return _cdcServiceCancellationTokenSource.Token;
            }
        }

        public void IssueShutdown()
        {
            // Cancel runs before the flag is set, so the flag reads true only after the token is
            // cancelled; a second call cancels an already cancelled source, which has no further
            // effect.
            if (_cdcServiceCancellationTokenSource != null)
                _cdcServiceCancellationTokenSource.Cancel();
            IsShuttingDown = true;
        }
        public string ComponentsFolderPath 
        { 
            get
            {
                if (string.IsNullOrEmpty(_componentsFolderPath))
                {
                    // The parent of the folder holding the binaries, which holds all components.
                    _componentsFolderPath = Directory.GetParent(Path.GetDirectoryName(AppContext.BaseDirectory)).FullName;
                }
                return _componentsFolderPath;
            }
        }        
        public string ComponentPath 
        { 
            get
            {
                if (string.IsNullOrEmpty(_componentPath))
                {
                    // With a base directory ending in a separator, GetDirectoryName removes only
                    // that separator, giving the folder that holds the binaries; the other
                    // component paths are built from this value.
                    _componentPath = Path.GetDirectoryName(AppContext.BaseDirectory);
                }
                return _componentPath;
            }
        }

        /// <summary>
        /// A non-empty argument is returned as given; an empty or null argument gives the default
        /// Outbox folder under the component path.
        /// </summary>
        public string ComponentOutboxPath(string outboxPath)
        {
            string path = string.Empty;
            // Only the default is cached; a caller's path is returned as given and is not stored.
            // For example, null gives ComponentPath plus Outbox, while a given folder comes back
            // unchanged on every call.
            if (string.IsNullOrEmpty(outboxPath))
            {
                if (string.IsNullOrEmpty(_outboxPath))
                {
                    _outboxPath = Path.Combine(ComponentPath, "Outbox");
                }
                path = _outboxPath;
            }
            else
            {
                path = outboxPath;
            }
            return path;
        }

        public string ComponentTempPath
        {
            get
            {
                if (string.IsNullOrEmpty(_tempPath))
                {
                    // PerformCleanup deletes this whole folder, so anything kept here does not
                    // outlive a cleanup.
                    _tempPath = Path.Combine(ComponentPath, "Temp");
                }
                return _tempPath;
            }
        }

        public string LastScanResultsFilePath 
        { 
            get
            {
                if (string.IsNullOrEmpty(_lastScanResultsPath))
                {
                    _lastScanResultsPath = Path.Combine(ComponentPath, "lastscanresults.json");
                }
                return _lastScanResultsPath;
            }
        }


        public string PolicyFilePath 
        { 
            get
            {
                if (string.IsNullOrEmpty(_policyPath))
                {
                    _policyPath = Path.Combine(ComponentPath, "policy.zip");
                }
                return _policyPath;
            }
        }

        public string ComponentPoliciesPath
        {
            get
            {
                if (string.IsNullOrEmpty(_componentPolicyPath))
                {
                    _componentPolicyPath = Path.Combine(ComponentPath, "policies");
                }
                return _componentPolicyPath;
            }
        }

        public string ProcessName
        {
            get
            {
                if (string.IsNullOrEmpty(_processName))
                {
                    // Off Windows the fixed name is used, which matches the name PerformCleanup
                    // searches for.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // On Windows the name comes from the running process, so it follows
                        // whatever the executable is called.
                        _processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                    }
                    else
                    {
                        _processName = "pluggablesvc";
                    }
                }
                return _processName;
            }
        }
        public string ExecutableName
        {
            get
            {
                if (string.IsNullOrEmpty(_executableName))
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        _executableName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                        // The check ignores case, so a name that already ends in .exe in any case
                        // is not given a second one; off Windows no extension is added.
                        if (!_executableName.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                        {
                            _executableName += ".exe";
                        }
                    }
                    else
                    {
                        _executableName = "pluggablesvc";
                    }
                }
                return _executableName;
            }
        }

        /// <summary>
        /// Kills every process named pluggablesvc other than this one, then deletes the temp
        /// folder. Failures are logged and never thrown.
        /// </summary>
        public void PerformCleanup()
        {
            try
            {
                // Clean up and running CDC eval processes
                int currPid = _processUtils.GetCurrentProcessId();
                // The matching processes are copied into an array first, so the kill loop works on
                // a fixed snapshot.
                IProcess[] processes = _processUtils.GetProcesses("pluggablesvc").ToArray();
                foreach (IProcess proc in processes)
                {
                    // Skipping our own pid keeps the service from killing itself.
                    if (proc.Id != currPid)
                    {
                        _logger.Log(LogLevel.INFO, $"Cleaning up running eval process with pid {proc.Id}");
                        // Each kill has its own try, so one failure is logged and the loop moves
                        // on to the next process and then to the temp folder.
                        try
                        {
                            proc.Kill();
                        }
                        catch (Exception ex)
                        {
                            _logger.Log(LogLevel.ERROR, $"Cleanup failed to kill running eval process with pid {proc.Id}: {ex.Message}");
                        }
                    }
                }

                // Clean up the CDC temp folder
                _logger.Log(LogLevel.INFO, "Cleaning up CDC temp folder.");
                try
                {
                    // The true argument deletes the folder with its contents; a failure here is
                    // logged and does not undo the kills already done.
                    _fileSystemUtils.DirectoryDelete(this.ComponentTempPath, true);
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.ERROR, "Cleanup failed to remove CDC temp folder: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Reached when getting the current pid or the process list fails; the temp folder
                // is then not deleted.
                _logger.Log(LogLevel.ERROR, "Error occurred during cleanup running eval processes: " + ex.Message);
            }
        }
        public string UserEvaluationFilesPath 
        { 
            get
            {
                // Fixed under common application data and not under the component folder, so it is
                // outside what cleanup deletes.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleCorp", "CDC");
            }
        }
        public string PluginsFolder 
        { 
            get
            {
                // Rebuilt on every read instead of cached.
                return Path.Combine(ComponentPath, "plugins");
            }
        }
        public string DataStoragePath 
        { 
            get
            {
                return Path.Combine(ComponentPath, "cache");
            }
        }
        /// <summary>
        /// These getters hand out the fixed constants above; the units are in the names: seconds
        /// for aging and recycling, milliseconds for startup and cache checks.
        /// </summary>
        public long DataAgingIntervalSeconds { get { return DATA_AGE_INTERVAL_SECS; } }
        public long MaxDataAgeSeconds { get { return MAX_DATA_AGE_SECS; } }
        public long EvalProcessRecycleTimeSecs { get { return EVAL_PROCESS_RECYCLE_SECS; } }
        public long EvalProcessStartupTimeoutMs { get { return EVAL_PROCESS_STARTUP_TIMEOUT_MS; } }
        public long PersistedStorageCacheRefreshCheckMs { get { return PERSISTED_STORAGE_CACHE_REFRESH_CHECK_MS; } }

    }
}
