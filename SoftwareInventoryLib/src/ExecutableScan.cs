using Ixbeza.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Ties executables to applications: each application's install folder gives it its
    /// executables as file evidence (so running programs can be matched to applications), and,
    /// when the policy includes non-ARP applications, each executable under the program-files
    /// folders that no application claims becomes an application of its own. Those are hidden:
    /// kept in the last scan for matching running programs, not listed in the payload, as the
    /// change scans do not look for them (a visible one would count as removed on each).
    /// </summary>
    public class ExecutableScan : IExecutableScan
    {
        private static readonly string[] ExecutableExtensions = { "*.exe", "*.com" };

        private readonly ILogService _logger;
        private readonly IPolicyConfig _policyConfig;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IFileRecordUtils _fileRecordUtils;
        private readonly IHashUtils _hashUtils;

        public ExecutableScan(ILogService logger, IPolicyConfig policyConfig, IFileSystemUtils fileSystemUtils, IFileRecordUtils fileRecordUtils, IHashUtils hashUtils)
        {
            _logger = logger;
            _policyConfig = policyConfig;
            _fileSystemUtils = fileSystemUtils;
            _fileRecordUtils = fileRecordUtils;
            _hashUtils = hashUtils;
        }

        /// <summary>
        /// False when a shutdown cut the scan short or it failed.
        /// </summary>
        public bool ScanLooseExecutables(IApplicationPayload payload, ref Dictionary<string, SignInfo> cache)
        {
            var policy = _policyConfig.CurrentPolicy;
            try
            {
                _logger.Log(LogLevel.Info, "Starting loose executable scan");
                var claimed = new HashSet<string>(payload.Applications.SelectMany(a => a.Evidence?.FileSystem?.Files ?? new List<FileRecord>()).Select(f => f?.Path ?? ""), StringComparer.OrdinalIgnoreCase);

                foreach (var app in payload.Applications.Where(a => !_policyConfig.IsSkipFolder(a.InstallLocation)).ToList())
                {
                    if (_policyConfig.ShutdownRequested)
                    {
                        return false;
                    }
                    var files = _fileSystemUtils.EnumerateFiles(app.InstallLocation, false, ExecutableExtensions).Where(f => !claimed.Contains(f)).ToList();
                    app.Evidence.AddFileSystemEvidence(files, ref cache, policy.EnableAppSigning, policy.IncludeFileHash);
                    claimed.UnionWith(files);
                }

                if (policy.PlatformWindows.IncludeNonArpApplications)
                {
                    var folders = new[] { Constants.GetProgramFilesPath(), Constants.GetProgramFilesPathx86() }.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase);
                    int added = 0;
                    foreach (var folder in folders)
                    {
                        if (!AddUnclaimedExecutables(payload, folder, 0, claimed, ref cache, ref added))
                        {
                            return false;
                        }
                    }
                    _logger.Log(LogLevel.Info, $"Loose executable scan added {added} non-ARP applications");
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "ScanLooseExecutables failed: " + e.Message);
                return false;
            }
            return !_policyConfig.ShutdownRequested;
        }

        /// <summary>
        /// Walks folder and its subfolders down to MaxFolderDepth, skip folders left out, and adds
        /// an application per unclaimed executable: named after its product name (or its file name
        /// without one), its product version, company, folder and times.
        /// </summary>
        private bool AddUnclaimedExecutables(IApplicationPayload payload, string folder, int depth, HashSet<string> claimed, ref Dictionary<string, SignInfo> cache, ref int added)
        {
            var policy = _policyConfig.CurrentPolicy;
            if (_policyConfig.ShutdownRequested)
            {
                return false;
            }
            if (depth > policy.PlatformWindows.MaxFolderDepth || _policyConfig.IsSkipFolder(folder))
            {
                return true;
            }
            if (policy.PlatformWindows.FolderScanSleepModulus > 0 && depth % policy.PlatformWindows.FolderScanSleepModulus == 0)
            {
                Thread.Sleep(_policyConfig.ComputeSanitySleep());
            }
            foreach (var file in _fileSystemUtils.EnumerateFiles(folder, false, ExecutableExtensions).Where(f => !claimed.Contains(f)))
            {
                var record = _fileRecordUtils.GetFileRecord(file);
                var app = new Application(_logger, _hashUtils, _fileRecordUtils)
                {
                    Name = string.IsNullOrWhiteSpace(record.Product) ? Path.GetFileNameWithoutExtension(file) : record.Product,
                    Version = record.ProductVersion ?? string.Empty,
                    Publisher = record.Company ?? string.Empty,
                    InstallLocation = folder,
                    InstallDate = record.Created,
                    LastModifiedUtc = record.Modified,
                    IsVisible = false,
                    AddedOrUpdated = true,
                    QuickScanFound = true
                };
                app.Evidence.AddFileSystemEvidence(new[] { file }, ref cache, policy.EnableAppSigning, policy.IncludeFileHash);
                payload.Applications.Add(app);
                claimed.Add(file);
                added++;
            }
            foreach (var subFolder in _fileSystemUtils.DirectorySubDirs(folder))
            {
                if (!AddUnclaimedExecutables(payload, subFolder, depth + 1, claimed, ref cache, ref added))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
