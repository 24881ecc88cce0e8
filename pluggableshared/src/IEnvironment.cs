using System.Linq;
using System.Threading;

namespace pluggableshared
{
    /// <summary>
    /// Paths and settings for one component process. Interval members mix units: names ending in
    /// Seconds or Secs are seconds, and names ending in Ms are milliseconds.
    /// </summary>
    public interface IEnvironment
    {
        void IssueShutdown();
        bool IsShuttingDown { get; }
        CancellationToken CancellationToken { get; }
        string ComponentsFolderPath { get; }
        /// <summary>
        /// WindowsRpcServer loads messageBrokerWrapper.dll from this folder.
        /// </summary>
        string ComponentPath { get; }
        /// <summary>
        /// Unlike the other paths, this one is built from an argument.
        /// </summary>
        string ComponentOutboxPath(string outboxPath);
        string ComponentTempPath { get; }

        // LastScanResults location has little differences between platform, maybe move these eval specific file paths elsewhere
        // as it doesn't seem like it belongs down here
        string LastScanResultsFilePath { get; }
        string PolicyFilePath { get; }
        string ComponentPoliciesPath { get; }

        // Process name should not vary between component builds except maybe Linux extended/core,
        // it should depend on the platform it's built for. Build scripts should either rename the
        // process to whatever the build type needs to be or have the process named _Build
        /// <summary>
        /// Name of the console or exe.
        /// Note that console process executables can have more than 8 characters and also include .exe on the right side, for example: MemoryMonitorLin_Build.exe
        /// </summary>
        string ProcessName { get; }

        string ExecutableName { get; }

        // Cleanup all past evaluation files from past crashes/reboots/shutdowns
        void PerformCleanup();

        // User Evaluation Path is for a platform/user
        string UserEvaluationFilesPath { get; }

        string PluginsFolder { get; }
        string DataStoragePath { get; }

        long DataAgingIntervalSeconds { get; }
        long MaxDataAgeSeconds { get; }

        // Number of seconds we will reuse an instance of the evaluation process
        long EvalProcessRecycleTimeSecs { get; }

        // Time in milliseconds for application to start the evaluation process and wait for its response
        long EvalProcessStartupTimeoutMs { get; }

        // How often we should check for changes to the storage persisted caches and reload if the size is different
        long PersistedStorageCacheRefreshCheckMs { get; }
    }
}
