using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32;
using System.Diagnostics;
using Ixbeza.Common;

using System.IO;
using System.Globalization;

namespace SoftwareInventoryLib
{
    public class RegistryScanner : IRegistryScanner
    {
        #region Structures and Data Definitions

        private const string UNINSTALLER_REG_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string REGISTERED_USERS = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        private readonly ILogService _logger;
        private readonly IRegistryUtils _registryUtils;
        private readonly IPolicyConfig _policyConfig;
        private readonly IHashUtils _hashUtils;
        private readonly IFileRecordUtils _fileRecordUtils;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IUtils _utils;

        /// <summary>
        /// True if the current process is a 32-bit process running on 64-bit Windows
        /// </summary>
        private bool _isWow64Process = true; // Assume true until tested 

        // dictionary of path->list of app names for quick scan
        private Dictionary<string, List<Application>> _quickscanMap = new Dictionary<string, List<Application>>();

        //dictionary of app name and a number of ways to get an install path
        private Dictionary<string, List<IGetInstallLocation>> _installLocationDictionary = new Dictionary<string, List<IGetInstallLocation>>(StringComparer.OrdinalIgnoreCase);

        //dictionary of app name and any number of ExactFileStrategy
        public Dictionary<string, List<ExactFileStrategy>> OsComponentDictionary { get; private set; } = new Dictionary<string, List<ExactFileStrategy>>(StringComparer.OrdinalIgnoreCase);

        // white list
        private List<string> _whiteList = new List<string>() { "Microsoft Edge Update", "Configuration Manager Client" };
        
        #endregion

