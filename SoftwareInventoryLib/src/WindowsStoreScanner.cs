/*
 * Collects Windows Store packages into the application payload. ScanWindowsStore asks
 * FindManifests for a de-duplicated list of manifest paths, taken first from the subfolders of the
 * policy's store folders and then from the machine-wide package registry key. It parses each one
 * through IAppxManifestParser and turns the kept ones into Application objects, which are matched
 * against the payload by Id. Only packages not yet in the payload get evidence built and are
 * appended. A shutdown request is checked before each manifest and once more at the end, and the
 * caller's signing cache is passed through to the evidence builder.
 */
using Ixbeza.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Finds the Windows Store packages: the AppxManifest.xml of each package folder under the
    /// policy's WindowsStoreAppFolders, and the manifests that the machine's package store in the
    /// registry names. Framework and resource packages count only with
    /// IncludeExtendedStoreApplications. Display names that are resource references
    /// ("ms-resource:...") are not resolved: the package name stands in for them.
    /// </summary>
    public class WindowsStoreScanner : IWindowsStoreScanner
    {
        /// <summary>
        /// Each subkey of this key is a package whose Path value FindManifests reads as a manifest
        /// location.
        /// </summary>
        private const string ALL_USER_STORE = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications";
        private const string MANIFEST_FILE = "AppxManifest.xml";

        private readonly ILogService _logger;
        private readonly IPolicyConfig _policyConfig;
        private readonly IAppxManifestParser _manifestParser;
        private readonly IRegistryUtils _registryUtils;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IFileRecordUtils _fileRecordUtils;
        private readonly IHashUtils _hashUtils;

        public WindowsStoreScanner(ILogService logger, IPolicyConfig policyConfig, IAppxManifestParser manifestParser, IRegistryUtils registryUtils,
            IFileSystemUtils fileSystemUtils, IFileRecordUtils fileRecordUtils, IHashUtils hashUtils)
        {
            _logger = logger;
            _policyConfig = policyConfig;
            _manifestParser = manifestParser;
            _registryUtils = registryUtils;
            _fileSystemUtils = fileSystemUtils;
            _fileRecordUtils = fileRecordUtils;
            _hashUtils = hashUtils;
        }

        /// <summary>
        /// Adds an application per package found. On a quick scan a package already in the
        /// payload (same Id) is only marked found, and a new one is added as added; false when a
        /// shutdown cut the scan short or it failed.
        /// </summary>
        public bool ScanWindowsStore(ref IApplicationPayload payload, ref Dictionary<string, SignInfo> cache, bool quickScan)
        {
            var stopWatch = Stopwatch.StartNew();
            _logger.Log(LogLevel.Info, $"Starting Windows Store scan - quick:{quickScan}");
            var policy = _policyConfig.CurrentPolicy;
            try
            {
                foreach (string manifest in FindManifests())
                {
                    // Returning here keeps the applications already appended, but the caller gets
                    // false.
                    if (_policyConfig.ShutdownRequested)
                    {
                        return false;
                    }
                    var package = _manifestParser.Parse(manifest);
                    // A null parse result is skipped without a log entry.
                    if (package == null || ((package.IsFramework || package.IsResourcePackage) && !policy.PlatformWindows.IncludeExtendedStoreApplications))
                    {
                        continue;
                    }
                    // The install date and the last-modified time both come from the manifest's
                    // last write time, and the folder holding the manifest becomes the install
                    // location.
                    var app = new Application(_logger, _hashUtils, _fileRecordUtils)
                    {
                        Name = string.IsNullOrEmpty(package.DisplayName) || package.DisplayName.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase) ? package.Name : package.DisplayName,
                        Publisher = string.IsNullOrEmpty(package.PublisherDisplayName) || package.PublisherDisplayName.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase) ? package.Publisher : package.PublisherDisplayName,
                        Version = package.Version,
                        InstallLocation = Path.GetDirectoryName(manifest),
                        InstallDate = _fileSystemUtils.FileLastWriteTimeUtc(manifest),
                        LastModifiedUtc = _fileSystemUtils.FileLastWriteTimeUtc(manifest),
                        IsVisible = true
                    };
                    // The product code is the lower-cased package folder name. For example, a
                    // manifest in a folder named Foo_1.0_x64__abc gives foo_1.0_x64__abc.
                    app.ProductCodes.Add(Path.GetFileName(app.InstallLocation).ToLower());
                    // This is a linear search of the whole payload for every package.
                    var existing = payload.Applications.FirstOrDefault(a => a.Id == app.Id);
                    if (quickScan && existing != null)
                    {
                        existing.QuickScanFound = true;
                        continue;
                    }
                    // On a full scan, a package already present is skipped without being marked
                    // found.
                    if (existing != null)
                    {
                        continue;
                    }
                    // Evidence is built only after the duplicate checks, so no evidence work is
                    // spent on packages already in the payload.
                    app.Evidence.AppxManifest = new AppxManifestEvidence { AppxManifest = manifest.ToLower() };
                    // Only the manifest's executables that exist on disk become evidence, and
                    // signing and hashing follow the policy flags.
                    app.Evidence.AddFileSystemEvidence(package.Executables.Where(_fileSystemUtils.FileExists), ref cache, policy.EnableAppSigning, policy.IncludeFileHash);
                    app.AddedOrUpdated = true;
                    payload.Applications.Add(app);
                    if (quickScan)
                    {
                        _logger.Log(LogLevel.Info, "Windows Store quick scan detected added app " + app.Id + ":" + app.Name);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the whole scan with false, and applications appended before
                // it stay in the payload.
                _logger.Log(LogLevel.Error, "Windows Store scan failed: " + e.Message);
                return false;
            }
            _logger.Log(LogLevel.Info, $"Finished Windows Store scan in {stopWatch.ElapsedMilliseconds} ms.");
            // A shutdown requested after the last manifest still makes the result false.
            return !_policyConfig.ShutdownRequested;
        }

        /// <summary>
        /// The manifests of the package folders directly under each store folder (environment
        /// variables expanded), then those the registry's package store names, each once.
        /// </summary>
        private IEnumerable<string> FindManifests()
        {
            var manifests = new List<string>();
            foreach (string folder in _policyConfig.CurrentPolicy.PlatformWindows.WindowsStoreAppFolders)
            {
                // An unknown variable stays unexpanded, so for example %NoSuchVar%\Apps keeps its
                // percent signs and the folder is skipped.
                string expanded = Environment.ExpandEnvironmentVariables(folder);
                if (expanded.Contains("%") || !_fileSystemUtils.DirectoryExists(expanded))
                {
                    continue;
                }
                // Only immediate subfolders are searched, so a manifest deeper down is not found
                // here.
                manifests.AddRange(_fileSystemUtils.DirectorySubDirs(expanded).Select(d => Path.Combine(d, MANIFEST_FILE)).Where(_fileSystemUtils.FileExists));
            }
            // The X64 hive type is requested, and both keys are disposed when the block ends.
            using (var hklm = _registryUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X64))
            using (var store = hklm?.OpenSubKey(ALL_USER_STORE, false))
            {
                // A missing key yields no names, so store is non-null whenever the loop body runs.
                foreach (string packageName in store?.GetSubKeyNames() ?? new string[0])
                {
                    using (var package = store.OpenSubKey(packageName, false))
                    {
                        // A package without a Path value, or whose manifest file is gone, adds
                        // nothing.
                        string manifest = package?.GetValueString("Path", "");
                        if (!string.IsNullOrEmpty(manifest) && _fileSystemUtils.FileExists(manifest))
                        {
                            manifests.Add(manifest);
                        }
                    }
                }
            }
            // The comparison ignores case, so a path found both in a folder and in the registry
            // with different casing counts once.
            return manifests.Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }
}
