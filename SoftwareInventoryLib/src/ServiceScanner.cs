using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Ixbeza.Common;
using Microsoft.Win32;
using Newtonsoft.Json;

using RegistryKey = Microsoft.Win32.RegistryKey;

namespace SoftwareInventoryLib
{
    public class ServiceScanner : IServiceScanner
    {
        private const ServiceType UserServiceInstance = (ServiceType)0x40;

        private readonly HashSet<string> _serviceWhiteList;
        private readonly List<ServiceLookupData> _serviceExeToAppNameData;
        private readonly Dictionary<string, List<ServiceLookupData>> _serviceExeToAppNameLookup;

        private readonly ILogService _logger;
        private readonly IPolicyConfig _policyConfig;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IFileRecordUtils _fileRecordUtils;
        private readonly IScmApi _scmApi;
        private readonly IHashUtils _hashUtils;
        private readonly ServiceListState _serviceListState;

        public HashSet<string> DllServiceExecutableDict { get; set; }
        public Dictionary<string, ServiceDetails> ServiceDict { get; set; }

        public Dictionary<string, List<ServiceLookupData>> InitServiceExeToAppNameLookup(List<ServiceLookupData> lookupData)
        {
            var lookup = new Dictionary<string, List<ServiceLookupData>>(StringComparer.OrdinalIgnoreCase);

            foreach (ServiceLookupData item in lookupData)
            {
                var fileName = item.BaseFilename;

                if (!lookup.ContainsKey(fileName))
                {
                    lookup.Add(fileName, new List<ServiceLookupData> { item });
                }
                else
                {
                    lookup[fileName].Add(item);
                }
            }

            return lookup;
        }