        public RegistryScanner(ILogService logger, IRegistryUtils registryUtils, IPolicyConfig policyConfig, IHashUtils hashUtils,
            IProcessUtils processUtils, IFileRecordUtils fileRecordUtils, IFileSystemUtils fileSystemUtils, IUtils utils)
        {
            _logger = logger;
            _registryUtils = registryUtils;
            _policyConfig = policyConfig;
            _hashUtils = hashUtils;
            _fileRecordUtils = fileRecordUtils;
            _fileSystemUtils = fileSystemUtils;
            _utils = utils; 
            // This must be known before any scan, because the 32-bit Uninstall view is labelled
            // WOW6432Node only in a 32-bit process on 64-bit Windows.
            _isWow64Process = processUtils.IsCurrentProcessWow64();

            // construct dictionary of ways to find install location of apps

            // chrome might get in the Uninstall key with glitchs.  it know how to find itself.
            _installLocationDictionary.Add("Google Chrome", new List<IGetInstallLocation>() {
                new ExactFileStrategy(_logger, _fileSystemUtils) { ExactFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", ""), @"Google\Chrome\Application\chrome.exe"), ParentCount = 1 },
                new ExactFileStrategy(_logger, _fileSystemUtils) { ExactFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"), ParentCount = 1 },
                new ExactFileStrategy(_logger, _fileSystemUtils) { ExactFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", ""), @"Google\Chrome\chrome.exe"), ParentCount = 0 },
                new ExactFileStrategy(_logger, _fileSystemUtils) { ExactFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\chrome.exe"), ParentCount = 0 }
            });

            // fuse per user install
            _installLocationDictionary.Add("Fuze (per-user)", new List<IGetInstallLocation>() {
                new RegistryStrategy(_logger, _registryUtils, _fileSystemUtils) {
                    RegistryHive = RegistryHive.Users, RegistryKey = @"SOFTWARE\Fuze\Fuze", ValueName = "Path"
                }
            });

            // calculate the sysnative path now for each app

            foreach (List<IGetInstallLocation> val in _installLocationDictionary.Values)
            {
                foreach (IGetInstallLocation a in val)
                {
                    if (a is ExactFileStrategy exact)
                    {
                        exact.ExactFileSysnative = _fileRecordUtils.GetSysnativeFilepath(exact.ExactFile);
                    }
                }
            }

            OsComponentDictionary.Add("Remote Desktop Connection", new List<ExactFileStrategy>() {
                new ExactFileStrategy(_logger, _fileSystemUtils) {
                    ExactFile =System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\mstsc.exe")
                }
            });

            // calculate sysnative path now for each one

            foreach (List<ExactFileStrategy> val in OsComponentDictionary.Values)
            {
                foreach (ExactFileStrategy a in val)
                {
                    a.ExactFileSysnative = _fileRecordUtils.GetSysnativeFilepath(a.ExactFile);
                }
            }
        }



        #region Private methods

        /// <summary>
        /// Scan the subkeys of an uninstaller registry key to find installed applications
        /// </summary>
        /// <param name="payload">The final agent report payload</param>
        /// <param name="key">Uninstaller registry key whose subkeys are scanned</param>
        /// <param name="quickScan">true if quickscan</param>
        /// <param name="basePath">Lower-case path of the key, used to build the evidence keys</param>
        /// <param name="cache">SignInfo cache</param>
        /// <param name="userkeyName">Name of the user key under HKEY_USERS, empty for local machine</param>
        /// <returns> false if we should exit the scan. </returns>
        private bool ScanRegistrySoftwareKeys(IApplicationPayload payload, IRegistryKey key, bool quickScan, string basePath, ref Dictionary<string, SignInfo> cache, string userkeyName)
        {
            foreach (string subKeyName in key.GetSubKeyNames())
            {
                if (_policyConfig.ShutdownRequested)
                {
                    return false;
                }
                // The sleep between subkeys throttles the scan according to policy. A shutdown
                // request is checked before each subkey, and returning false makes the caller
                // abandon the whole scan.
                Thread.Sleep(_policyConfig.ComputeSanitySleep());
                try
                {
                    using (IRegistryKey subkey = key.OpenSubKey(subKeyName, false))
                    {
                        bool quickScanFound = false;
                        // The evidence key is the lower-cased key path plus the lower-cased subkey
                        // name. Quick scans look apps up by exactly this string, so both parts
                        // must be built the same way on every scan.
                        string normalizedKey = System.IO.Path.Combine(basePath, subKeyName.ToLower());

                        // save off the last modified date of the reg key in UTC
                        if (!subkey.LastModifiedDateUtc.HasValue)
                        {
                            _logger.Log(LogLevel.Warn, "ScanRegistrySoftwareKeys: LastModifiedDateUtc not found. subkey_name: " + subKeyName);
                        }

                        // A missing timestamp falls back to the current time. Compared with any
                        // stored value, that makes the key look changed on every quick scan, so it
                        // is always re-parsed.
                        DateTime subkeyLastModifiedUTC = subkey.LastModifiedDateUtc ?? DateTime.UtcNow;
                        Application newApp = null;
                        // On a quick scan, an entry that was already reported under this same
                        // evidence key is re-parsed only if the registry key changed since then.
                        // Any key not in the map is parsed in full.
                        if (quickScan && _quickscanMap.TryGetValue(normalizedKey, out List<Application> appList))
                        {
                            int count = 0;
                            foreach (Application app in appList)
                            {
                                // More than one app sharing one evidence key means the entry
                                // cannot be matched reliably, so quickScanFound is cleared and the
                                // key is parsed in full below. Flags already set on the first app
                                // in the list are left as they are.
                                if (count > 0)
                                {
                                    // we shouldn't find more than 1 app in the list
                                    _logger.Log(LogLevel.Debug, "Quick scan detected duplicate app entries for key " + normalizedKey);
                                    quickScanFound = false;
                                    break;
                                }

                                // Both timestamps are cut to whole seconds before comparing, so a
                                // stored value and a registry value that differ only by a fraction
                                // of a second count as unchanged.
                                long currentSeconds = (long)TimeSpan.FromTicks(app.LastModifiedUtc.Ticks).TotalSeconds;
                                long registrySeconds = (long)TimeSpan.FromTicks(subkeyLastModifiedUTC.Ticks).TotalSeconds;

                                // only parse values if the registry key was modified since last scan
                                if (registrySeconds <= currentSeconds)
                                {
                                    // we need to mark it so that we don't remove it below
                                    quickScanFound = true;
                                    app.QuickScanFound = true;
                                }
                                else
                                {
                                    // note that we don't put this in the working app list just yet (see comment in !quickScanFound block)
                                    newApp = GetApplication(subkey, normalizedKey, userkeyName);

                                    // If the key changed but still yields the same Id, the stored
                                    // entry stays as found and is not re-added. A key that no
                                    // longer parses (null) is also treated as found here. Only an
                                    // Id change leads to AddOrUpdateApplication below.
                                    if (newApp == null || string.Compare(newApp.Id, app.Id) == 0)
                                    {
                                        quickScanFound = true;
                                        app.QuickScanFound = true;
                                    }
                                    else
                                    {
                                        _logger.Log(LogLevel.Debug, "Quick scan detected update for key " + normalizedKey);
                                    }
                                }
                                count = count + 1;
                            }
                        }
                        // This block runs on every full scan. On a quick scan it runs for a key
                        // that is new, changed to a different Id, or shared by several apps.
                        if (!quickScanFound)
                        {
                            if (newApp == null)
                            {
                                newApp = GetApplication(subkey, normalizedKey, userkeyName);
                            }

                            if (newApp != null)
                            {
                                Application app = AddOrUpdateApplication(payload, newApp, ref cache);
                                // at this point we want to make sure that the last modified value stays the latest (i.e. if the
                                // app is duplicated in both local and user keys we could overwrite a more recent date
                                if (subkeyLastModifiedUTC != null)
                                {
                                    // A merged app may come from both a machine key and a user
                                    // key. Only a later timestamp is taken, so the most recent
                                    // modification of any of its keys wins.
                                    if (subkeyLastModifiedUTC > app.LastModifiedUtc)
                                    {
                                        app.LastModifiedUtc = subkeyLastModifiedUTC;
                                    }
                                }
                                else
                                {
                                    _logger.Log(LogLevel.Warn, "Uninstall registry key " + normalizedKey + " has no last modified date.");
                                }
                                // AddedOrUpdated, not QuickScanFound, is what marks this app as
                                // present in this scan. The not-logged-in user pass below relies
                                // on both flags.
                                app.QuickScanFound = false;
                                app.AddedOrUpdated = true;
                                if (quickScan)
                                {
                                    _logger.Log(LogLevel.Info, "RegistryScanner quick scan detected updated or added app " + app.Id + ":" + app.Name);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Log(LogLevel.Warn, "Failed to process uninstall reg key " + key.ToString() + "\\" + subKeyName + ": " + e.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Scan the uninstaller registry keys in local machine and users
        /// </summary>
        /// <param name="payload">The final agent report payload</param>
        /// <param name="cache">SignInfo cache</param>
        /// <param name="quickScan">true if quickscan</param>        
        /// <returns>true if successful, else false</returns>
        public bool ScanUninstallRegistry(ref IApplicationPayload payload, ref Dictionary<string, SignInfo> cache, bool quickScan)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            _logger.Log(LogLevel.Info, string.Format("Starting uninstall registry scan - quick:{0}", quickScan));

            // Skip folders are configured before any scan, because GetInstallLocation rejects any
            // folder that IsSkipFolder reports.
            _policyConfig.ConfigSkipFolders();

            // User keys are skipped only on Windows Server, and only when policy asks to ignore
            // user apps there.
            bool scanUserKeys = !_utils.IsWindowsServer() || !_policyConfig.CurrentPolicy.PlatformWindows.RegistryScanIgnoreUserAppsOnServer;
            if (quickScan)
            {
                // The map is rebuilt from the current payload on every quick scan. It maps each
                // evidence key to every app that holds it, so a key shared by several apps shows
                // up as a list longer than one.
                _quickscanMap.Clear();
                foreach (Application app in payload.Applications)
                {
                    foreach (string key in app.Evidence.UninstallRegistry.Keys)
                    {
                        if (_quickscanMap.TryGetValue(key, out List<Application> appList))
                        {
                            appList.Add(app);
                        }
                        else
                        {
                            _quickscanMap[key] = new List<Application> { app };
                        }
                    }
                }
            }

            // https://msdn.microsoft.com/en-us/library/windows/desktop/aa384253(v=vs.85).aspx
            // 64-bit apps 64-bit on LM\Software\Microsoft\Windows\CurrentVersion\Uninstall
            //              32-bit on LM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall
            // 32-bit apps 64-bit on LM\Software\Microsoft\Windows\CurrentVersion\Uninstall
            //              32-bit on LM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall 

            try
            {
                // This collects profile SIDs from ProfileList in both registry views. The users
                // pass then removes every SID that has a loaded hive under HKEY_USERS, so only
                // profiles without a loaded hive are left.
                List<string> lstAllUserKeys = new List<string>();
                // local machine 
                using (IRegistryKey hive = _registryUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Software))
                {
                    if (hive != null)
                    {
                        using (IRegistryKey uninstall = hive.OpenSubKey(UNINSTALLER_REG_PATH, false))
                        {
                            string basePath = uninstall.ToString().ToLower();
                            if (!ScanRegistrySoftwareKeys(payload, uninstall, quickScan, basePath, ref cache, string.Empty))
                            {
                                _logger.Log(LogLevel.Info, "Aborting registry scan due to service shutdown request.");
                                return false;
                            }
                        }
                        using (IRegistryKey profileList = hive.OpenSubKey(REGISTERED_USERS, false))
                        {
                            // Add previous registered users first
                            foreach (string userKey in profileList.GetSubKeyNames())
                            {
                                if (!lstAllUserKeys.Contains(userKey))
                                    lstAllUserKeys.Add(userKey);
                            }// sid
                        }
                    }
                }

                // local machine and 32-bit hive see https://technet.microsoft.com/en-us/library/cc978799.aspx#XSLTsection124121120120
                // on 64-bit os, but running in 32-bit process
                using (IRegistryKey hive = _registryUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Standard))
                {
                    if (hive != null)
                    {
                        using (IRegistryKey uninstall = hive.OpenSubKey(UNINSTALLER_REG_PATH, false))
                        {
                            string basePath = uninstall.ToString().ToLower();
                            // In a 32-bit process on 64-bit Windows, this view is redirected to
                            // the WOW6432Node copy. The evidence path is rewritten to say so,
                            // which keeps its keys apart from the 64-bit view scanned above.
                            // Replace changes every occurrence of "software" in the lower-cased
                            // path, not just the first.
                            if (_isWow64Process)
                            {
                                basePath = basePath.Replace("software", @"software\wow6432node");
                            }

                            if (!ScanRegistrySoftwareKeys(payload, uninstall, quickScan, basePath, ref cache, string.Empty))
                            {
                                _logger.Log(LogLevel.Info, "Aborting registry scan due to service shutdown request.");
                                return false;
                            }
                        }
                        using (IRegistryKey profileList = hive.OpenSubKey(REGISTERED_USERS, false))
                        {
                            // Add previous registered users first
                            foreach (string userKey in profileList.GetSubKeyNames())
                            {
                                if (!lstAllUserKeys.Contains(userKey))
                                    lstAllUserKeys.Add(userKey);
                            }// sid
                        }
                    }
                }

                // Add user registry keys
                if (scanUserKeys)
                {
                    using (IRegistryKey hive = _registryUtils.OpenBaseKey(RegistryHive.Users, RegistryHiveType.Standard)) //Standard would open Users
                    // users
                    {
                        if (hive != null)
                        {
                            foreach (string userkeyName in hive.GetSubKeyNames())
                            {
                                if (_policyConfig.ShutdownRequested)
                                {
                                    // On shutdown the users loop stops, but the not-logged-in pass
                                    // below still runs and the method returns true.
                                    break;//just break out of the 'users' loop instead of exiting the function
                                }

                                // have found this user registered, remove from to be searched list
                                if (lstAllUserKeys.Contains(userkeyName))
                                {
                                    lstAllUserKeys.Remove(userkeyName);
                                }
                                // Each user is wrapped separately, so an unreadable hive only
                                // skips that user. The failure is written to the console, not to
                                // the log.
                                try // user registry hives can contain unexpected values, a failure must not stop the scan of other users
                                {
                                    // Get the whole uninstaller key for the user under HKEY_USERS
                                    using (IRegistryKey allUsersUninstallKey = hive.OpenSubKey(userkeyName, false).OpenSubKey(UNINSTALLER_REG_PATH, false))
                                    {
                                        if (allUsersUninstallKey == null) //will be null if the key does not exist
                                        {
                                            continue;
                                        }
                                        string basePath = allUsersUninstallKey.ToString().ToLower();
                                        _logger.Log(LogLevel.Debug, "Scanning User folder: [" + allUsersUninstallKey.ToString() + "]");

                                        if (!ScanRegistrySoftwareKeys(payload, allUsersUninstallKey, quickScan, basePath, ref cache, userkeyName))
                                        {
                                            _logger.Log(LogLevel.Info, "Aborting registry scan due to service shutdown request.");
                                            return false;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Failed to open subkey " + userkeyName + ": " + e.Message);
                                }
                            }
                        }
                    }
                    // Apps of users whose hive is not loaded could not be read in this scan. They
                    // are marked found so that they are not treated as removed. A match is a
                    // substring test of the lower-cased SID against the evidence key, and only
                    // apps not already found or added in this scan are checked.
                    if (lstAllUserKeys.Count > 0)
                    {
                        //NOTE: we do this to avoid removing previously known apps for these users (this is a performace improvmeent)
                        foreach (string userId in lstAllUserKeys)
                        {
                            _logger.Log(LogLevel.Debug, "User [" + userId + "] was detected, but is not currently logged in");

                            //Here we need to go through all apps that weren't found this scan, and if there is an app from that user, flag it as found
                            foreach (Application app in payload.Applications.FindAll((a) => { return !a.QuickScanFound && !a.AddedOrUpdated; }))
                            {
                                foreach (string appRegitryKeyPath in app.Evidence.UninstallRegistry.Keys)
                                {
                                    if (appRegitryKeyPath.Contains(userId.ToLower()))
                                    {
                                        _logger.Log(LogLevel.Debug, "Flagging app [" + app.Name + "] for user [" + userId.ToLower() + "] (not logged in) as being found");
                                        app.QuickScanFound = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure outside a single subkey or user, such as a missing Uninstall or
                // ProfileList key, aborts the scan and returns false. Apps added before that point
                // stay in the payload.
                _logger.Log(LogLevel.Error, "RegistryScanner: Error occurred during uninstall registry scan: " + exception.Message);
                return false;
            }

            stopWatch.Stop();
            _logger.Log(LogLevel.Info, string.Format("Finished uninstall registry scan in {0} ms.", stopWatch.ElapsedMilliseconds));

            return true;
        }

        /// <summary>
        /// Merges a freshly parsed app with an existing one that has the same Id. When the old
        /// entry is visible and the new one is not, the old entry is kept in its place and the two
        /// variables are swapped, so the merge below fills the kept entry. Otherwise the old entry
        /// is removed and the new one is appended at the end. In both cases the returned object
        /// carries the union of the registry evidence keys, product codes and file records, and the
        /// later LastModifiedUtc of the two.
        /// </summary>
        private Application AddOrUpdateApplication(IApplicationPayload payload, Application newApp, ref Dictionary<string, SignInfo> cache)
        {
            // Ids are compared with ==, so the match is ordinal and case-sensitive.
            Application oldApp = payload.Applications.Where(a => a.Id == newApp.Id).FirstOrDefault();
            if (oldApp == null)
            {
                // new app is appended to end of list. fast accum phase ends here.
                payload.Applications.Add(newApp);
                return newApp;
            }
            else
            {
                // app already in list

                // fast accum phase is O(n), and requires visible apps to be first. we 
                // don't expect our sorting to handle out of order visible, but we want to get bad apps
                // out of the pipeline anyway, so we'll make visible app invisibile.
                if (oldApp.IsVisible && !newApp.IsVisible)
                {
                    // keep visible app only.
                    Application preservedApp = oldApp;
                    // After this swap, newApp is the visible entry that is already in the list,
                    // and it is left where it is. The invisible duplicate only gives up its
                    // evidence.
                    oldApp = newApp;
                    newApp = preservedApp;
                }
                else
                {
                    // replace old version of app with app we just pulled out
                    // ScanUninstall can contain more evidence UninstallRegistry and so the new app rightly takes the place
                    // fast accumulation relies on the order of the list... so whatever is at front before must be at the front now
                    payload.Applications.Remove(oldApp);
                    payload.Applications.Add(newApp);
                }

                // append registry evidence from existing to new app
                foreach (string key in oldApp.Evidence.UninstallRegistry.Keys)
                {
                    newApp.Evidence.AddRegistryEvidence(key);
                }
                // copy product codes as well
                foreach (string prod_code in oldApp.ProductCodes)
                {
                    if (!newApp.ProductCodes.Contains(prod_code))
                    {
                        newApp.ProductCodes.Add(prod_code);
                    }
                }
                // append file system evidence from existing to new app
                if (oldApp.Evidence.FileSystem != null)
                {
                    // File evidence is merged through the signature cache and the current
                    // app-signing setting, so the carried-over records go through the same signing
                    // handling as new ones.
                    newApp.Evidence.AddFileSystemEvidence(oldApp.Evidence.FileSystem.Files, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning);
                }
                // update dates
                if (oldApp.LastModifiedUtc > newApp.LastModifiedUtc)
                {
                    newApp.LastModifiedUtc = oldApp.LastModifiedUtc;
                }
                return newApp;
            }
        }

        #endregion

        /// <summary>
        /// Adds every built-in OS component whose known file is found. The first strategy that
        /// returns a non-blank location is used. The payload is not checked for an existing entry,
        /// so a repeated call adds the component again.
        /// </summary>
        public bool ScanOsComponents(IApplicationPayload payload, Dictionary<string, SignInfo> cache)
        {
            bool retVal = true;
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            _logger.Log(LogLevel.Info, "Starting ScanOsComponents");
            try
            {
                int sleepCount = 0;
                // get all the app names for matching
                foreach (string appName in OsComponentDictionary.Keys)
                {
                    sleepCount++;
                    // Sleeps once every WindowsInstallerScanSleepModulus components. A modulus of
                    // zero throws DivideByZeroException, which the catch turns into a false
                    // result.
                    if (sleepCount % _policyConfig.CurrentPolicy.PlatformWindows.WindowsInstallerScanSleepModulus == 0)
                    {
                        Thread.Sleep(_policyConfig.ComputeSanitySleep());
                    }
                    _logger.Log(LogLevel.Trace, "ScanOsComponents scanning for:" + appName);

                    string installLocation = string.Empty;

                    ExactFileStrategy bestStrategy = null;
                    if (OsComponentDictionary.TryGetValue(appName, out List<ExactFileStrategy> knownfileStrategyList))
                    {
                        foreach (ExactFileStrategy fileStrategy in knownfileStrategyList)
                        {
                            installLocation = fileStrategy.GetInstallLocation(appName, string.Empty);
                            if (!string.IsNullOrWhiteSpace(installLocation))
                            {
                                bestStrategy = fileStrategy;
                                break;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(installLocation))
                        {
                            AddOsComponent(payload, appName, installLocation, bestStrategy.ExactFile, cache);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warn, "ScanOsComponents exception caught. ex=" + ex.ToString());
                retVal = false;
            }

            stopWatch.Stop();
            _logger.Log(LogLevel.Info, string.Format("Finished ScanOsComponents in {0} ms.", stopWatch.ElapsedMilliseconds));

            // A shutdown request makes the result false even if every component was processed.
            if (_policyConfig.ShutdownRequested)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Like ScanOsComponents, but a component already in the payload, matched by exact name, is
        /// only flagged as found. A component whose file is no longer present is neither flagged
        /// nor added.
        /// </summary>
        public bool QuickScanOsComponents(IApplicationPayload payload, Dictionary<string, SignInfo> cache)
        {
            bool retVal = true;
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            _logger.Log(LogLevel.Info, "Starting QuickScanOsComponents");
            try
            {
                int sleepCount = 0;
                // get all the app names for matching
                foreach (string osComponentName in OsComponentDictionary.Keys)
                {
                    sleepCount++;
                    if (sleepCount % _policyConfig.CurrentPolicy.PlatformWindows.WindowsInstallerScanSleepModulus == 0)
                    {
                        Thread.Sleep(_policyConfig.ComputeSanitySleep());
                    }
                    _logger.Log(LogLevel.Trace, "QuickScanOsComponents scanning for:" + osComponentName);

                    string installLocation = string.Empty;

                    ExactFileStrategy bestStrategy = null;
                    if (OsComponentDictionary.TryGetValue(osComponentName, out List<ExactFileStrategy> knownfileStrategyList))
                    {
                        foreach (ExactFileStrategy fileStrategy in knownfileStrategyList)
                        {
                            installLocation = fileStrategy.GetInstallLocation(osComponentName, string.Empty);
                            if (!string.IsNullOrWhiteSpace(installLocation))
                            {
                                bestStrategy = fileStrategy;
                                break;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(installLocation))
                        {
                            Application application = payload.Applications.FirstOrDefault(a => a.Name == osComponentName);
                            if (application == null) // we didn't find it in the windows installer scan, so manually add it
                            {
                                AddOsComponent(payload, osComponentName, installLocation, bestStrategy.ExactFile, cache);
                            }
                            else // we found it in the installer scan, just set the quickscanflag
                            {
                                application.QuickScanFound = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warn, "QuickScanOsComponents exception caught. ex=" + ex.ToString());
                retVal = false;
            }

            stopWatch.Stop();
            _logger.Log(LogLevel.Info, string.Format("Finished QuickScanOsComponents in {0} ms.", stopWatch.ElapsedMilliseconds));

            if (_policyConfig.ShutdownRequested)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Builds an app entry from a single file record. The entry is marked visible, added and
        /// found, its timestamp is the file's modified time, and it is appended without checking
        /// for duplicates. An empty name or file name adds nothing and returns false.
        /// </summary>
        public bool AddOsComponent(IApplicationPayload payload, string appName, string installLocation, string fileName, Dictionary<string, SignInfo> cache)
        {
            if (string.IsNullOrEmpty(appName))
            {
                _logger.Log(LogLevel.Warn, "AddOsComponent appName is empty. fileName:" + fileName);
                return false;
            }
            if (string.IsNullOrEmpty(fileName))
            {
                _logger.Log(LogLevel.Warn, "AddOsComponent fileName is empty. appName:" + appName);
                return false;
            }
            // The path is lower-cased before the record is built, so the stored file path is
            // always lower case.
            FileRecord filerecord = _fileRecordUtils.GetFileRecord(fileName.ToLower(), true);
            SignInfo signinfo = _fileRecordUtils.GetCertificateInfo(filerecord, ref cache);
            if (signinfo != null)
            {
                filerecord.SignInfo = signinfo;
            }

            Application newApp = new Application(_logger, _hashUtils, _fileRecordUtils);
            
            newApp.Name = appName;
            newApp.Version = ServiceScanner.GetPreferredVersion(filerecord);
            newApp.Publisher = ServiceScanner.GetPreferredPublisher(filerecord);
            newApp.LanguageId = string.Empty;
            newApp.Major = string.Empty;
            newApp.Minor = string.Empty;
            newApp.HelpLink = string.Empty;
            newApp.InstallSource = string.Empty;
            newApp.VersionNumeric = -1;
            newApp.IsVisible = true;
            newApp.Evidence.OsComponent.OsComponentName = appName;
            newApp.Evidence.FileSystem.Files.Add(filerecord);
            newApp.AddedOrUpdated = true;
            newApp.QuickScanFound = true;
            newApp.LastModifiedUtc = filerecord.Modified;
            newApp.InstallLocation = installLocation;
            // Signature and hash data are stripped after the record was read, so the stored entry
            // follows the current policy even though the lookup above computed them.
            if (!_policyConfig.CurrentPolicy.EnableAppSigning)
            {
                //Need to clear these out is set to false.
                filerecord.SignInfo = new SignInfo();
            }
            if (!_policyConfig.CurrentPolicy.IncludeFileHash)
            {
                filerecord.Sha256 = null;
            }

            payload.Applications.Add(newApp);
            _logger.Log(LogLevel.Debug, "AddOsComponent Adding new app. app.Name: " + newApp.Name);
            return true;
        }
 
        /// <summary>
        /// Builds the registry key name that Windows Installer uses for a product code. The input
        /// is expected in the hyphenated GUID form with exactly four separators, as produced by
        /// Guid.ToString() in GetApplication. The first three groups are reversed whole and every
        /// later group has each pair of characters swapped. For example,
        /// "12345678-abcd-efgh-ijkl-mnopqrstuvwx" becomes "87654321dcbahgfejilknmporqtsvuxw".
        /// Groups of odd length would make the pair swap run past the end of the array.
        /// </summary>
        public string ComputeWindowsInstallerPackageKey(string productCode)
        {
            // windows installer uses a modified guid string
            // as key. normal form is X-X-X-X-X. The first three groups
            // are reversed entirely, the remaining groups have each
            // pair of characters swapped. The separators are dropped.

            StringBuilder sb = new StringBuilder();

            int i = 0;
            int currentIndex = productCode.IndexOf('-', i);
            bool firstGroup = true;
            int separatorCount = 0;
            while (currentIndex != -1)
            {
                char[] chars = productCode.Substring(i, currentIndex - i).ToCharArray();
                if (firstGroup)
                {
                    // reverse the entire group
                    Array.Reverse(chars);
                    sb.Append(new string(chars));
                }
                else
                {
                    // swap each pair of chars in the group
                    for (int j = 0; j < chars.Length; j += 2)
                    {
                        Array.Reverse(chars, j, 2);
                    }
                    sb.Append(new string(chars));
                }
                // set next iteration
                i = currentIndex = currentIndex + 1;
                // find next separator
                currentIndex = productCode.IndexOf('-', i);
                separatorCount++;
                // separatorCount reaches 3 only after the third group has been appended, so
                // exactly three groups are reversed whole and the fourth is the first to be
                // pair-swapped.
                if (separatorCount > 2)
                {
                    firstGroup = false;  // we're now using not the first group
                }
            }

            // handle last group
            char[] charEnd = productCode.Substring(i).ToCharArray();
            for (int j = 0; j < charEnd.Length; j += 2)
            {
                Array.Reverse(charEnd, j, 2);
            }
            sb.Append(new string(charEnd));

            // return key
            return sb.ToString();
        }

        public bool IsAppNameInWhiteList(string appName, List<string> regexList)
        {
            if (string.IsNullOrWhiteSpace(appName) || regexList == null || regexList.Count == 0)
            {
                return false;
            }

            bool isWhiteListed = false;
            foreach (string regEx in regexList)
            {
                isWhiteListed = Regex.IsMatch(appName, regEx, RegexOptions.IgnoreCase);
                if (isWhiteListed)
                {
                    break;
                }
            }
            return isWhiteListed;
        }

        /// <summary>
        /// Parses one uninstall subkey into an app, or returns null for an entry without a
        /// DisplayName, a name or key name over 1024 characters, or a Chrome shortcut when policy
        /// excludes those. An entry is hidden when it is a system component, has a parent key, is a
        /// hotfix, update or service pack, has a KB-prefixed key name, or has no UninstallString
        /// and no matching Windows Installer product. Hidden entries whose name matches the white
        /// list are shown again.
        /// </summary>
        private Application GetApplication(IRegistryKey productKey, string normalizedKey, string userkeyName)
        {
            Application app = new Application(_logger, _hashUtils, _fileRecordUtils);

            string productKeyName = productKey.Name;

            bool isVisible = true;  // (to start)  is an app if it's not marked one of these ways
            int systemComponent = productKey.GetValueInt("SystemComponent", 0);
            if (1 == systemComponent)
            {
                _logger.Log(LogLevel.Trace, "{0} flagged as SystemComponent", productKeyName);
                isVisible = false;
            }
            if (!string.IsNullOrEmpty(productKey.GetValueString("ParentKeyName", "")))
            {
                _logger.Log(LogLevel.Trace, productKeyName + " has ParentKeyName");
                isVisible = false;
            }
            string releaseType = productKey.GetValueString("ReleaseType", "");
            if (string.Compare(releaseType, "Hotfix", true) == 0 ||
                string.Compare(releaseType, "Update", true) == 0 ||
                string.Compare(releaseType, "Service Pack", true) == 0)
            {
                _logger.Log(LogLevel.Trace, productKeyName + " has ReleaseType of " + releaseType);
                isVisible = false;
            }
            // if we don't have an uninstall string, check if this is a windows installer app
            string uninstallString = productKey.GetValueString("UninstallString", "");
            if (string.IsNullOrEmpty(uninstallString))
            {
                _logger.Log(LogLevel.Trace, productKeyName + " has no UninstallString, looking for Windows Installer package key...");
                try
                {
                    // A key name that is not a GUID makes the constructor throw, which lands in
                    // the outer catch and hides the entry.
                    Guid productId = new Guid(productKeyName); // note that we could use a regex instead,
                    // but might not OOTB be able to distinguish between a bad string and a 
                    // legit product code
                    // the package key is a guid too modified to fit the name of a registry key
                    string packageKey = ComputeWindowsInstallerPackageKey(productId.ToString());

                    using (IRegistryKey hklmSoftware = _registryUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Standard))
                    {
                        try
                        {
                            using (IRegistryKey prodkey = hklmSoftware.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\" + packageKey, false))
                            {
                                if (prodkey == null)
                                {
                                    isVisible = false;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            isVisible = false;
                        }
                    }
                }
                catch (Exception)
                {
                    _logger.Log(LogLevel.Trace, "'" + productKeyName + "' does not appear to be a Windows Installer product code, or failed to find a package key");
                    isVisible = false;
                }
            }
            if (productKeyName.StartsWith("KB", StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.Log(LogLevel.Trace, productKeyName + " has KB key prefix");
                isVisible = false;
            }
            //--------------------------------------------------------------------------
            // Fill the application data struct
            //

            app.Name = productKey.GetValueString("DisplayName", "")?.Trim();

            if (string.IsNullOrEmpty(app.Name))
            {
                _logger.Log(LogLevel.Debug, "Skipping registry application with no display name " + productKeyName);
                return null;

            }
            if (app.Name.Length > 1024)
            {
                _logger.Log(LogLevel.Warn, "Skipping registry application with too long name " + productKeyName);
                return null;
            }
            if (!string.IsNullOrEmpty(productKeyName) && productKeyName.Length > 1024)
            {
                _logger.Log(LogLevel.Warn, "Skipping registry application with too long productKeyName. Name:" + app.Name);
                return null;
            }

            if (_policyConfig.CurrentPolicy.PlatformWindows.IncludeChromeShortcuts == false && 
                !string.IsNullOrEmpty(uninstallString) &&
                string.Compare(productKey.GetValueString("Publisher", ""), "Google\\Chrome", true) == 0 &&
                uninstallString.Contains("chrome.exe"))
            {
                _logger.Log(LogLevel.Debug, "Skipping Chrome shortcut registry application " + productKeyName);
                return null;
            }

            // The white list is applied last, so it overrides every hiding rule above. Its entries
            // are used as case-insensitive regular expressions, not as literal names.
            if (!isVisible)
            {
                // take a final look at it in case it's in a whitelist
                isVisible = IsAppNameInWhiteList(app.Name, _whiteList);
            }
            // The product code is the lower-cased key name, whatever format it has, and later
            // merges carry it over.
            app.ProductCodes.Add(productKeyName.ToLower());
            app.Version = productKey.GetValueString("DisplayVersion", "");
            app.Publisher = productKey.GetValueString("Publisher", "");
            app.InstallLocation = GetInstallLocation(productKey, app.Name, userkeyName);

            app.LanguageId = productKey.GetValueString("Language", "");
            app.Major = productKey.GetValueString("VersionMajor", "");
            if (string.IsNullOrWhiteSpace(app.Major))
            {
                app.Major = productKey.GetValueString("MajorVersion", "");
            }
            app.Minor = productKey.GetValueString("VersionMinor", "");
            if (string.IsNullOrWhiteSpace(app.Minor))
            {
                app.Minor = productKey.GetValueString("MinorVersion", "");
            }
            app.HelpLink = productKey.GetValueString("HelpLink", "");
            app.InstallSource = productKey.GetValueString("InstallSource", "");
            app.VersionNumeric = productKey.GetValueInt("Version", 0);
            app.IsVisible = isVisible;

            // The same fallback to the current time as in ScanRegistrySoftwareKeys is used when
            // the key has no timestamp.
            app.LastModifiedUtc = productKey.LastModifiedDateUtc.HasValue ? productKey.LastModifiedDateUtc.Value : DateTime.UtcNow;

            string installDateString = productKey.GetValueString("InstallDate", "");
            if (!string.IsNullOrEmpty(installDateString))
            {
                try
                {
                    // Some apps have been observed to use the install date in m/d/yyyy and m/dd/yyyy format
                    // in addition to the preferred yyyyMMdd format
                    DateTime pDate = DateTime.ParseExact(installDateString, new string[] { "yyyyMMdd", "M/dd/yyyy", "M/d/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

                    app.InstallDate = DateTime.SpecifyKind(pDate, DateTimeKind.Local);
                    app.InstallDate = app.InstallDate.ToUniversalTime();
                }
                catch
                {
                    _logger.Log(LogLevel.Warn, "RegistryScanner: Failed to parse install date string " + installDateString + " for app " + productKey.ToString());
                }
            }
            // Without a parsable InstallDate, the key's last modified time is used. If that is
            // missing as well, InstallDate stays DateTime.MinValue.
            if (app.InstallDate == DateTime.MinValue)
            {
                if (productKey.LastModifiedDateUtc != null)
                {
                    app.InstallDate = productKey.LastModifiedDateUtc.Value;
                }
            }
            app.Evidence.AddRegistryEvidence(normalizedKey);
            
            return app;
        }

        /// <summary>
        /// Tries the sources in a fixed order and stops at the first that yields an existing
        /// folder: InstallLocation, InstallPath, the folder of DisplayIcon, the folder of a
        /// non-msiexec UninstallString, and finally the known-app strategies for this name. It
        /// returns an empty string when all of them fail.
        /// </summary>
        public string GetInstallLocation(IRegistryKey productKey, string appName, string userkeyName)
        {
            string location = productKey.GetValueString("InstallLocation", "");

            if (!string.IsNullOrEmpty(location))
            {
                // Surrounding quotes, spaces and tabs, as well as trailing backslashes, are
                // removed before checking the path. A value naming a file is reduced to its
                // folder, and a path that does not exist is discarded.
                location = location.Trim(' ', '"', '\'', '\t'); // AD-62248
                location = location.TrimEnd('\\');

                bool isDirectory = _fileSystemUtils.DirectoryExists(location);
                bool isFile = !isDirectory && _fileSystemUtils.FileExists(location);

                if (!isDirectory && !isFile)
                {
                    // path is functionally nonexistent
                    location = string.Empty;
                }
                else if (isFile)
                {
                    // get folder of install path
                    location = Path.GetDirectoryName(location);
                }
            }
            if (string.IsNullOrEmpty(location))
            {
                location = productKey.GetValueString("InstallPath", "");

                if (!string.IsNullOrEmpty(location))
                {
                    location = location.Trim(' ', '"', '\'', '\t'); // AD-62248
                    location = location.TrimEnd('\\');

                    bool isDirectory = _fileSystemUtils.DirectoryExists(location);
                    bool isFile = !isDirectory && _fileSystemUtils.FileExists(location);

                    if (!isDirectory && !isFile)
                    {
                        // path is functionally nonexistent
                        location = string.Empty;
                    }
                    else if (isFile)
                    {
                        // get folder of install path
                        location = Path.GetDirectoryName(location);
                    }
                }
            }
            if (string.IsNullOrEmpty(location))
            {
                // sanity check DisplayIcon and see if we can grab a location from there.  Some misconfigured android studio apps saw this in the ms dir
                string displayIconString = productKey.GetValueString("DisplayIcon", "");
                if (!string.IsNullOrEmpty(displayIconString))
                {
                    // if the path isn't sensible, it should throw exception here
                    try
                    {
                        // Only the folder is used, and it must exist and not be a skip folder. A
                        // malformed path throws, and the catch leaves location empty.
                        string icon_directory = Path.GetDirectoryName(displayIconString.Trim('"', '\'')); // AD-62248
                        if (!_policyConfig.IsSkipFolder(icon_directory))
                        {
                            // don't accept a path out of the Windows dir even if it is exactly an install path
                            if (_fileSystemUtils.DirectoryExists(icon_directory))
                            {
                                location = icon_directory;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (string.IsNullOrEmpty(location))
            {
                // try the uninstall string
                string uninstall_string = productKey.GetValueString("UninstallString", "");
                if (!string.IsNullOrEmpty(uninstall_string))
                {

                    // msiexec uninstall strings point at the installer executable, not the app, so
                    // they are never used for a location.
                    bool fIsMsi = (uninstall_string.StartsWith("msiexec", StringComparison.InvariantCultureIgnoreCase));

                    // if the path isn't sensible, it should throw exception here
                    if (!fIsMsi)
                    {
                        try
                        {
                            // A quoted string can contain spaces in the path, so the first
                            // argument is split off properly. An unquoted string is passed whole
                            // to GetDirectoryName, arguments included.
                            if (uninstall_string.StartsWith("\"") || uninstall_string.StartsWith("'"))
                            {
                                // Meticulously strip off the first argument, sans quote...
                                string[] unistall_exe_and_args = uninstall_string.ParseMultiSpacedArguments();
                                if (unistall_exe_and_args.Length > 0)
                                {
                                    string uninstall_directory = Path.GetDirectoryName(unistall_exe_and_args[0].Trim('"', '\'')); // AD-62248

                                    if (!_policyConfig.IsSkipFolder(uninstall_directory))
                                    {
                                        // don't accept a path out of the Windows dir even if it is exactly an install path
                                        if (_fileSystemUtils.DirectoryExists(uninstall_directory))
                                        {
                                            location = uninstall_directory;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                string uninstall_directory = Path.GetDirectoryName(uninstall_string);
                                if (!_policyConfig.IsSkipFolder(uninstall_directory))
                                {
                                    // don't accept a path out of the Windows dir even if it is exactly an install path
                                    if (_fileSystemUtils.DirectoryExists(uninstall_directory))
                                    {
                                        location = uninstall_directory;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(location))
            {
                List<IGetInstallLocation> lstOfInstallLocStrategies = null;
                // Try to get install location from explicit list of known applications.
                if (_installLocationDictionary.TryGetValue(appName, out lstOfInstallLocStrategies))
                {
                    foreach (IGetInstallLocation strategy in lstOfInstallLocStrategies)
                    {
                        location = strategy.GetInstallLocation(appName, userkeyName);
                        if (!string.IsNullOrWhiteSpace(location))
                        {
                            break;
                        }
                    }
                }
            }
            return location;
        }
    }

}
