/*
 * Finds the local paths of important files (executables, drivers, .com files or service DLLs)
 * behind each installed Windows Installer product, and attaches those paths as file-system
 * evidence to added or updated applications in a payload. ScanWindowsInstaller first checks
 * whether any updated app has uninstall-registry keys. It then builds a product GUID to component
 * GUID to path dictionary through BuildMsiAppDictionary, which walks components and then each
 * component's client products. Each qualifying app gets its matching bundle through
 * AddMsiEvidenceToApp, which uses FindBestAppForEvidence to decide whether a path already claimed
 * by another app should move. The enumeration and app loops stop when shutdown is requested and
 * sleep every so often as policy sets, and one signing-info cache is passed through every evidence
 * addition.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Ixbeza.Common;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SoftwareInventoryLib
{ 
    public class WindowsInstallerScanner : IWindowsInstallerScanner
    {
        private readonly IWindowsInstallerApi _msiApi;
        private readonly ILogService _logger;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IPolicyConfig _policyConfig;
        private readonly IServiceScanner _serviceScanner;
        private readonly IUtils _utils;

        // Guids are 38 characters when converted to strings in Json. This
        // is why this length is used to validate the extracted value from
        // the policy configuration system actually contains a guid.
        private readonly int _JsonGuidStringLength = 38;

        // Regex to determine if product is important.
        // Rules: 
        // - Does not start with a digit.
        // - Ends with .exe, .sys, .com.
        private Regex _importantExecutable = new Regex(@"^\D.*[.](exe|sys|com)\Z", RegexOptions.IgnoreCase);

        // The sid that applies to all users.
        private readonly string _allUsersSid = "S-1-1-0";
        
        public WindowsInstallerScanner(ILogService logger,
            IFileSystemUtils fileSystemUtils,
            IWindowsInstallerApi api,
            IPolicyConfig policyConfig,
            IServiceScanner serviceScanner,
            IUtils utils)
        {
            _logger = logger;
            _fileSystemUtils = fileSystemUtils;
            _msiApi = api;
            _policyConfig = policyConfig;
            _serviceScanner = serviceScanner;
            _utils = utils;
        }

        /// <summary>
        /// Enumerates with the all-users SID and MSIINSTALLCONTEXT_ALL so a single pass covers
        /// every install context; the result is keyed by product GUID, then component GUID, with
        /// the file path as value, and is empty when nothing important is found or shutdown stops
        /// the walk at once.
        /// </summary>
        Dictionary<Guid, Dictionary<Guid, String>> BuildMsiAppDictionary()
        {
            Dictionary<Guid, Dictionary<Guid, String>> msiAppDict = new Dictionary<Guid, Dictionary<Guid, String>>();

            _logger.Log(LogLevel.Debug, "BuildMsiAppDictionary start.");

            Stopwatch stopWatch = Stopwatch.StartNew();

            GetAllComponentGuidsForSid(_allUsersSid, MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_ALL, msiAppDict);

            stopWatch.Stop();

            _logger.Log(LogLevel.Debug, $"BuildMsiAppDictionary completed in {stopWatch.ElapsedMilliseconds}ms MSI App Count:{msiAppDict.Count}");

            return msiAppDict;
        }

        /// <summary>
        /// Asks MsiEnumComponentsEx for components by index from 0 upward and fills msiAppDict in
        /// place; the three counters feed only the closing log line.
        /// </summary>
        public void GetAllComponentGuidsForSid(string userSidStr, MSIINSTALLCONTEXT appContext, Dictionary<Guid, Dictionary<Guid, String>> msiAppDict)
        {
            int allComponentCount = 0;
            int importantItemCount = 0;
            int allItemCount = 0;

            bool keepGoing = true;
            uint componentIndex = 0;
            string componentGuidStr;
            MsiError retCode;

            while (keepGoing)
            {
                if (_policyConfig.ShutdownRequested)
                {
                    break;
                }

                retCode = _msiApi.MsiEnumComponentsEx(userSidStr, appContext, componentIndex, out componentGuidStr, out MSIINSTALLCONTEXT notForUserContext, out string notForUserSidStr);

                // A return of ERROR_MORE_DATA is still treated as a delivered component; any other
                // code ends the walk.
                keepGoing =  (retCode == MsiError.ERROR_SUCCESS || retCode == MsiError.ERROR_MORE_DATA);

                if (!keepGoing)
                {
                    break;
                }

                allComponentCount++;
                // The SID reported with this component is passed on, not the userSidStr this
                // method received.
                Tuple<int, int> clientCounts = GetMsiAppsForComponentGuid(appContext, componentGuidStr, notForUserSidStr, msiAppDict);
                
                allItemCount += clientCounts.Item1;
                importantItemCount += clientCounts.Item2;
                
                componentIndex++;
            }
            
            _logger.Log(LogLevel.Debug, $"GetAllComponentGuidsForSid end. allComponentCount:{allComponentCount} productCount:{msiAppDict.Count} allItemCount:{allItemCount} importantItemCount:{importantItemCount}");
        }

        /// <summary>
        /// Enumerates the client products of one component by index from 0 until MsiEnumClientsEx
        /// returns a code other than success or more-data; returns (clients seen, clients newly
        /// recorded), e.g. five clients of which two map to new important local paths give (5, 2).
        /// </summary>
        private Tuple<int, int> GetMsiAppsForComponentGuid(MSIINSTALLCONTEXT appContext,
            string componentGuidStr,
            string userSidStr,
            Dictionary<Guid, Dictionary<Guid, String>> msiAppDict)
        {
            int allItemCount = 0;
            int importantItemTotalCount = 0;
            int componentCounter = 0;

            bool keepGoing = true;
            uint clientIndex = 0;
            string productGuidStr;
            MsiError retCode;

            while (keepGoing)
            {
                if (_policyConfig.ShutdownRequested)
                {
                    break;
                }

                // Outputs are reset before each call so values from the previous client cannot
                // carry over.
                productGuidStr = String.Empty;
                MSIINSTALLCONTEXT installedClientContext = 0;
                string installedClientSidStr = String.Empty;
                retCode = _msiApi.MsiEnumClientsEx(componentGuidStr, userSidStr, appContext, clientIndex, out productGuidStr, out installedClientContext, out installedClientSidStr);

                keepGoing = (retCode == MsiError.ERROR_SUCCESS || retCode == MsiError.ERROR_MORE_DATA);

                if (!keepGoing)
                {
                    break;
                }

                componentCounter++;

                // Let the system do other things every so often.
                if (componentCounter % _policyConfig.CurrentPolicy.PlatformWindows.WindowsInstallerScanSleepModulus == 0)
                {
                    Thread.Sleep(_policyConfig.ComputeSanitySleep());
                }

                allItemCount++;

                // The SID and context come from the client just enumerated, so the path lookup
                // uses the install that actually owns this client.
                if (AddImportantComponentToMsiAppDict(productGuidStr, componentGuidStr, installedClientSidStr, installedClientContext, msiAppDict))
                {
                    importantItemTotalCount++;
                }

                clientIndex++;
            }
            return Tuple.Create(allItemCount, importantItemTotalCount);
        }

        /// <summary>
        /// Records a path only when MsiGetComponentPathEx reports INSTALLSTATE_LOCAL and the path
        /// counts as important; returns true only when a new component entry was stored, so a
        /// repeat of the same product and component keeps the first path and returns false.
        /// </summary>
        public bool AddImportantComponentToMsiAppDict(string productGuidStr, 
            string componentGuidStr, 
            string userSidStr, 
            MSIINSTALLCONTEXT installedClientContext, 
            Dictionary<Guid, Dictionary<Guid, String>> msiAppDict)
        {
            string validFilePath = string.Empty;

            bool result = _msiApi.MsiGetComponentPathEx(productGuidStr, 
                componentGuidStr, 
                userSidStr, 
                installedClientContext, 
                out validFilePath) == INSTALLSTATE.INSTALLSTATE_LOCAL;

            if (!result || !IsImportantItem(validFilePath))
            {
                return false;
            }

            // new Guid throws FormatException for a malformed string; nothing here catches it, so
            // it reaches the catch in ScanWindowsInstaller and ends the whole scan.
            Guid productGuid = new Guid(productGuidStr);
            Dictionary<Guid, string> componentFileDictionary = null;
            result = msiAppDict.TryGetValue(productGuid, out componentFileDictionary);

            Guid componentGuid = new Guid(componentGuidStr);
            bool added = false;

            if (result)
            {
                if (!componentFileDictionary.ContainsKey(componentGuid))
                {
                    componentFileDictionary.Add(componentGuid, validFilePath);
                    added = true;
                    _logger.Log(LogLevel.Trace, $"AddImportantComponentToMsiAppDict Adding important file. productGuid: {productGuid} installedClientSidStr: {userSidStr} componentGuid: {componentGuidStr} path {validFilePath}");
                }
            }
            else
            {
                componentFileDictionary = new Dictionary<Guid, string>();
               
                componentFileDictionary.Add(componentGuid, validFilePath);
                msiAppDict.Add(productGuid, componentFileDictionary);
                added = true;
                _logger.Log(LogLevel.Trace, $"AddImportantComponentToMsiAppDict Adding important file. productGuid: {productGuid} installedClientSidStr: {userSidStr} componentGuid: {componentGuidStr} path {validFilePath}");
            }

            return added;
        }

        /// <summary>
        /// The regex tests the whole path, so its no-leading-digit rule applies to the path's first
        /// character (a drive letter passes it); "C:\\App\\Tool.EXE" matches case-insensitively,
        /// while "C:\\App\\tool.exe.bak" fails because the extension must end the string, and is
        /// then kept only if it is a service DLL.
        /// </summary>
        public bool IsImportantItem(string item)
        {
            return !String.IsNullOrEmpty(item) &&
                (_importantExecutable.IsMatch(item) || _serviceScanner.IsServiceDll(item));
        }

        /// <summary>
        /// Given two Application objects call them App and Alt. Determine which 
        /// is the best candidate to be the evidence substantation for an app.
        /// Return the app with the most compelling evidence bundle.
        /// </summary>
        public Application FindBestAppForEvidence(Application app, Application alreadyEvidenceInApp)
        {
            // Criteria are tried in order and the first one that differs decides: visible beats
            // hidden, then later InstallDate, then Version, Major and Minor, where a positive
            // VersionNumberCompare result favors app; e.g. two visible apps with equal dates and
            // differing Version are settled by Version alone.
            Application bestAppForEvidence = null;

            if (app.IsVisible != alreadyEvidenceInApp.IsVisible)
            {
                if (app.IsVisible)
                {
                    bestAppForEvidence = app;
                }
                else
                {
                    bestAppForEvidence = alreadyEvidenceInApp;
                }
            }

            if ((bestAppForEvidence == null) && 
                (app.InstallDate != alreadyEvidenceInApp.InstallDate))
            {
                if (app.InstallDate > alreadyEvidenceInApp.InstallDate)
                {
                    bestAppForEvidence = app;
                }
                else
                {
                    bestAppForEvidence = alreadyEvidenceInApp;
                }
            }

            if ((bestAppForEvidence == null) && 
                (_utils.VersionNumberCompare(app.Version, alreadyEvidenceInApp.Version) != 0))
            {
                if (_utils.VersionNumberCompare(app.Version, alreadyEvidenceInApp.Version) > 0)
                {
                    bestAppForEvidence = app;
                }
                else
                {
                    bestAppForEvidence = alreadyEvidenceInApp;
                }
            }

            if ((bestAppForEvidence == null) &&
                (_utils.VersionNumberCompare(app.Major, alreadyEvidenceInApp.Major) != 0))
            {
                if (_utils.VersionNumberCompare(app.Major, alreadyEvidenceInApp.Major) > 0)
                {
                    bestAppForEvidence = app;
                }
                else
                {
                    bestAppForEvidence = alreadyEvidenceInApp;
                }
            }

            if ((bestAppForEvidence == null) &&
                (_utils.VersionNumberCompare(app.Minor, alreadyEvidenceInApp.Minor) != 0))
            {
                if (_utils.VersionNumberCompare(app.Minor, alreadyEvidenceInApp.Minor) > 0)
                {
                    bestAppForEvidence = app;
                }
                else
                {
                    bestAppForEvidence = alreadyEvidenceInApp;
                }
            }

            // A full tie keeps the current holder, so evidence does not move between equal apps.
            if (bestAppForEvidence == null)
            {
                bestAppForEvidence = alreadyEvidenceInApp;
            }

            return bestAppForEvidence;
        }

        /// <summary>
        /// For each path in sorted order, searches every payload application for one that already
        /// lists the path, ignoring case. An unclaimed path is added to app. A path held by another
        /// app moves to app only if app wins FindBestAppForEvidence. A path app already holds is
        /// left alone. Returns the number of paths added plus the number moved.
        /// </summary>
        public int AddMsiEvidenceToApp(IApplicationPayload payload,
            Application app, 
            Dictionary<Guid, String> msiComponentInfo, 
            Dictionary<string, SignInfo> cache)
        {
            int countAdded = 0;
            int countMoved = 0;
            
            foreach (string file in msiComponentInfo.Values.OrderBy(x => x))
            {
                // The null-conditional Path lets null file entries be skipped rather than throw.
                var match = payload.Applications.FirstOrDefault(appI => appI.Evidence.FileSystem.Files.FirstOrDefault(fileI => string.Equals(fileI?.Path, file, StringComparison.OrdinalIgnoreCase)) != null);

                if (match == null)
                {
                    app.Evidence.AddFileSystemEvidence(new[] { file }, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning, _policyConfig.CurrentPolicy.IncludeFileHash);
                    countAdded++;
                    _logger.Log(LogLevel.Trace, $"Adding MSI file evidence. New app: {app.Name} New ver: {app.Version} file: {file}");
                }
                else
                { 
                    // Is an app that already have a file evidence hit something we want to replace with a file evidence hit that we are adding?
                    if ((app != match) && (FindBestAppForEvidence(app, match) == app))
                    {
                        int index = match.Evidence.FileSystem.Files.FindIndex(x => String.Compare(x.Path, file, StringComparison.OrdinalIgnoreCase) == 0);

                        // FindIndex returns -1 if the match no longer lists the path, so removal
                        // only happens on a real hit.
                        if (index >= 0)
                        {
                            match.Evidence.FileSystem.Files.RemoveAt(index);
                        }

                        app.Evidence.AddFileSystemEvidence(new[] { file }, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning, _policyConfig.CurrentPolicy.IncludeFileHash);
                        countMoved++;
                        _logger.Log(LogLevel.Trace, $"Moving MSI file evidence. Orig app: {match.Name} Orig ver: {match.Version} New app: {app.Name} New ver: {app.Version} file: {file}");
                    }
                }
            }

            // ProductCodes[0] is safe because the caller only passes apps with at least one
            // product code.
            _logger.Log(LogLevel.Debug, $"Adding MSI file evidence. Name: {app.Name} productCode: {app?.ProductCodes[0]} AddedCount: {countAdded} MovedCount: {countMoved}");

            return countAdded + countMoved;
        }

        /// <summary>
        /// Returns true when the scan finishes or is skipped, and false when shutdown was requested
        /// or any exception was thrown; partial evidence added before a stop stays in the payload.
        /// </summary>
        public bool ScanWindowsInstaller(IApplicationPayload payload, ref Dictionary<string, SignInfo> cache)
        {
            bool success = true;
            try
            {
                _logger.Log(LogLevel.Information, "Starting Windows Installer scan");

                Stopwatch stopWatch = Stopwatch.StartNew();

                // If there are no apps with uninstall key changes, there is no point
                // in scanning for Windows Installer evidence because that is the only reasonable
                // time that we expect to gain new, relevant information.
                if (payload.Applications.Where(a => a.AddedOrUpdated && a.Evidence.UninstallRegistry != null && a.Evidence.UninstallRegistry.Keys.Count > 0).Count() == 0)
                {
                    _logger.Log(LogLevel.Debug, "Skipping Windows Installer scan as there are no updated registry apps.");
                    return true;
                }

                Dictionary<Guid, Dictionary<Guid, String>> msiComponentInfo = BuildMsiAppDictionary();

                int updateAppCount = 0;
                int fileEvidenceCount = 0;
                int appCounter = 0;

                foreach (Application app in payload.Applications)
                {
                    if (_policyConfig.ShutdownRequested)
                    {
                        break;
                    }

                    appCounter++;

                    // Let the system do other things every so often.
                    if (appCounter % _policyConfig.CurrentPolicy.PlatformWindows.WindowsInstallerScanSleepModulus == 0)
                    {
                        Thread.Sleep(_policyConfig.ComputeSanitySleep());
                    }

                    // The first product code must be 38 characters and parse as a GUID, which is
                    // the braced form of 36 characters plus two braces; an app whose first code
                    // fails this is skipped even if later codes are valid.
                    if (app != null && 
                        app.ProductCodes != null && 
                        app.ProductCodes.Count > 0 && 
                        (app.ProductCodes[0].Length == _JsonGuidStringLength) &&
                        Guid.TryParse(app.ProductCodes[0], out Guid guidVal) && 
                        app.AddedOrUpdated)
                    {
                        // Codes are tried in order and only the first with a non-empty bundle is
                        // used, so an app with several product codes receives evidence from one
                        // product only.
                        foreach (string productCode in app.ProductCodes)
                        {
                            if (Guid.TryParse(productCode, out Guid productGuid))
                            {
                                if (msiComponentInfo.TryGetValue(productGuid, out Dictionary<Guid, String> appBundles))
                                {
                                    if (appBundles != null)
                                    {
                                        // This if is here because at time of writing
                                        // I do not believe that we are storing evidence when appBundles would have
                                        // a length of zero. I am leaving this here to catch for future
                                        // scenarios to make scanning more efficient.
                                        if (appBundles.Values?.Count > 0)
                                        {
                                            updateAppCount++;
                                            fileEvidenceCount += AddMsiEvidenceToApp(payload, app, appBundles, cache);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                stopWatch.Stop();

                _logger.Log(LogLevel.Information, "Finished Windows Installer scan in {0}ms Update app count: {1}, Added file evidence count: {2}", stopWatch.ElapsedMilliseconds, updateAppCount, fileEvidenceCount);

                // A shutdown during the app loop still logs the finish line but reports failure,
                // since some apps were not visited.
                if (_policyConfig.ShutdownRequested)
                {
                    success = false;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; every exception, including malformed GUID strings
                // from enumeration, turns into a false result instead of propagating.
                _logger.Log(LogLevel.Error, "Windows Installer exception caught: " + ex.Message);
                success = false;
            }

            return success;
        }
    }
}