        public static bool IsMicrosoftCert(CertInfo cert)
        {
            if (cert == null)
            {
                return false;
            }

            var MS_ID = "microsoft";
            return cert?.IssuerName?.IndexOf(MS_ID, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsAllMicrosoftCerts(List<CertInfo> certList)
        {
            if (certList == null)
            {
                return false;
            }

            bool isMicrosoft = false;

            foreach (var item in certList)
            {
                isMicrosoft = IsMicrosoftCert(item);

                if (isMicrosoft == false)
                {
                    break;
                }
            }
            return isMicrosoft;
        }


        public bool IsImportantService(FileRecord fileInfo)
        {
            bool isSigned;
            bool hasPath = string.IsNullOrEmpty(fileInfo?.Path) == false;
            bool hasCompany = string.IsNullOrEmpty(fileInfo?.Company) == false;
            bool hasCerts = fileInfo?.SignInfo?.CertInfos?.Count > 0;

            var certIsMicrosoft = hasCerts && IsAllMicrosoftCerts(fileInfo?.SignInfo?.CertInfos);

            if (certIsMicrosoft)
            {
                isSigned = true;
            }
            else if (hasCerts == false && hasCompany)
            {
                isSigned =
                    fileInfo.Company.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            else
            {
                isSigned = false;
            }

            var isNotWindows = hasPath && fileInfo.Path.IndexOf(":\\Windows\\", StringComparison.OrdinalIgnoreCase) < 0;
            var isOnWhiteList = hasPath && _serviceWhiteList.Contains(fileInfo.Path);

            if (hasPath)
            {
                return (isSigned == false || (isSigned && isNotWindows)) || isOnWhiteList;
            }
            else
            {
                return false;
            }
        }

        public string GetExecutablePathOfService(ServiceDetails service)
        {
            if (service == null ||
                string.IsNullOrWhiteSpace(service.imagePath) ||
                string.IsNullOrWhiteSpace(service.serviceName))
            {
                return string.Empty;
            }

            var servicePath = service.imagePath;
            var serviceName = service.serviceName;
            var serviceExecutablePath = string.Empty;

            var isSvchost = service.imagePath.IndexOf("\\svchost.exe", StringComparison.OrdinalIgnoreCase) != -1;
            var isDllhost = service.imagePath.IndexOf("\\dllhost.exe", StringComparison.OrdinalIgnoreCase) != -1;

            if (isSvchost)
            {
                serviceExecutablePath = GetDllPathOfServiceFromRegistry(service);
                _logger.Log(LogLevel.Verbose, "GetExecutablePathOfService svchost service Name=" + serviceName + " Path=" + servicePath);
            }
            else if (isDllhost)
            {
                _logger.Log(LogLevel.Verbose, "GetExecutablePathOfService DllHost serviceExecutablePath is empty. service Name=" + serviceName + " Path=" + servicePath);
            }
            else if (servicePath.Contains("\""))
            {
                const string PATTERN = "^\\s*\"\\s*(?<argZero>[^\"]*)\\s*\".*\\Z";
                var argList = Regex.Matches(servicePath, PATTERN);
                if (argList != null && argList.Count > 0 && argList[0].Groups.Count > 0)
                {
                    serviceExecutablePath = argList[0].Groups["argZero"].Value;
                    _logger.Log(LogLevel.Verbose, "GetExecutablePathOfService exe0 service Name=" + serviceName + " Path=" + servicePath);
                }
                else
                {
                    _logger.Log(LogLevel.Error, "GetExecutablePathOfService doublequotes parse error path=" + servicePath);
                    serviceExecutablePath = string.Empty;
                }
            }
            else if (servicePath.Contains("'"))
            {
                const string PATTERN = "^\\s*'\\s*(?<argZero>[^']*)\\s*'.*\\Z";
                var argList = Regex.Matches(servicePath, PATTERN);
                if (argList != null && argList.Count > 0 && argList[0].Groups.Count > 0)
                {
                    serviceExecutablePath = argList[0].Groups["argZero"].Value;
                    _logger.Log(LogLevel.Verbose, "GetExecutablePathOfService exe1 service Name=" + serviceName + " Path=" + servicePath);
                }
                else
                {
                    _logger.Log(LogLevel.Error, "GetExecutablePathOfService singlequotes parse error path=" + servicePath);
                    serviceExecutablePath = string.Empty;
                }
            }
            else if (servicePath.Contains(" "))
            {
                var startsWithPathPrefix = servicePath.StartsWith("\\??\\", StringComparison.OrdinalIgnoreCase);
                const string PATTERN = "^\\s*(?<argZero>[^\\s]*)\\s\\s*.*\\Z";
                var argList = Regex.Matches(servicePath, PATTERN);

                if (startsWithPathPrefix)
                {
                    serviceExecutablePath = servicePath.Remove(0, "\\??\\".Length);
                }
                else if (argList != null && argList.Count > 0 && argList[0].Groups.Count > 0)
                {
                    serviceExecutablePath = argList[0].Groups["argZero"].Value;
                    _logger.Log(LogLevel.Verbose, "GetExecutablePathOfService exe2 service Name=" + serviceName + " Path=" + servicePath);
                }
                else
                {
                    _logger.Log(LogLevel.Error, "GetExecutablePathOfService hasSpace parse error path=" + servicePath);
                    serviceExecutablePath = string.Empty;
                }
            }
            else
            {
                _logger.Log(LogLevel.Verbose, "GetExecutablePathOfService exe3 service Name=" + serviceName + " Path=" + servicePath);
                var hasSystemRootPrefix = servicePath.StartsWith("\\SystemRoot", StringComparison.OrdinalIgnoreCase);
                var startsWithPathPrefix = servicePath.StartsWith("\\??\\", StringComparison.OrdinalIgnoreCase);
                var startsWithSystem32 = servicePath.StartsWith("system32", StringComparison.OrdinalIgnoreCase);

                if (hasSystemRootPrefix)
                {
                    serviceExecutablePath =
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows) +
                        servicePath.Remove(0, "\\SystemRoot".Length);
                }
                else if (startsWithPathPrefix)
                {
                    serviceExecutablePath = servicePath.Remove(0, "\\??\\".Length);
                }
                else if (startsWithSystem32)
                {
                    serviceExecutablePath =
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows) +
                        @"\" +
                        servicePath;
                }
                else
                {
                    serviceExecutablePath = servicePath;
                }
            }

            serviceExecutablePath = RemoveRedundantPathSeparators(serviceExecutablePath);

            return serviceExecutablePath;
        }

        public string RemoveRedundantPathSeparators(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.Contains(@"\\"))
            {
                return path;
            }

            return Regex.Replace(path, @"\\\\+", @"\");
        }

        public string GetDllPathOfServiceFromRegistry(ServiceDetails service)
        {
            if (service == null || string.IsNullOrWhiteSpace(service.serviceName))
            {
                return string.Empty;
            }

            var realServiceName = service.serviceName;
            if (service.serviceType.HasFlag(UserServiceInstance))
            {
                int delimPos = service.serviceName.LastIndexOf('_');
                if (delimPos != -1)
                {
                    realServiceName = service.serviceName.Substring(0, delimPos);
                }
            }

            string serviceDllPath = string.Empty;
            try
            {
                string pathToKey = @"SYSTEM\CurrentControlSet\Services\" + realServiceName + @"\Parameters";

                using (RegistryKey localRegKey = Registry.LocalMachine)
                {
                    using (RegistryKey regKey = localRegKey.OpenSubKey(pathToKey))
                    {
                        if (regKey != null)
                        {
                            serviceDllPath = regKey.GetValue("ServiceDll")?.ToString() ?? string.Empty;
                        }
                    }

                    if (string.IsNullOrEmpty(serviceDllPath))
                    {
                        string backupPathToKey = @"SYSTEM\CurrentControlSet\Services\" + realServiceName;

                        using (RegistryKey regKey = localRegKey.OpenSubKey(backupPathToKey))
                        {
                            if (regKey != null)
                            {
                                serviceDllPath = regKey.GetValue("ServiceDll")?.ToString() ?? string.Empty;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrWhiteSpace(serviceDllPath))
            {
                _logger.Log(LogLevel.Error, "GetDllPathOfServiceFromRegistry SvcHost serviceExecutablePath is empty. service Name=" + service.serviceName + " Path=" + service.imagePath);
            }

            return serviceDllPath;
        }

        public bool IsServiceDll(string dllPath)
        {
            if (string.IsNullOrWhiteSpace(dllPath) ||
                dllPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) == false)
            {
                return false;
            }

            return DllServiceExecutableDict.Contains(dllPath);
        }

        public ServiceScanner(IPolicyConfig policyConfig, ILogService logger, IFileSystemUtils fileSystemUtils, IFileRecordUtils fileRecordUtils, IScmApi scmApi, IHashUtils hashUtils)
        {
            _policyConfig = policyConfig;
            _logger = logger;
            _fileSystemUtils = fileSystemUtils;
            _fileRecordUtils = fileRecordUtils;
            _scmApi = scmApi;
            _hashUtils = hashUtils;
            _serviceListState = new ServiceListState();
            this.DllServiceExecutableDict = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            this.ServiceDict = new Dictionary<string, ServiceDetails>();
            _serviceExeToAppNameData = new List<ServiceLookupData>();
            _serviceWhiteList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string serviceExeToAppNameLookupFilePath;
            Assembly asm = GetType().Assembly;

#if DEBUG
            if (_policyConfig.CurrentPolicy.IxbezaEnvironment)
            {
                serviceExeToAppNameLookupFilePath = Path.Combine(policyConfig.SoftwareInventoryWorkingDirectory, "ServiceToAppname.json");
                if (!File.Exists(serviceExeToAppNameLookupFilePath))
                {
                    serviceExeToAppNameLookupFilePath = Path.Combine(Path.GetDirectoryName(asm.Location), "ServiceToAppname.json");
                }
            }
            else
            {
                serviceExeToAppNameLookupFilePath = Path.Combine(Path.GetDirectoryName(asm.Location), "ServiceToAppname.json");
            }
#else  
            serviceExeToAppNameLookupFilePath = Path.Combine(Path.GetDirectoryName(asm.Location), "ServiceToAppname.json");
#endif

            List<ServiceLookupData> parsedData;

            using (StreamReader r = new StreamReader(serviceExeToAppNameLookupFilePath))
            {
                string jsonContent = r.ReadToEnd();
                parsedData = JsonConvert.DeserializeObject<List<ServiceLookupData>>(jsonContent);
            }

            _serviceExeToAppNameData.AddRange(parsedData);
            _serviceExeToAppNameLookup = InitServiceExeToAppNameLookup(_serviceExeToAppNameData);

            if (_policyConfig.CurrentPolicy.PlatformWindows.WhiteListEnable)
            {
                var whitelistFile = _policyConfig.CurrentPolicy.PlatformWindows.WhiteListFile;
                if (_fileSystemUtils.FileExists(whitelistFile))
                {
                    var json = _fileSystemUtils.FileReadAllText(whitelistFile);
                    var root = JsonConvert.DeserializeObject<WhitelistRoot>(json);

                    if (root.UseRegex)
                    {
                        string pattern = "^(" + string.Join("|", root.WhiteList.ToArray()) + ")$";

                        _fileSystemUtils.TraverseComputer(new List<string>(), curr => {
                            if (Regex.IsMatch(curr, pattern, RegexOptions.IgnoreCase))
                            {
                                _serviceWhiteList.Add(curr);
                            }
                            return true;
                        });
                    }
                    else
                    {
                        foreach (var item in root.WhiteList)
                        {
                            _serviceWhiteList.Add(item);
                        }
                    }
                }
            }
        }

        public bool FindAllServices(IncludeServiceTypes includeServiceTypes)
        {
            bool shouldContinue = true;
            var perfWatch = new Stopwatch();
            perfWatch.Start();

            _logger.Log(LogLevel.Verbose, "FindAllServices Started. ");

            try
            {
                if (_serviceListState.IsReady(includeServiceTypes))
                {
                    _logger.Log(LogLevel.Verbose, "FindAllServices _serviceListState.IsReady");
                }
                else
                {
                    ServiceDict = _scmApi.GetAllServices(includeServiceTypes);

                    foreach (var service in ServiceDict.Values)
                    {
                        if (_policyConfig.ShutdownRequested)
                        {
                            break;
                        }

                        service.executableFile = GetExecutablePathOfService(service);

                        if (string.IsNullOrWhiteSpace(service.executableFile) ||
                            service.executableFile.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) == false ||
                            DllServiceExecutableDict.Contains(service.executableFile))
                        {
                            continue;
                        }

                        DllServiceExecutableDict.Add(service.executableFile);
                    }

                    _serviceListState.Set(includeServiceTypes);
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "FindAllServices exception caught. ex=" + ex.ToString());
            }

            perfWatch.Stop();
            _logger.Log(LogLevel.Verbose, $"FindAllServices Finished in {perfWatch.ElapsedMilliseconds} ms.");

            if (_policyConfig.ShutdownRequested)
            {
                shouldContinue = false;
            }

            return shouldContinue;
        }

        public void ClearServices()
        {
            _serviceListState.Clear();
            ServiceDict.Clear();
            DllServiceExecutableDict.Clear();
        }


        public static string GetPreferredName(ServiceDetails serviceRecord, FileRecord fileRecord)
        {
            if (string.IsNullOrWhiteSpace(serviceRecord?.displayName) == false)
            {
                return serviceRecord.displayName;
            }
            else
            {
                return serviceRecord.serviceName;
            }
        }

        public static string GetPreferredVersion(FileRecord fileRecord)
        {
            if (fileRecord != null && string.IsNullOrWhiteSpace(fileRecord.ProductVersion) == false)
            {
                return fileRecord.ProductVersion;
            }
            else if (fileRecord != null && string.IsNullOrWhiteSpace(fileRecord.Version) == false)
            {
                return fileRecord.Version;
            }
            else
            {
                return string.Empty;
            }
        }

        public static string GetPreferredPublisher(FileRecord fileRecord)
        {
            if (IsAllMicrosoftCerts(fileRecord?.SignInfo?.CertInfos))
            {
                return "Microsoft Corporation";
            }
            else if (fileRecord?.SignInfo?.CertInfos?.Count == 1)
            {
                return fileRecord.SignInfo.CertInfos[0].SubjectName;
            }
            else if ((fileRecord?.SignInfo?.CertInfos?.Count ?? 0) > 1)
            {
                if (fileRecord.SignInfo.CertInfos.Exists(x => IsMicrosoftCert(x) == false))
                {
                    return fileRecord.SignInfo.CertInfos.Find(x => IsMicrosoftCert(x) == false).SubjectName;
                }
            }

            if (string.IsNullOrWhiteSpace(fileRecord?.Company) == false)
            {
                return fileRecord.Company;
            }
            else if (string.IsNullOrWhiteSpace(fileRecord?.Copyright) == false)
            {
                return fileRecord.Copyright;
            }
            else
            {
                return string.Empty;
            }
        }

        public bool ScanServices(IApplicationPayload payload, ref Dictionary<string, SignInfo> cache)
        {
            bool shouldContinue = true;
            var perfWatch = new Stopwatch();
            perfWatch.Start();

            _logger.Log(LogLevel.Info, "Starting ScanServices");

            try
            {
                AddOrUpdateNewServices(payload, this.ServiceDict, cache);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "ScanServices exception caught. ex=" + ex.ToString());
            }

            perfWatch.Stop();
            _logger.Log(LogLevel.Info, $"Finished ScanServices in {perfWatch.ElapsedMilliseconds} ms.");

            if (_policyConfig.ShutdownRequested)
            {
                shouldContinue = false;
            }

            return shouldContinue;
        }

        public bool QuickScanServices(IApplicationPayload payload, IncludeServiceTypes includeServiceTypes, ref Dictionary<string, SignInfo> cache)
        {
            bool shouldContinue = true;
            var perfWatch = new Stopwatch();
            perfWatch.Start();

            _logger.Log(LogLevel.Info, "Starting QuickScanServices");

            try
            {
                FindAllServices(includeServiceTypes);
                FindExistingAndRemovedServices(payload, this.ServiceDict);
                AddOrUpdateNewServices(payload, this.ServiceDict, cache);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "QuickScanServices exception caught. ex=" + ex.ToString());
            }

            perfWatch.Stop();
            _logger.Log(LogLevel.Info, $"Finished QuickScanServices in {perfWatch.ElapsedMilliseconds} ms.");

            if (_policyConfig.ShutdownRequested)
            {
                shouldContinue = false;
            }

            return shouldContinue;
        }


        public bool FindExistingAndRemovedServices(IApplicationPayload payload, Dictionary<string, ServiceDetails> serviceDict)
        {
            bool shouldContinue = true;

            // Track services found and not found.
            List<Application> appList = payload.Applications.FindAll(
                x => x?.QuickScanFound == true ||
                    x?.Evidence?.Service?.ServiceNames?.Count > 0 &&
                    x?.Evidence?.FileSystem?.Files?.Exists(y => y?.ServiceDetails?.Count > 0) == true
                    );

            int count = 0;
            foreach (var app in appList)
            {
                if (_policyConfig.ShutdownRequested)
                {
                    break;
                }

                count += 1;

                if (count % _policyConfig.CurrentPolicy.PlatformWindows.WindowsInstallerScanSleepModulus == 0)
                {
                    System.Threading.Thread.Sleep(_policyConfig.ComputeSanitySleep());
                }

                List<string> foundServiceNames = new List<string>();

                if (app?.Evidence?.Service?.ServiceNames?.Count > 0)
                {
                    int notFoundCount = 0;

                    foreach (var serviceName in app.Evidence.Service.ServiceNames)
                    {
                        if (serviceDict.ContainsKey(serviceName))
                        {
                            notFoundCount += 1;
                        }
                        else
                        {
                            foundServiceNames.Add(serviceName);
                        }
                    }

                    if (app?.Evidence?.Service?.ServiceNames?.Count == notFoundCount)
                    {
                        app.QuickScanFound = true;

                        _logger.Log(LogLevel.Debug, "FindExistingAndRemovedServices All services found. app.Name: " + app.Name);
                    }
                    else if (notFoundCount != 0 && app?.Evidence?.Service?.ServiceNames?.Count >= notFoundCount)
                    {
                        app.QuickScanFound = true;
                        app.AddedOrUpdated = true;

                        foreach (var serviceName in foundServiceNames)
                        {
                            app.Evidence.Service.ServiceNames.Remove(serviceName);

                            _logger.Log(LogLevel.Verbose, "FindExistingAndRemovedServices Partial service uninstall. app.Name: " + app.Name + " service: " + serviceName);
                        }
                    }
                    else
                    {
                        _logger.Log(LogLevel.Verbose, "FindExistingAndRemovedServices Service uninstalled. app.Name: " + app.Name);

                        app.QuickScanFound = false;
                        app.Evidence.Service.ServiceNames.Clear();
                        app.Evidence.FileSystem.Files.Clear();
                    }
                }

                var servicesFiles = app?.Evidence?.FileSystem?.Files?.FindAll(a => a?.ServiceDetails?.Count > 0);

                bool isItemRemoved = false;
                if (servicesFiles != null)
                {
                    foreach (var item in servicesFiles)
                    {
                        var serviceNamesEvicence = new List<string>();

                        foreach (var serviceDetail in item.ServiceDetails)
                        {
                            if (!serviceDict.ContainsKey(serviceDetail.serviceName))
                            {
                                isItemRemoved = true;
                                serviceNamesEvicence.Add(serviceDetail.serviceName);
                            }
                        }

                        if (serviceNamesEvicence.Count > 0)
                        {
                            _logger.Log(
                                LogLevel.Verbose, 
                                $"FindExistingAndRemovedServices ServiceDetails removed. app.Name: {app.Name} First uninstalled service serviceName: {serviceNamesEvicence[0]} count: {serviceNamesEvicence.Count}");
                        }

                        foreach (var notFoundService in serviceNamesEvicence)
                        {
                            item.ServiceDetails.RemoveAll(x => string.Compare(x.serviceName, notFoundService, StringComparison.OrdinalIgnoreCase) == 0);
                        }
                    }
                }

                if (isItemRemoved)
                {
                    app.AddedOrUpdated = true;
                }
            }

            if (_policyConfig.ShutdownRequested)
            {
                shouldContinue = false;
            }

            return shouldContinue;
        }

        public List<Application> MatchAppsFromInstallLocation(string serviceExecutablePath, IApplicationPayload payload, Dictionary<string, SignInfo> cache)
        {
            List<Application> appList = new List<Application>();

            if (string.IsNullOrWhiteSpace(serviceExecutablePath))
            {
                return appList;
            }

            var serviceFolder = Path.GetDirectoryName(serviceExecutablePath);
            var shouldSkip = _policyConfig.IsSkipFolder(serviceFolder);

            Application app = null;

            if (shouldSkip == false)
            {
                app = payload?.Applications?.FirstOrDefault(y =>
                    string.IsNullOrWhiteSpace(y.InstallLocation) == false &&
                    _policyConfig.IsSkipFolder(y.InstallLocation) == false &&
                    y.IsVisible &&
                    (serviceFolder.Equals(y.InstallLocation, StringComparison.OrdinalIgnoreCase) ||
                        serviceFolder.IndexOf(y.InstallLocation + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0
                    )
                );

                app = app ?? payload?.Applications?.FirstOrDefault(y =>
                    string.IsNullOrWhiteSpace(y.InstallLocation) == false &&
                    _policyConfig.IsSkipFolder(y.InstallLocation) == false &&
                    y.IsVisible == false &&
                    (serviceFolder.Equals(y.InstallLocation, StringComparison.OrdinalIgnoreCase) ||
                        serviceFolder.IndexOf(y.InstallLocation + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0
                    )
                );
            }

            if (app != null)
            {
                var fileEvidence = new List<string>() { serviceExecutablePath };
                app.Evidence.AddFileSystemEvidence(fileEvidence, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning, _policyConfig.CurrentPolicy.IncludeFileHash);
                appList.Add(app);

                _logger.Log(LogLevel.Debug, "MatchAppsFromInstallLocation adding file evidence. App:" + app.Name + " File:" + serviceExecutablePath);

            }
            return appList;
        }

        public List<Application> MatchAppsFromLookupTable(string serviceExecutablePath, IApplicationPayload payload, Dictionary<string, SignInfo> cache, Dictionary<string, List<ServiceLookupData>> lookupTable)
        {
            List<Application> appList = new List<Application>();
            List<ServiceLookupData> matchedEntries = null;
            var serviceExeFileName = Path.GetFileName(serviceExecutablePath);
            bool found = lookupTable.TryGetValue(serviceExeFileName, out matchedEntries);
            Application ret = null;

            if (found)
            {
                foreach (ServiceLookupData lookupEntry in matchedEntries)
                {
                    var regexMatch = lookupEntry?.RegexList?.FirstOrDefault(regex => Regex.IsMatch(serviceExecutablePath, regex, RegexOptions.IgnoreCase));

                    if (string.IsNullOrEmpty(regexMatch))
                    {
                        continue;
                    }

                    foreach (var appName in lookupEntry.AppNameList)
                    {
                        ret = payload?.Applications?.FirstOrDefault(x => x.IsVisible && (x?.Name.Equals(appName, StringComparison.OrdinalIgnoreCase) ?? false));
                        ret = ret ?? payload?.Applications?.FirstOrDefault(x => !x.IsVisible && (x?.Name.Equals(appName, StringComparison.OrdinalIgnoreCase) ?? false));

                        if (ret != null)
                        {
                            // add software file to our SW Inv evidence.
                            var fileEvidence = new List<string>() { serviceExecutablePath };
                            ret.Evidence.AddFileSystemEvidence(fileEvidence, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning, _policyConfig.CurrentPolicy.IncludeFileHash);

                            appList.Add(ret);

                            _logger.Log(LogLevel.Debug, "MatchAppsFromLookupTable adding file evidence. App:" + ret.Name + " File:" + serviceExecutablePath);

                            break;
                        }
                    }

                    if (ret != null)
                    {
                        break;  // found the software
                    }
                }
            }

            return appList;
        }

        public bool AddOrUpdateNewServices(IApplicationPayload payload, Dictionary<string, ServiceDetails> serviceDict, Dictionary<string, SignInfo> cache)
        {
            bool shouldContinue = true;

            int count = 0;
            foreach (var serviceRecord in serviceDict.Values.OrderBy(x => x.serviceName))
            {
                if (_policyConfig.ShutdownRequested)
                {
                    break;
                }

                count += 1;

                if (count % _policyConfig.CurrentPolicy.PlatformWindows.WindowsInstallerScanSleepModulus == 0)
                {
                    System.Threading.Thread.Sleep(_policyConfig.ComputeSanitySleep());
                }

                var serviceExecutablePath = serviceRecord.executableFile;

                if (string.IsNullOrWhiteSpace(serviceExecutablePath))
                {
                    _logger.Log(LogLevel.Verbose, "AddOrUpdateNewServices Skipping service, no executableFile. serviceName: " + serviceRecord.serviceName);
                    continue;
                }

                if (_policyConfig.ShutdownRequested)
                {
                    break;
                }

                List<Application> appList = payload.Applications.FindAll(x => x?.Evidence?.FileSystem?.Files?.Exists(
                    z => string.Compare(z.Path, serviceExecutablePath, StringComparison.OrdinalIgnoreCase) == 0
                ) == true);

                if (appList.Count == 0)
                {
                    appList = MatchAppsFromInstallLocation(serviceExecutablePath, payload, cache);
                }

                if (appList.Count == 0)
                {
                    appList = MatchAppsFromLookupTable(serviceExecutablePath, payload, cache, this._serviceExeToAppNameLookup);
                }

                if (appList.Count > 0)
                {
                    List<Application> servicesFoundList = appList.FindAll(x => x?.Evidence?.FileSystem?.Files?.Exists(
                        y => {
                            if (string.Compare(y?.Path, serviceExecutablePath, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                return y?.ServiceDetails?.Exists(z => z?.IsMatched(serviceRecord) == true) == false;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    ) == true);

                    foreach (var app in servicesFoundList)
                    {
                        var serviceNamesExist = app?.Evidence?.Service?.ServiceNames?.Count > 0 &&
                            app?.Evidence?.Service?.ServiceNames?.Exists(y => string.Compare(y, serviceRecord.serviceName) == 0) == true;

                        if (app?.Evidence?.Service?.ServiceNames?.Count > 0 && serviceNamesExist == false)
                        {
                            app.Evidence.Service.ServiceNames.Add(serviceRecord.serviceName);
                        }

                        app.AddedOrUpdated = true;

                        var file = app.Evidence.FileSystem.Files.Find(x => string.Compare(x.Path, serviceExecutablePath, StringComparison.OrdinalIgnoreCase) == 0);

                        if (file != null)
                        {
                            _logger.Log(LogLevel.Verbose, "AddOrUpdateNewServices Adding service evidence. app.Name: " + app.Name + " file.Path: " + file.Path + " service.serviceName: " + serviceRecord.serviceName);

                            file.ServiceDetails.Add(serviceRecord);
                        }
                    }
                }
                else if (_policyConfig.CurrentPolicy.PlatformWindows.EnableRegisterUnassociatedService)
                {
                    FileRecord record = _fileRecordUtils.GetFileRecord(serviceExecutablePath.ToLower(), true);

                    SignInfo signInfo = _fileRecordUtils.GetCertificateInfo(record, ref cache);

                    if (signInfo != null)
                    {
                        record.SignInfo = signInfo;
                    }

                    // if there was no error getting the FileRecord
                    if (record.Created != DateTime.MinValue)
                    {
                        bool isImportant = this.IsImportantService(record);

                        record.ServiceDetails.Add(serviceRecord);

                        if (!_policyConfig.CurrentPolicy.EnableAppSigning)
                        {
                            record.SignInfo = new SignInfo();
                        }

                        if (!_policyConfig.CurrentPolicy.IncludeFileHash)
                        {
                            record.Sha256 = null;
                        }

                        var app = new Application(_logger, _hashUtils, _fileRecordUtils)
                        {
                            Name = GetPreferredName(serviceRecord, record),
                            Version = GetPreferredVersion(record),
                            Publisher = GetPreferredPublisher(record),
                            LanguageId = string.Empty,
                            Major = string.Empty,
                            Minor = string.Empty,
                            HelpLink = string.Empty,
                            InstallSource = string.Empty,
                            VersionNumeric = -1,
                            IsVisible = isImportant
                        };

                        app.Evidence.Service.ServiceNames.Add(serviceRecord.serviceName);

                        app.Evidence.FileSystem.Files.Add(record);
                        app.AddedOrUpdated = true;
                        app.QuickScanFound = false;
                        app.LastModifiedUtc = record.Modified;

                        var installLocation = Path.GetDirectoryName(serviceExecutablePath);

                        if (_policyConfig.IsSkipFolder(installLocation) == false)
                        {
                            app.InstallLocation = installLocation;

                            var filenames = _fileSystemUtils.EnumerateFiles(app.InstallLocation, false, new string[] { "*.exe", "*.com" });

                            app.Evidence.AddFileSystemEvidence(filenames, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning, _policyConfig.CurrentPolicy.IncludeFileHash);
                        }
                        else
                        {
                            app.InstallLocation = string.Empty;
                        }

                        payload.Applications.Add(app);

                        _logger.Log(LogLevel.Verbose, $"AddOrUpdateNewServices Adding new app. app.Name: {app.Name} service.serviceName: {serviceRecord.serviceName} isVisible: {isImportant}");
                    }
                    System.Threading.Thread.Sleep(_policyConfig.ComputeSanitySleep());
                }
            }

            if (_policyConfig.ShutdownRequested)
            {
                shouldContinue = false;
            }

            return shouldContinue;
        }
    }
}
