/*
 * Defines the scan policy that PolicyConfig deserializes from JSON, with defaults for any setting
 * the JSON omits; Windows-specific scan switches, skip-folder patterns and store app folders live
 * in the nested PlatformWindows object.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public class PlatformWindows
    {
        /// <summary>
        /// Registry, store and Windows Installer scans default to on; the other scan switches
        /// default to off.
        /// </summary>
        public bool EnableRegistryScan { get; set; } = true;
        public bool EnableServiceScan { get; set; }
        public bool EnableRegisterUnassociatedService { get; set; }
        public bool EnableDriverServiceScan { get; set; }
        public bool EnableWindowsStoreScan { get; set; } = true;
        public bool IncludeExtendedStoreApplications { get; set; }
        public bool IncludeNonArpApplications { get; set; }
        public bool EnableWindowsInstallerScan { get; set; } = true;
        /// <summary>
        /// Each entry is a regular expression that PolicyConfig compiles case-insensitively and
        /// matches anywhere in a folder path.
        /// </summary>
        public List<string> SkipFolders { get; set; } = new List<string>();
        public bool IncludeChromeShortcuts { get; set; }
        public int UsageMonitorCheckIntervalSec { get; set; } = 30;
        public bool RegistryScanIgnoreUserAppsOnServer { get; set; } = true;
        public int FolderScanSleepModulus { get; set; } = 25;
        public int WindowsInstallerScanSleepModulus { get; set; } = 25;
        public int MaxFolderDepth { get; set; } = 20;
        /// <summary>
        /// When set, ServiceScanner reads the service white-list from WhiteListFile.
        /// </summary>
        public bool WhiteListEnable { get; set; }
        public string WhiteListFile { get; set; }
        /// <summary>
        /// Paths are written with %name% environment variable tokens.
        /// </summary>
        public List<string> WindowsStoreAppFolders = new List<string>
        {
            @"%programfiles%\WindowsApps",
            @"%ProgramW6432%\WindowsApps",
            @"%windir%\SystemApps",
            @"%windir%"
        };
    }

    public class Policy
    {
        /// <summary>
        /// Excluded from JSON, so it stays empty after deserialization until PolicyConfig stores
        /// the policy hash in it.
        /// </summary>
        [JsonIgnore]
        public string ConfigHashSha256 { get; set; } = string.Empty;
        /// <summary>
        /// Stays true only for a policy built in code; PolicyConfig sets it false on each policy it
        /// loads from storage.
        /// </summary>
        public bool IsDefault { get; set; } = true;
        public int AppUsageReportingMaxJitterSecs { get; set; }
        public int AppUsageReportingOffsetSecs { get; set; }
        public int ScanCheckIntervalSecs { get; set; } = 60;
        public int ChangeScanIntervalSeconds { get; set; } = 3600;
        public static readonly int FullScanIntervalSecondsDefault = 604800;    // default 1 week in seconds
        public int FullScanIntervalSeconds { get; set; } = FullScanIntervalSecondsDefault;
        public int FullScanServerIntervalSeconds { get; set; } = FullScanIntervalSecondsDefault;
        public int MaxMissedFullScanIntervals { get; set; } = 4;
        public int PolicyCheckIntervalSecs { get; set; } = 600;
        public bool ResetLastScanOnPolicyChange { get; set; }
        public bool SortApplicationsByName { get; set; }
        public int ChangeScanCooloffPeriodSecs { get; set; } = 3600;
        public bool StaggerInitialScan { get; set; } = true;
        public bool EnableAppSigning { get; set; }
        public bool EnableRealTimeProtection { get; set; }
        public bool EnableEncryption { get; set; }
        public bool EnableOsComponentScan { get; set; }
        public bool EnableApplicationUsage { get; set; }
        public bool EnableHasRun { get; set; }
        public bool EnableApplicationMetrics { get; set; }
        public bool IncludeFileEvidence { get; set; }
        public bool IncludeFileHash { get; set; }
        public bool IncludeFileMetaData { get; set; }
        /// <summary>
        /// PolicyConfig.ComputeSanitySleep casts this multiplier times 1 to an int, so any value
        /// below 1.0 gives 0.
        /// </summary>
        public float ScanThreadSleepMultiplier { get; set; } = 1.0f;
        public int ApplicationMetricIntervalMs { get; set; } = 30000;
        public int AppUsagePayloadFlushIntervalSecs { get; set; } = 300;
        public int MaxFilesPerApplication { get; set; } = 2500;
        public bool EnableUnregisteredAppCollection { get; set; }
        public int UnregisteredAppPayloadFlushIntervalSecs { get; set; } = 300;

        /// <summary>
        /// Created non-null so PlatformWindows lookups work on a default policy that no JSON has
        /// filled.
        /// </summary>
        public PlatformWindows PlatformWindows = new PlatformWindows();
    }
}
