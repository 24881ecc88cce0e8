/*
 * Matches the encryption products reported by the encryption parser against the applications in an
 * inventory payload, and sets the matching applications' encryption details and flags.
 * EncryptionChangeScan gets a change-type product list and only sets QuickScanFound on
 * applications whose name or file evidence and stored encryption evidence both agree with a
 * product. ScanAndReportEncryption gets a full-type list through DetectEsProducts and sets each
 * product on the best-matching application. When no application matches, it builds a new
 * application from the product, its service's file times and a publisher looked up by
 * GetEsPublisherFromXml. Both scans pause at a policy-set interval and catch any exception,
 * returning false instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection; 
using System.Text.RegularExpressions;
using System.Threading; 
using System.Xml.Linq;
using Ixbeza.Common;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Takes all of its collaborators through the constructor and keeps no state between calls
    /// other than these references, so each scan works only on the payload and dictionaries passed
    /// in.
    /// </summary>
    public class EncryptionScanner : IEncryptionScanner
    {
        private readonly ILogService _logger;
        private readonly IEncryptionParser _encryptionParser;
        /// <summary>
        /// The hash and file-record helpers are not used directly here; they are only handed to
        /// each Application this class creates.
        /// </summary>
        private readonly IHashUtils _hashUtils;
        private readonly IFileRecordUtils _fileRecordUtils;
        private readonly IOperatingSystemUtils _operatingSystemUtils;

        /// <summary>
        /// Policy supplies the throttling interval and sleep length for the scan loops, plus the
        /// signing and file-hash flags used when file evidence is added to a new application.
        /// </summary>
        private readonly IPolicyConfig _policyConfig;

        public EncryptionScanner(ILogService logger, IEncryptionParser encryptionParser, IHashUtils hashUtils, IFileRecordUtils fileRecordUtils, IOperatingSystemUtils operatingSystemUtils, IPolicyConfig policyConfig)
        {
            _logger = logger;
            _encryptionParser = encryptionParser;
            _hashUtils = hashUtils;
            _fileRecordUtils = fileRecordUtils;
            _operatingSystemUtils = operatingSystemUtils;
            _policyConfig = policyConfig;
        }

        /// <summary>
        /// Marks applications already linked to a detected product, and never adds or reassigns
        /// anything. Returns true when the parser reports no products or the loops finish. Returns
        /// false if anything throws, and any QuickScanFound flags set before the failure stay set.
        /// </summary>
        public bool EncryptionChangeScan(IApplicationPayload payload)
        {
            bool returnValue = true;
            try
            {
                // The WOW64 flag tells the parser whether the process runs as 32-bit on a 64-bit
                // system, and ScanTypes.Change selects the change-scan variant of detection.
                List<EsProduct> installedProducts = _encryptionParser.GetAllEncryptionProduct(_operatingSystemUtils.IsWow64(), ScanTypes.Change);
                if (installedProducts.Count == 0)
                {
                    return returnValue;
                }
                // The counter runs across every application-product pair, not per application.
                // With a modulus of 50, 3 applications and 40 products give 120 pairs, so the
                // thread sleeps after pairs 50 and 100.
                var iteration = 0;
                foreach (var currentApp in payload.Applications)
                {
                    foreach (EsProduct product in installedProducts)
                    {
                        iteration++;
                        // A modulus of zero makes the remainder operation throw, which the catch
                        // below turns into a false return.
                        if (iteration % _policyConfig.CurrentPolicy.PlatformWindows.WindowsInstallerScanSleepModulus == 0) Thread.Sleep(_policyConfig.ComputeSanitySleep());
                        // Products with no name, or with names over 1024 characters, are skipped
                        // for every application. The warning is logged again on each pass of the
                        // outer loop.
                        if (string.IsNullOrEmpty(product.Name))
                        {
                            _logger.Log(LogLevel.W, $"EncryptionChangeScan: Excluding product at index {installedProducts.IndexOf(product)} due to empty name.");
                            continue;
                        }
                        if (product.Name.Length > 1024)
                        {
                            _logger.Log(LogLevel.W, $"EncryptionChangeScan: Excluding product at index {installedProducts.IndexOf(product)} due to too long name. {product.Name.Substring(0, 1024)}");
                            continue;
                        }
                        // Any application that has at least one service name is treated as
                        // service-evidenced. Because that short-circuits both checks below, such
                        // an application can never be matched to a product here.
                        bool isServiceMatched = currentApp?.Evidence?.Service?.ServiceNames?.Count > 0;
                        // The name comparison is case-insensitive and requires the whole string to
                        // match, so "Foo" does not match "Foo 2".
                        bool isAppNameMatched = !isServiceMatched && !string.IsNullOrEmpty(product?.Name) && string.Equals(currentApp?.Name, product.Name, StringComparison.OrdinalIgnoreCase);
                        // File evidence is consulted only when neither of the earlier checks
                        // fired. The call dereferences Evidence.FileSystem without null checks, so
                        // a missing value raises an exception that ends the whole scan through the
                        // catch.
                        bool isFileEvidenceMatched = !isAppNameMatched && !isServiceMatched && IsFileEvidenceMatchChangescan(product.PathNames, currentApp.Evidence.FileSystem.Files);
                        
                        // A name or file match alone is not enough. The application must also
                        // already hold encryption evidence whose kind and value equal what the
                        // product was detected by.
                        if (
                            (isAppNameMatched ||
                             isFileEvidenceMatched
                            )
                            && currentApp.Evidence != null
                            && currentApp.Evidence.Encryption != null
                            && isEncryptionEvidenceMatch(currentApp, product)
                            )
                        {
                            _logger.Log(LogLevel.D, "EncryptionChangeScan: ES product " + product.Name + " is already associated with existing app " + currentApp.Id + ".");

                            // This flag is the only change this scan makes to an application; its
                            // Encryption property is left as it was.
                            currentApp.QuickScanFound = true;
                        }
                    }
                }
                _logger.Log(LogLevel.D, $"EncryptionChangeScan: Finish checking all {installedProducts.Count} ES apps.");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, with the method name taken by reflection,
                // so the stack trace is not recorded.
                _logger.Log(LogLevel.E, $"{MethodBase.GetCurrentMethod().Name}: Exception: {ex.Message}");
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Returns true as soon as any product path equals some record's Path, compared
        /// case-insensitively. A null or empty list on either side gives false, and records whose
        /// Path is null never match.
        /// </summary>
        public bool IsFileEvidenceMatchFullscan(List<string> pathNames, List<FileRecord> fileRecordList)
        {
            bool isFileEvidenceMatched = false;
            
            if (pathNames?.Count > 0 && fileRecordList?.Count > 0)
            {
                foreach (string path in pathNames)
                {
                    // This is a linear search per path, so the cost grows with the number of paths
                    // times the number of records.
                    var fileRecord = fileRecordList?.FirstOrDefault(x => (x.Path?.Equals(path, StringComparison.OrdinalIgnoreCase) ?? false));
                    isFileEvidenceMatched = fileRecord != null;
                    if (isFileEvidenceMatched)
                    {
                        _logger.Log(LogLevel.D, "IsFileEvidenceMatchFullscan: Matched path: " + path);
                        break;
                    }
                }
            }
            return isFileEvidenceMatched;
        }
        /// <summary>
        /// Works like IsFileEvidenceMatchFullscan except that each product path is first shortened
        /// to 1024 characters from the middle. This lets long paths still match records that were
        /// stored in shortened form.
        /// </summary>
        public bool IsFileEvidenceMatchChangescan(List<string> pathNames, List<FileRecord> fileRecordList)
        {
            bool isFileEvidenceMatched = false;
            
            if (pathNames?.Count > 0 && fileRecordList?.Count > 0)
            {
                foreach (string path in pathNames)
                {
                    // The truncation runs inside the lambda, so it is recomputed for every record
                    // compared. A path of 1024 characters or fewer is compared as it stands.
                    var fileRecord = fileRecordList?.FirstOrDefault(x => (x.Path?.Equals(MaxStringLengthConverter.Truncate(path, 1024, TruncateType.Middle), StringComparison.OrdinalIgnoreCase) ?? false));
                    isFileEvidenceMatched = fileRecord != null;
                    if (isFileEvidenceMatched)
                    {
                        _logger.Log(LogLevel.D, "IsFileEvidenceMatchChangescan: Matched path: " + path);
                        break;
                    }
                }
            }
            return isFileEvidenceMatched;
        }

        /// <summary>
        /// For each detected product, it picks applications by name or file evidence. Applications
        /// that also match on encryption evidence get the product directly; otherwise the best
        /// candidate gets it, or a new application is appended to payload.Applications. The cache
        /// is passed by reference into file-evidence gathering, and ServiceDict supplies the
        /// executable path used for the new application's dates.
        /// </summary>
        public bool ScanAndReportEncryption(IApplicationPayload payload, Dictionary<string, SignInfo> cache, Dictionary<string, ServiceDetails> ServiceDict)
        {
            bool returnValue = true;
            var installedProducts = new List<EsProduct>();
            try
            {
                // When no products are detected this still returns true, leaving the payload
                // untouched.
                if (!DetectEsProducts(out installedProducts))
                {
                    return returnValue;
                }

                // Products form the outer loop here, the reverse of the change scan, so
                // applications added for one product are seen by the inner loop of every later
                // product.
                foreach (var product in installedProducts)
                {
                    if (string.IsNullOrEmpty(product.Name))
                    {
                        _logger.Log(LogLevel.W, $"ScanAndReportEncryption: Excluding product at index {installedProducts.IndexOf(product)} due to empty name.");
                        continue;
                    }
                    if (product.Name.Length > 1024)
                    {
                        _logger.Log(LogLevel.W, $"ScanAndReportEncryption: Excluding product at index {installedProducts.IndexOf(product)} due to too long name. {product.Name.Substring(0, 1024)}");
                        continue;
                    }
                    // The flag records whether any application matched on encryption evidence. The
                    // list gathers name or file candidates for the fallback assignment below.
                    bool isEncryptionProductMatched = false;
                    List<Application> listOfMatchedApps = new List<Application>();

                    // The counter resets for each product, so throttling here counts applications
                    // per product rather than all pairs.
                    var iteration = 0;
                    foreach (var currentApp in payload.Applications)
                    {
                        iteration++;
                        if (iteration % _policyConfig.CurrentPolicy.PlatformWindows.WindowsInstallerScanSleepModulus == 0) Thread.Sleep(_policyConfig.ComputeSanitySleep());
                        // As in the change scan, an application with any service name is excluded
                        // from both name and file matching and so never becomes a candidate.
                        bool isServiceMatched = currentApp?.Evidence?.Service?.ServiceNames?.Count > 0;
                        bool isAppNameMatched = !isServiceMatched && !string.IsNullOrEmpty(product?.Name) && string.Equals(currentApp?.Name, product.Name, StringComparison.OrdinalIgnoreCase);
                        bool isFileEvidenceMatched = !isAppNameMatched && !isServiceMatched && IsFileEvidenceMatchFullscan(product.PathNames, currentApp.Evidence.FileSystem.Files);
                        // Candidates are collected whether or not their encryption evidence
                        // agrees; they are used only when no application matched on that evidence.
                        if (isAppNameMatched || isFileEvidenceMatched ) {
                            listOfMatchedApps.Add(currentApp);
                        }

                        // Every application that meets all these conditions is updated and
                        // flagged, not just the first one, since the loop does not stop after a
                        // match.
                        if (
                            (isAppNameMatched ||
                             isFileEvidenceMatched 
                            )
                            && currentApp.Evidence != null
                            && currentApp.Evidence.Encryption != null
                            && isEncryptionEvidenceMatch(currentApp, product)
                            )
                        {
                            _logger.Log(LogLevel.D, "ScanAndReportEncryption: ES product " + product.Name + " is already associated with existing app " + currentApp.Id + ".");

                            /** update the first matched app with details **/
                            currentApp.QuickScanFound = true;
                            // Assigning the product here replaces whatever encryption details the
                            // application held before.
                            currentApp.Encryption = product;
                            isEncryptionProductMatched = true;
                        }
                    }

                    // The fallback runs only when no application had matching encryption evidence;
                    // in that case none of the candidates has been changed yet.
                    if (!isEncryptionProductMatched)
                    {
                        // Ordering by the negated IsVisible puts visible applications first,
                        // because false sorts before true. Ties are then broken by Name with the
                        // default string comparer. For candidates B (hidden), C (visible) and A
                        // (visible), the order becomes A, C, B.
                        if (listOfMatchedApps.Count > 1)
                        {
                            _logger.Log(LogLevel.W, "ScanAndReportEncryption: ES product " + product.Name + " matches more than 1 existing app, associating AV by IsVisible=true, then by lexicographical order");

                            listOfMatchedApps = listOfMatchedApps
                                .OrderBy(b => !b.IsVisible)
                                .ThenBy(a => a.Name)
                                .ToList();
                        }
                        // With no candidate at all, a new application is built. Its install and
                        // modification times stay at the default DateTime unless a service
                        // executable path is found.
                        if (listOfMatchedApps.Count == 0)
                        {
                            _logger.Log(LogLevel.D, "ScanAndReportEncryption: ES product " + product.Name + " cannot be associated with any existing app, creating new app object.");

                            DateTime createDt = new DateTime();
                            DateTime lastModDt = new DateTime();

                            // The product's detected value is used as the service name key. A
                            // missing entry gives null, which skips the file-time lookup.
                            ServiceDetails matchedService = GetServiceDetails(product.DetectedValue, ServiceDict);
                            if (matchedService?.executableFile != null)
                            {                                
                                string matchedServicePath = matchedService.executableFile;
                                // A 32-bit process on 64-bit Windows is redirected from System32
                                // to SysWOW64. Rewriting the path to Sysnative,
                                // case-insensitively, reads the real 64-bit file instead. Every
                                // occurrence of "system32" in the path is replaced.
                                if (_operatingSystemUtils.IsWow64())
                                {
                                    matchedServicePath = Regex.Replace(matchedServicePath, "system32", "Sysnative", RegexOptions.IgnoreCase);
                                }
                                // These calls read times from the service executable on disk; an
                                // I/O failure here ends the whole scan through the catch.
                                createDt = File.GetCreationTimeUtc(matchedServicePath);
                                lastModDt = File.GetLastWriteTimeUtc(matchedServicePath);
                            }                           

                            // The new application is marked visible and already found, with empty
                            // strings for fields the product does not supply.
                            Application newApp = new Application(_logger, _hashUtils, _fileRecordUtils) { Name = product.Name, Version = product.Ver, InstallDate = createDt, InstallLocation = "", Major = "", Minor = "", LanguageId = "", HelpLink = "", Encryption = product, IsVisible = true, QuickScanFound = true, LastModifiedUtc = lastModDt };
                            // The product's detection kind and value become the application's
                            // encryption evidence. This lets a later run match it through
                            // isEncryptionEvidenceMatch.
                            newApp.Evidence.AddEncryptionEvidence(product.DetectedBy, product.DetectedValue);
                            // File evidence is built from the product's paths, with signing and
                            // file hashing controlled by the current policy and results shared
                            // through the cache.
                            newApp.Evidence.AddFileSystemEvidence(product.PathNames, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning, _policyConfig.CurrentPolicy.IncludeFileHash);
                            // The publisher comes from the built-in vendor table by substring
                            // match on the product name, and is empty when nothing matches.
                            newApp.Publisher = GetEsPublisherFromXml(product.Name);
                            // Appending while looping over products, not applications, is allowed
                            // here and makes the new entry visible to later products.
                            payload.Applications.Add(newApp);
                        }
                        else
                        {
                            // Only the top-ranked candidate is updated and made visible. Its
                            // QuickScanFound flag is not set on this path.
                            listOfMatchedApps[0].Encryption = product;
                            listOfMatchedApps[0].IsVisible = true;
                            _logger.Log(LogLevel.D, "ScanAndReportEncryption: ES product " + product.Name + " is associated with existing app " + listOfMatchedApps[0].Id + " (" + listOfMatchedApps[0].Name + ").");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.E, $"{MethodBase.GetCurrentMethod().Name}: Exception: {ex.Message}");
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns false when the full scan finds no products, and in that case the finish message
        /// and timing are not logged. The out list is assigned either way.
        /// </summary>
        private bool DetectEsProducts(out List<EsProduct> installedProducts)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            _logger.Log(LogLevel.I, $"Starting encryption scan");

            // ScanTypes.Full asks for the full detection variant, unlike the change scan above.
            installedProducts = _encryptionParser.GetAllEncryptionProduct(_operatingSystemUtils.IsWow64(), ScanTypes.Full);
            if (installedProducts.Count == 0)
            {
                return false;
            }

            // The stopwatch covers only the parser call.
            stopWatch.Stop();

            _logger.Log(LogLevel.I, $"Finished encryption scan in {stopWatch.ElapsedMilliseconds} ms. ES product count: {installedProducts.Count}");

            return true;
        }

        /// <summary>
        /// Scans the dictionary linearly for an exact, case-sensitive key match instead of using a
        /// keyed lookup. A missing key gives the default pair, whose Value is null. A null
        /// dictionary throws, and the caller's catch handles it.
        /// </summary>
        private ServiceDetails GetServiceDetails(string serviceName, Dictionary<string, ServiceDetails> ServiceDict)
        {
            return ServiceDict.FirstOrDefault(s => s.Key == serviceName).Value;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the null check on a guards only the WMI
        /// clause. The other three clauses dereference a.Evidence.Encryption directly, so callers
        /// check Evidence and Encryption for null first. DetectedBy picks which single evidence
        /// kind is compared. Both that kind and the value use case-sensitive ordinal equality, so
        /// "WMI" would not match "wmi".
        /// </summary>
        private bool isEncryptionEvidenceMatch( Application a, EsProduct product)
        {            
            // Scenario: match evidence from wmi, service, process or device
            return a != null &&
                (a.Evidence?.Encryption?.Wmi != null && product.DetectedBy == "wmi" && a.Evidence.Encryption.Wmi == product.DetectedValue)
                ||
                (a.Evidence.Encryption.Process != null && product.DetectedBy == "process" && a.Evidence.Encryption.Process == product.DetectedValue)
                ||
                (a.Evidence.Encryption.Service != null && product.DetectedBy == "service" && a.Evidence.Encryption.Service == product.DetectedValue)
                ||
                (a.Evidence.Encryption.Device != null && product.DetectedBy == "device" && a.Evidence.Encryption.Device == product.DetectedValue);
        }

        /// <summary>
        /// Maps a product name to a vendor name using an embedded table. A null, empty or
        /// whitespace name returns an empty string without parsing or logging.
        /// </summary>
        public string GetEsPublisherFromXml(string productName)
        {
            if (string.IsNullOrWhiteSpace(productName))
            {
                return string.Empty;
            }
            var esPublisher = "";

            // The table is parsed anew on every call. All product elements are flattened in
            // document order, and the first one whose name attribute occurs anywhere in
            // productName, ignoring case, wins; the version attribute is not checked. If an entry
            // 'Foo' is listed before 'Foo Bar', then 'Foo Bar 2' resolves to Foo's vendor. The
            // product's grandparent, through the products element, is taken as the vendor element.
            XElement productXML =
                XDocument.Parse(
                    @"<EncryptionVendors>
                                            <EncryptionVendor name='PGP Corporation'>
                                                <products>
                                                    <product name='PGP Desktop' version='9.' action='PGP9.10'/>
                                                    <product name='PGP Desktop' version='10.' action='PGP10.1'/>
                                                    <product name='PGP' version='9.' action='PGP9.10'/>
                                                    <product name='Symantec Encryption' version='10.' action='PGP10.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='TrueCrypt Foundation'>
                                                <products>
                                                    <product name='TrueCrypt' version='6.' action='TrueCrypt6.1'/>
                                                    <product name='TrueCrypt' version='7.' action='TrueCrypt6.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='McAfee Inc.'>
                                                <products>
                                                    <product name='McAfee Endpoint Encryption' version='5.' action='McAfee5.2.6'/>
                                                    <product name='McAfee Endpoint Encryption' version='6.' action='McAfee6.1'/>
                                                    <product name='McAfee Endpoint Encryption' version='7.' action='McAfee6.1'/>
                                                    <product name='McAfee Drive' version='7.' action='McAfee6.1'/>
                                                    <product name='McAfee' version='7.' action='McAfee6.1'/>
                                                    <product name='HP Drive Encryption' version='6.' action='McAfee6.1'/>
                                                    <product name='HP Drive Encryption' version='7.' action='McAfee6.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Trellix Inc.'>
                                                <products>
                                                    <product name='Trellix Drive Encryption' version='8.' action='Trellix8'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Check Point Software Technologies Inc.'>
                                                <products>
                                                    <product name='Pointsec for PC' version='6.' action='PointSec6.3'/>
                                                    <product name='Check Point Full Disk Encryption' version='7.' action='PointSec6.3'/>
                                                    <product name='Check Point Full Disk Encryption' version='8' action='CheckPoint8'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Utimaco Safeware AG'>
                                                <products>
                                                    <product name='SafeGuard(R) Device Encryption' version='5.' action='SafeGuard5.5'/>
                                                    <product name='SafeGuard(R) Device Encryption' version='6.' action='SafeGuard5.5'/>
                                                    <product name='SafeGuard(R) Device Encryption' version='7.' action='SafeGuard5.5'/>
                                                    <product name='Sophos SafeGuard' version='7.' action='SafeGuard5.5'/>
                                                    <product name='Sophos SafeGuard' version='8.' action='SafeGuard5.5'/>
                                                    <product name='SafeGuard Easy' version='4.' action='SafeGuardEasy4'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='SecureDoc(c) WinMagic Inc.'>
                                                <products>
                                                    <product name='SecureDoc Disk Encryption' version='5.' action='SecureDoc5.1'/>
                                                    <product name='SecureDoc Disk Encryption' version='6.' action='SecureDoc5.1'/>
                                                    <product name='SecureDoc Disk Encryption' version='7.' action='SecureDoc5.1'/>
                                                    <product name='SecureDoc Disk Encryption' version='8.' action='SecureDoc5.1'/>
                                                    <product name='SecureDoc Disk Encryption' version='9.' action='SecureDoc5.1'/>
                                                    <product name='HP Drive Encryption' version='8.' action='SecureDoc5.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Microsoft Corporation'>
                                                <products>
                                                    <product name='BitLocker Drive Encryption' version='6.' action='Bitlocker6.1'/>
                                                    <product name='BitLocker Drive Encryption' version='10.' action='Bitlocker6.1'/>
                                                    <product name='Device Encryption'          version='10.' action='Bitlocker6.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='GuardianEdge Technologies'>
                                                <products>
                                                    <product name='GuardianEdge Hard Disk' version='8.' action='GuardianEdge8.6'/>
                                                    <product name='GuardianEdge Hard Disk' version='9.' action='GuardianEdge8.6'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='BeCrypt Limited'>
                                                <products>
                                                    <product name='BeCrypt DISK Protect' version='5.' action='DISKProtect5.0'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='CREDANT Technologies'>
                                                <products>
                                                    <product name='DataArmor' version='3.' action='DataArmor3.0'/>
                                                    <product name='Credant Full Volume Encryption' version='8.' action='CredantFVE7.0'/>                                                    
                                                    <product name='Credant Full Volume Encryption' version='7.' action='CredantFVE7.0'/>
                                                    <product name='Credant Full Volume Encryption' version='6.' action='CredantFVE7.0'/>
                                                    <product name='Credant Mobile Guardian' version='6.' action='CMG6'/>
                                                    <product name='Credant Mobile Guardian' version='5.' action='CMG6'/>
                                                    <product name='Credant Mobile Guardian' version='7.' action='CMG6'/>
                                                    <product name='Credant Mobile Guardian' version='8.' action='CMG6'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Symantec Corporation'>
                                                <products>
                                                    <product name='Symantec Endpoint Encryption' version='8.' action='SymantecEE8'/>
                                                    <product name='Symantec Endpoint Encryption' version='11.' action='SymantecEE8'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Ixbeza Software Corporation'>
                                                <products>
                                                    <product name='Ixbeza Secure Drive' version='7.' action='IxbezaSD7'/>
                                                    <product name='Ixbeza Secure Drive' version='8.' action='IxbezaSD7'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Wave Systems Corporation'>
                                                <products>
                                                    <product name='Trusted Drive Manager' version='4.' action='WaveTDM4'/>
                                                    <product name='Trusted Drive Manager' version='5.' action='WaveTDM4'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Trend Micro'>
                                                <products>
                                                    <product name='Trend Micro Full Disk Encryption' version='3.' action='TMFDE3'/>
                                                    <product name='Trend Micro Full Disk Encryption' version='5.' action='TMFDE3'/>
                                                    <product name='Trend Micro Full Disk Encryption Management For Bitlocker' version='6.' action='NoEspData'/>                                                    
                                                    <product name='Trend Micro Full Disk Encryption' version='6.' action='TMFDE3'/>
                                                    <product name='Full Disk Encryption Management for Microsoft BitLocker' version='6.' action='NoEspData'/> 
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='SafeBoot International'>
                                                <products>
                                                    <product name='SafeBoot Device Encryption' version='4.' action='SB4'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='SECUDE AG'>
                                                <products>
                                                    <product name='FinallySecure' version='9.' action='FS9'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='SecurStar GmbH'>
                                                <products>
                                                    <product name='DriveCrypt Plus Pack' version='1.' action='DCPP1'/>
                                                    <product name='DriveCrypt Plus Pack' version='3.' action='DCPP1'/>
                                                    <product name='DriveCrypt Plus Pack' version='4.' action='DCPP1'/>
                                                    <product name='DriveCrypt Plus Pack' version='5.' action='DCPP1'/>
                                                    <product name='DriveCrypt' version='5.' action='DC5'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='DESLock Ltd'>
                                                <products>
                                                    <product name='DESlock+' version='4.' action='DESL4'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Kaspersky Lab'>
                                                <products>
                                                    <product name='Kaspersky' version='10.' action='KL10'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='CenterTools Software GmbH'>
                                                <products>
                                                    <product name='CenterTools DriveLock' version='7.' action='CTDL7'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='IDRIX'>
                                                <products>
                                                    <product name='VeraCrypt' version='1.' action='TrueCrypt6.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Hitachi Solutions'>
                                                <products>
                                                    <product name='HIBUN Data Encryption' version='11.' action='HIBUN11'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='DiskCryptor'>
                                                <products>
                                                    <product name='DiskCryptor' version='0.' action='DCRYPT'/>
                                                    <product name='DiskCryptor' version='1.' action='DCRYPT'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Dell'>
                                                <products>
                                                    <product name='Dell Encryption' version='8.' action='DELLENC'/>
                                                    <product name='Dell Encryption' version='10.' action='DELLENC'/>
                                                    <product name='Dell Encryption' version='11.' action='DELLENC'/>
                                                </products>
                                            </EncryptionVendor>
                                       </EncryptionVendors>")
                    .Descendants().Where(p => p?.Name?.LocalName == "product").ToList()
                       .FirstOrDefault(x => productName.IndexOf(x.Attribute("name").Value, StringComparison.OrdinalIgnoreCase) >= 0)?.Parent?.Parent;
            
            // The name check confirms the grandparent is a vendor element before its name
            // attribute is read; a missing attribute leaves the publisher null.
            if ( productXML != null)
            {
                if ( productXML?.Name?.LocalName == "EncryptionVendor" )
                {
                    esPublisher = productXML.Attribute("name")?.Value;
                }
            }
            // A null or empty result is normalised to an empty string so callers never receive
            // null, and the miss is logged as a warning.
            if ( string.IsNullOrEmpty(esPublisher) )
            {
                _logger.Log(LogLevel.W, "GetEsPublisherFromXml: Publisher not found for encryption product " +  productName + ".");
                esPublisher = string.Empty;
            }
            else
            {
                _logger.Log(LogLevel.D, "GetEsPublisherFromXml: Publisher " + esPublisher + " found for encryption product " + productName + ".");
            }

            // Returns the vendor's name attribute exactly as written in the table, or an empty
            // string.
            return esPublisher;
        }

    }


}
