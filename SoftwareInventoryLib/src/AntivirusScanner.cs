/*
 * Finds antivirus products that the parser reads from the SecurityCenter WMI namespaces and
 * records each one in an application inventory payload. It either links the product to an existing
 * application or adds a new application record. ScanAndReportAntivirus drives the flow:
 * RunWmiQuery must succeed first, then each product's paths are normalized and every payload
 * application is tested with IsRegexMatch, the full-scan or change-scan path comparison, and plain
 * name equality. One candidate gets the product attached and its evidence filled in by
 * UpdateAppEvidenceFromAvpProduct, several are ranked so the first visible one by name wins, and
 * none leads to a new record built through AddEvidenceForAvApp and GetAvPublisherFromXml. The
 * caller's signing-info cache is passed by reference into every evidence call, so signature
 * lookups are shared across the whole scan.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Keeps only injected collaborators in fields; everything tied to one scan (the payload, the
    /// signing cache, the pacing counter, the candidate lists) lives in parameters or locals, so
    /// one instance can serve repeated scans without carrying results between them.
    /// </summary>
    public class AntivirusScanner : IAntivirusScanner
    {
        /// <summary>
        /// Used only for messages at Trace, Debug, Warn and Error level; no branch in this class
        /// depends on it.
        /// </summary>
        private readonly Ixbeza.Common.ILogService _logger;
        /// <summary>
        /// Consulted only by RunWmiQuery, to decide whether the machine is a Windows Server.
        /// </summary>
        private readonly IUtils _utils;
        /// <summary>
        /// Not used by this class's own logic; it is handed to the Application constructor when a
        /// standalone antivirus record is created.
        /// </summary>
        private readonly Ixbeza.Common.IHashUtils _hashUtils;
        /// <summary>
        /// Supplies directory enumeration for evidence gathering and the existence check that gates
        /// creation of a standalone antivirus record.
        /// </summary>
        private readonly Ixbeza.Common.IFileSystemUtils _fileSystemUtils;
        /// <summary>
        /// Like the hash utilities, only forwarded into newly created Application objects.
        /// </summary>
        private readonly IFileRecordUtils _fileRecordUtils;
        /// <summary>
        /// Source of every policy decision here: which install folders are skipped, whether signing
        /// and file hashes are collected, how often the app loop sleeps and for how long.
        /// </summary>
        private readonly IPolicyConfig _policyConfig;
        /// <summary>
        /// Provides the raw product list per WMI namespace and the follow-up detail pass in
        /// RunWmiQuery.
        /// </summary>
        private readonly IAntivirusParser _antivirusParser;
        /// <summary>
        /// Used once per product, to replace the reported executable path with the value returned
        /// by ValidatePath before any matching is done.
        /// </summary>
        private readonly IAvEsUtils _avEsUtils;
        /// <summary>
        /// Asked for the "product", "version" and "company" values that become an application's
        /// file-system metadata.
        /// </summary>
        private IEvidenceMetadataScanner _evidenceMetadataScanner;

        /// <summary>
        ///     Creates a new instance of <see cref="AntivirusScanner" />.
        /// </summary>
        public AntivirusScanner(Ixbeza.Common.ILogService logger, Ixbeza.Common.IHashUtils hashUtils, IUtils utils,
            IAntivirusParser antivirusParser, Ixbeza.Common.IFileSystemUtils fileSystemUtils,
            IFileRecordUtils fileRecordUtils, IPolicyConfig policyConfig, IAvEsUtils avEsUtils, IEvidenceMetadataScanner evidenceMetadataScanner)
        {
            // Stores each dependency exactly as given, with no null checks, so a null argument
            // only shows up as a NullReferenceException when a method that uses it runs.
            _logger = logger;
            _utils = utils;
            _hashUtils = hashUtils;
            _antivirusParser = antivirusParser;
            _fileSystemUtils = fileSystemUtils;
            _fileRecordUtils = fileRecordUtils;
            _policyConfig = policyConfig;
            _avEsUtils = avEsUtils;
            _evidenceMetadataScanner = evidenceMetadataScanner;
        }

        /// <summary>
        ///     Checks whether the supplied pathName matches with the evidence path of any of the apps
        /// </summary>
        /// <param name="pathName"></param>
        /// <param name="fileRecordList"></param>
        /// <returns></returns>
        public bool IsFileEvidenceMatchFullscan(string pathName, List<FileRecord> fileRecordList)
        {
            // Stays false when the path is blank or there are no records, so an empty evidence
            // list can never produce a match.
            var isPathMatched = false;

            // The null-conditional Count yields a null int when the list is null, and null > 0 is
            // false, so a null list falls through without throwing.
            if (!string.IsNullOrWhiteSpace(pathName) && fileRecordList?.Count > 0)
            {
                // FirstOrDefault compared with null acts as an existence test. The comparison is
                // OrdinalIgnoreCase, so "C:\Tools\AV\Ui.exe" matches a record holding
                // "c:\tools\av\UI.EXE", while records whose Path is null count as non-matches
                // through the ?? false instead of throwing.
                isPathMatched = fileRecordList?.FirstOrDefault(x => x.Path?.Equals(pathName, StringComparison.OrdinalIgnoreCase) ?? false) != null;
                if (isPathMatched)
                {
                    // Logged only when a match is found, so trace output lists matching paths
                    // only.
                    _logger.Log(Ixbeza.Common.LogLevel.Trace, $"IsFileEvidenceMatchFullscan: Matched path: {pathName}");
                }
            }

            // Read by ScanAndReportAntivirus only when the scan type is Full.
            return isPathMatched;
        }

        /// <summary>
        /// Checks whether the supplied pathName matches with the evidence path of any of the apps
        /// </summary>
        /// <param name="pathName"></param>
        /// <param name="fileRecordList"></param>
        /// <returns></returns>
        public bool IsFileEvidenceMatchChangeScan(string pathName, List<FileRecord> fileRecordList)
        {
            // Same defaults as the full-scan variant: false for a blank path or an empty or null
            // record list.
            var isPathMatched = false;

            // A null list gives a null Count, and the lifted comparison with 0 is false, so no
            // exception is raised.
            if (!string.IsNullOrWhiteSpace(pathName) && fileRecordList?.Count > 0)
            {
                // Unlike the full-scan variant, the records are compared with the value returned
                // by MaxStringLengthConverter.Truncate for pathName with a 1024 limit and
                // TruncateType.Middle, so a record must hold that form to match. The Truncate call
                // sits inside the lambda and runs again for each record examined until the first
                // match.
                isPathMatched = fileRecordList?.FirstOrDefault(x => x.Path?.Equals(MaxStringLengthConverter.Truncate(pathName, 1024, TruncateType.Middle, ""), StringComparison.OrdinalIgnoreCase) ?? false) != null;
                if (isPathMatched)
                {
                    // Logs the caller's pathName as passed in, not the truncated form used in the
                    // comparison.
                    _logger.Log(Ixbeza.Common.LogLevel.Trace, $"IsFileEvidenceMatchChangeScan: Matched path: {pathName}");
                }
            }

            // Read by ScanAndReportAntivirus only when the scan type is Change.
            return isPathMatched;
        }
        /// <summary>
        /// Returns true only when both the name pattern and the publisher pattern match. A blank
        /// pattern or a blank value makes its side false, so a product with a name pattern but no
        /// publisher pattern never matches through this method. For example, name pattern "suite"
        /// against "My AV Suite" with publisher pattern "^acme" against "ACME Ltd" gives true, but
        /// the same call with an empty publisher gives false.
        /// </summary>
        public bool IsRegexMatch(string namePattern, string productName, string publisherPattern, string publisher)
        {
            // Defaults to false so a missing pattern or a missing product name counts as no match
            // rather than as a wildcard.
            var isNameMatch = false;
            if (!string.IsNullOrWhiteSpace(namePattern) && !string.IsNullOrWhiteSpace(productName))
            {
                // A new Regex is built on every call, once per product and app pair. ECMAScript is
                // a legal option only together with IgnoreCase or Multiline. An invalid pattern
                // makes the constructor throw ArgumentException, which passes through
                // ScanAndReportAntivirus because that method catches nothing.
                var nameMatchRegex = new Regex(namePattern, RegexOptions.ECMAScript | RegexOptions.IgnoreCase);
                // IsMatch is unanchored, so a pattern such as "guard" matches anywhere in "Net
                // Guard Pro" unless the pattern itself uses ^ or $.
                isNameMatch = nameMatchRegex.IsMatch(productName);
                if (isNameMatch)
                {
                    // Logs only the name side; a name match is not enough by itself to make the
                    // method return true.
                    _logger.Log(Ixbeza.Common.LogLevel.Trace, $"IsRegexMatch: namePattern: {namePattern} productName: {productName}");
                }
            }

            // Evaluated even when the name side already failed, so both regexes are built and run
            // on every call where both inputs are present.
            var isPublisherMatch = false;
            // A blank publisher on the application, which is common for unsigned or hand-installed
            // software, makes this side and therefore the whole result false.
            if (!string.IsNullOrWhiteSpace(publisherPattern) && !String.IsNullOrWhiteSpace(publisher))
            {
                // Uses the same option set as the name regex, so case is ignored and ECMAScript
                // character-class rules apply to both patterns.
                var publisherMatchRegex = new Regex(publisherPattern, RegexOptions.ECMAScript | RegexOptions.IgnoreCase);
                // Unanchored like the name test: "corp" matches "Example Corp Ltd".
                isPublisherMatch = publisherMatchRegex.IsMatch(publisher);
                if (isPublisherMatch)
                {
                    _logger.Log(Ixbeza.Common.LogLevel.Trace, $"IsRegexMatch: publisherPattern: {publisherPattern} publisher: {publisher}");
                }
            }

            // Logical AND of the two sides; a product can still match an application through the
            // path and name tests in ScanAndReportAntivirus when this returns false.
            return isNameMatch && isPublisherMatch;
        }
        
        /// <summary>
        /// Called only for applications that ScanAndReportAntivirus has just linked to a product.
        /// It runs three independent steps: fill in install location and directory evidence when
        /// the app has neither, copy the product version when the app has none, and add the
        /// product's reporting executable as file evidence.
        /// </summary>
        public void UpdateAppEvidenceFromAvpProduct(Application app, AVProduct avProduct,
            Dictionary<string, SignInfo> cache)
        {
            // Only an app with no install location and a file evidence list that exists but is
            // empty qualifies. If the Files list is null, ?.Count == 0 compares null with 0 and is
            // false, so this block is skipped.
            if (app != null && avProduct != null && 
                string.IsNullOrEmpty(app.InstallLocation) && app?.Evidence?.FileSystem?.Files?.Count == 0)
            {
                var installPath = !string.IsNullOrEmpty(avProduct?.InstallPath)
                    ? avProduct.InstallPath
                    : Path.GetDirectoryName(avProduct?.ReportingPath);

                // When policy marks the folder as skipped, InstallLocation stays empty and no
                // directory evidence is collected, but the version and reporting-path steps below
                // still run.
                if (!_policyConfig.IsSkipFolder(installPath)) {
                    // The lowercased path is both stored on the app and used for the enumeration
                    // below, so later comparisons see one consistent casing.
                    app.InstallLocation = installPath.ToLower();
                    // Only files matching *.exe or *.com are collected as evidence.
                    var files = _fileSystemUtils.EnumerateFiles(app.InstallLocation, false,
                        new[] { "*.exe", "*.com" });
                    // The cache is passed by reference so signing results gathered here are reused
                    // by every other evidence call in the same scan; the two policy flags decide
                    // whether signing information and file hashes are collected.
                    app.Evidence.AddFileSystemEvidence(files, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning, _policyConfig.CurrentPolicy.IncludeFileHash);
                    // Metadata is built only when evidence produced a file list at all; an empty
                    // list still passes this check.
                    if (app.Evidence.FileSystem.Files != null)
                    {
                        // Traced before the three metadata lookups so a slow lookup can be
                        // attributed to the app in the log.
                        _logger.Log(Ixbeza.Common.LogLevel.Trace, $"UpdateAppEvidenceFromAvpProduct Obtaining evidence metadata for app:" + app.Name + ".");
                        // Three separate lookups on the metadata scanner, for "product", "version"
                        // and "company", are combined into one MetaData entry for the app.
                        app.Evidence.AddFileSystemMetaData(new MetaData(_evidenceMetadataScanner.GetMetadataValue(app, "product"), _evidenceMetadataScanner.GetMetadataValue(app, "version"), _evidenceMetadataScanner.GetMetadataValue(app, "company")));
                    }
                }
            }

            // Runs whether or not the guard above passed, so an app that already had evidence
            // still gains the product's version when it had none of its own.
            if (string.IsNullOrEmpty(app?.Version) && !string.IsNullOrEmpty(avProduct?.Version))
            {
                // Only fills a blank version; an existing app version is never overwritten by the
                // product's.
                app.Version = avProduct.Version;
            }

            // Runs regardless of the earlier steps, so even an app that already had evidence gains
            // the reporting executable as a file record.
            if (!string.IsNullOrWhiteSpace(avProduct?.ReportingPath))
            {
                // Uses the same cache and policy flags as the directory evidence, so a reporting
                // executable already inside the install folder is looked up through the shared
                // cache.
                app.Evidence.AddFileSystemEvidence(new List<string>() { avProduct.ReportingPath }, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning, _policyConfig.CurrentPolicy.IncludeFileHash);
            }
        }

        /// <summary>
        ///     Scan the system to detect any installed antivirus products
        /// </summary>
        /// <param name="payload">Application payload</param>
        /// <param name="cache">Cached signing info for faster scanning</param>
        /// <returns></returns>
        public bool ScanAndReportAntivirus(IApplicationPayload payload, Dictionary<string, SignInfo> cache, ScanTypes scanType)
        {
            // This empty list is replaced by the out argument on the next line; it only satisfies
            // definite assignment.
            var detectedAVProducts = new List<AVProduct>();
            // RunWmiQuery returns false only when an exception was caught. On a Windows Server it
            // returns true with an empty list, so this method then skips the loop and also returns
            // true.
            if (!RunWmiQuery(out detectedAVProducts))
            {
                // A failed query stops the scan before any application in the payload is touched.
                _logger.Log(Ixbeza.Common.LogLevel.Warn, $"ScanAndReportAntivirus: RunWmiQuery failed.");
                // The payload is left exactly as it was given.
                return false;
            }

            // Counts every app visited across all products, not per product. With 3 products and
            // 40 apps it reaches 120, and with a modulus of 50 the scan sleeps after the 50th and
            // the 100th visit.
            var appCounter = 0;

            // Begin matching
            foreach (var product in detectedAVProducts)
            {
                // Products with no reporting executable are dropped before any app is examined, so
                // they never link to or create a record.
                if (string.IsNullOrEmpty(product.ReportingPath))
                {
                    // Logged at Error level because such a product is silently missing from the
                    // payload.
                    _logger.Log(Ixbeza.Common.LogLevel.Error, $"ScanAndReportAntivirus: {product.Name} does not have pathToSignedReportingExe!");
                    continue;
                }

                // A name longer than 1024 characters drops the product entirely; a name of exactly
                // 1024 characters is kept.
                if (product?.Name?.Length > 1024)
                {
                    // Substring keeps only the first 1024 characters so the log line stays
                    // bounded.
                    _logger.Log(Ixbeza.Common.LogLevel.Error, $"ScanAndReportAntivirus: Name is too long. Name:{product.Name.Substring(0, 1024)}");
                    continue;
                }

                // The correct path for an AntiVirus should be installed path or User Interface path
                product.ReportingPath = _avEsUtils.ValidatePath(product.ReportingPath);

                // Derived after ValidatePath, so the fallback folder comes from the validated
                // reporting path rather than the raw WMI value.
                var installPath = !string.IsNullOrEmpty(product.InstallPath)
                    ? product.InstallPath
                    : Path.GetDirectoryName(product.ReportingPath);
                // Path.GetDirectoryName returns null for a root such as "C:\", so a product
                // reporting a root path, with no InstallPath, is dropped here.
                if (string.IsNullOrEmpty(installPath))
                {
                    _logger.Log(Ixbeza.Common.LogLevel.Error, $"ScanAndReportAntivirus: {product.Name} does not have an install path!");
                    continue;
                }

                // TrimEnd strips every trailing backslash, so "C:\Apps\Shield\\" becomes
                // "C:\Apps\Shield". This trimmed value is used only by the new-record branch
                // below.
                installPath = installPath.TrimEnd('\\');

                // Some buggy detection engines like Kaspersky return AV paths that end in a slash.
                // This is inconsistent with the behavior with other detection engines that don't do that.
                // We just remove the slash to acheive consistent behavior.
                // This gets rid of some false positive detections as well as false negatives.

                var matchedAppFound = false;
                // Collects only candidates that are not yet linked to any product; a linked match
                // short-circuits the whole product instead.
                var matchedApps = new List<Application>();
                // payload.Applications is only appended to in the new-record branch, after this
                // loop has ended, so enumeration is never disturbed. Records added for earlier
                // products are visited for later ones.
                foreach (var app in payload.Applications)
                {
                    // The modulus comes from policy and the sleep length from ComputeSanitySleep,
                    // spreading CPU load over long payloads; the counter is pre-incremented, so
                    // the first sleep comes on the modulus-th visit.
                    if(++appCounter % _policyConfig.CurrentPolicy.PlatformWindows.WindowsInstallerScanSleepModulus == 0)
                    {
                        // Blocks the calling thread; the scan has no cancellation path during this
                        // wait.
                        Thread.Sleep(_policyConfig.ComputeSanitySleep());
                    }

                    // Apps with service evidence are never candidates. Any other app becomes a
                    // candidate if at least one test passes: both regexes match, the reporting
                    // path equals a file record under the comparison for the current scan type, or
                    // the product name equals the app name ignoring case. For example, product
                    // "Shield AV" with no regexes matches app "shield av" through the last test.
                    // Any other scan type relies on the regex and name tests alone.
                    if (app?.Evidence?.Service?.ServiceNames?.Count > 0 || (!IsRegexMatch(product?.NameMatchRegex, app?.Name, product?.PublisherMatchRegex, app?.Publisher)
                        && !(scanType == ScanTypes.Full && IsFileEvidenceMatchFullscan(product.ReportingPath, app?.Evidence?.FileSystem?.Files))
                        && !(scanType == ScanTypes.Change && IsFileEvidenceMatchChangeScan(product.ReportingPath, app?.Evidence?.FileSystem?.Files))
                        && (string.IsNullOrWhiteSpace(product.Name) || !string.Equals(product.Name, app?.Name, StringComparison.OrdinalIgnoreCase))))
                        continue;

                    // An app that already carries an Antivirus link means this product is already
                    // represented, so no new link or record is made for it.
                    if (app?.Antivirus != null)
                    {
                        // Logs the app id so repeated detections across scans can be traced to the
                        // same record.
                        _logger.Log(Ixbeza.Common.LogLevel.Trace, $"ScanAndReportAntivirus: AV product {product.Name} is already associated with existing app {app.Id}.");
                        // Marks the existing record as confirmed by this scan without setting
                        // AddedOrUpdated, since nothing on it changes.
                        app.QuickScanFound = true;
                        // Makes the code after the app loop skip the switch for this product.
                        matchedAppFound = true;
                        // Stops at the first linked app, so unlinked candidates already collected
                        // for this product are discarded as well.
                        break;
                    }
                    else
                    {
                        // Unlinked candidates are only collected here; the choice between them is
                        // made after every app has been seen.
                        matchedApps.Add(app);
                    }
                }

                // Skips the switch so a product already linked never creates a duplicate record. A
                // second WMI entry with the same name as a record created earlier in this loop
                // ends here too.
                if (matchedAppFound) continue;

                // C# selects the case by value, not by source order, so the default branch handles
                // two or more candidates even though it appears before case 0.
                switch (matchedApps.Count)
                {
                    case 1:
                        // One combined AV App/Process object is the ideal case
                        matchedApps[0].Antivirus = product;
                        // AddedOrUpdated flags the record as changed by this scan.
                        matchedApps[0].AddedOrUpdated = true;
                        // Evidence is filled in after the link is set; the helper only adds
                        // install-folder evidence when the app had none.
                        UpdateAppEvidenceFromAvpProduct(matchedApps[0], product, cache);
                        // Logs both id and name so the chosen app can be identified in trace
                        // output.
                        _logger.Log(Ixbeza.Common.LogLevel.Trace, $"ScanAndReportAntivirus: AV product {product.Name} is associated with existing app {matchedApps.First().Id} ({matchedApps.First().Name}).");
                        // Only this one app is changed; no new record is created.
                        break;
                    // Reached with two or more unlinked candidates.
                    default:
                        // This is the case for AV products where they have two or more process rows in WMI.
                        _logger.Log(Ixbeza.Common.LogLevel.Error, $"ScanAndReportAntivirus: AV product {product.Name} matches more than 1 existing app, associating AV withfirst isVisible app by lexicographical order");
                        // OrderBy on !IsVisible puts visible apps first because false sorts before
                        // true, then ThenBy orders by Name with the default string comparer.
                        // Hidden "A Agent", visible "Z Console" and visible "B Service" give "B
                        // Service" as the winner.
                        matchedApps = matchedApps.OrderBy(a => !a.IsVisible).ThenBy(b => b.Name).ToList();

                        // Only the winner is linked; the other candidates stay unlinked and can
                        // still match later products.
                        matchedApps[0].Antivirus = product;
                        // Marks only the winning record as changed by this scan.
                        matchedApps[0].AddedOrUpdated = true;
                        // Same evidence update as the single-candidate branch, applied to the
                        // winner only.
                        UpdateAppEvidenceFromAvpProduct(matchedApps[0], product, cache);
                        // No trace line names the winner in this branch; only the earlier Error
                        // line records the ambiguity.
                        break;
                    // Reached when no app matched at all; a new record is made only if the checks
                    // below pass.
                    case 0:
                        // Standalone product, create a new application record
                        if (!_fileSystemUtils.FileExists(product.ReportingPath))
                        {
                            // The reporting file must exist because its creation and last-write
                            // times are read below to date the new record.
                            _logger.Log(Ixbeza.Common.LogLevel.Error, $"ScanAndReportAntivirus: Unable to create AV record for '{product.Name}'. Path does not exist: {product.ReportingPath}");
                            // Leaves the payload unchanged for this product and moves on to the
                            // next one.
                            break;
                        }

                        // Name and Version become the record's identity fields, so a blank in
                        // either blocks creation.
                        if (string.IsNullOrEmpty(product.Name) || string.IsNullOrEmpty(product.Version))
                        {
                            // Logs the reporting path since the name may be the missing value.
                            _logger.Log(Ixbeza.Common.LogLevel.Error, $"ScanAndReportAntivirus: Unable to create AV record for '{product.ReportingPath}' when name '{product.Name}' or version '{product.Version}' is blank.");
                            // Leaves the payload unchanged for this product.
                            break;
                        }

                        // Traced just before the record is built so the log shows which product
                        // produced the new entry.
                        _logger.Log(Ixbeza.Common.LogLevel.Trace, $"ScanAndReportAntivirus: AV product {product.Name} cannot be associated with any existing app, creating new app object.");

                        // The reporting executable's UTC creation time stands in as the install
                        // date of the new record.
                        var created = File.GetCreationTimeUtc(product.ReportingPath);
                        // Its UTC last-write time becomes the record's last-modified value.
                        var modified = File.GetLastWriteTimeUtc(product.ReportingPath);


                        // Stays null when the folder is skipped, so the new record has no install
                        // location.
                        string installLocation = null;

                        // Uses the backslash-trimmed installPath from above, unlike
                        // UpdateAppEvidenceFromAvpProduct, which works from the untrimmed value.
                        if (!_policyConfig.IsSkipFolder(installPath))
                        {
                            // Lowercased for the same casing reason as in
                            // UpdateAppEvidenceFromAvpProduct.
                            installLocation = installPath.ToLower();
                        }

                        // Antivirus is set on creation, so a later product in this scan that
                        // matches this record takes the already-linked branch instead of creating
                        // a second one. Major, Minor, LanguageId and HelpLink are set to empty
                        // strings rather than left unset.
                        var app = new Application(_logger, _hashUtils, _fileRecordUtils)
                        {
                            Name = product.Name,
                            Version = product.Version,
                            InstallDate = created,
                            InstallLocation = installLocation,
                            Major = "",
                            Minor = "",
                            LanguageId = "",
                            HelpLink = "",
                            Antivirus = product,
                            IsVisible = true,
                            AddedOrUpdated = true,
                            LastModifiedUtc = modified
                        };

                        // Must run after InstallLocation is set, because AddEvidenceForAvApp
                        // enumerates the app's InstallLocation.
                        AddEvidenceForAvApp(product.ReportingPath, app, cache);
                        // Publisher comes only from the embedded vendor table and is an empty
                        // string when no entry matches.
                        app.Publisher = GetAvPublisherFromXml(product);
                        // Appended after the app loop for this product has ended, so the
                        // enumeration above is not modified while it runs.
                        payload.Applications.Add(app);
                        // Ends the new-record branch; control returns to the next detected
                        // product.
                        break;
                }

            } // end for each detected product

            // True even when every product was skipped or failed a check; only a failed WMI query
            // returns false.
            return true;
        }

        /// <summary>
        ///     Query installed antivirus products from WMI
        /// </summary>
        /// <param name="detectedAVProducts"></param>
        /// <returns></returns>
        public bool RunWmiQuery(out List<AVProduct> detectedAVProducts)
        {
            // Assigned first so the caller always gets a non-null list, even on the server early
            // return or when the first query throws.
            detectedAVProducts = new List<AVProduct>();
            // Stays true unless an exception is caught below.
            var result = true;

            // One handler covers the server check, both queries and the detail pass.
            try
            {
                // Servers are not scanned at all; no WMI query runs.
                if (_utils.IsWindowsServer())
                {
                    // Logged at Error level, but the method still reports success.
                    _logger.Log(Ixbeza.Common.LogLevel.Error, "Antivirus scanning not supported on servers");
                    // Returns true with the empty list, so ScanAndReportAntivirus treats the
                    // server case as a completed scan that found nothing.
                    return true;
                }

                // Debug line marking the start of the timed part.
                _logger.Log(Ixbeza.Common.LogLevel.Debug, "Starting antivirus scan");
                // The timer covers both namespace queries and the detail pass.
                var timer = new Stopwatch();
                timer.Start();

                // SecurityCenter is queried first; if GetAllAntivirus returned null, the Count
                // below would throw and the handler would report failure.
                detectedAVProducts = _antivirusParser.GetAllAntivirus(@"\root\SecurityCenter");
                // Falls back only when the first namespace returned no products at all; results
                // from the two namespaces are never merged.
                if (detectedAVProducts.Count == 0)
                {
                    // The second result replaces the first list outright.
                    detectedAVProducts = _antivirusParser.GetAllAntivirus(@"\root\SecurityCenter2");
                }

                // The detail pass runs only when at least one product was found.
                if (detectedAVProducts.Count != 0)
                {
                    // Receives the same list instance that is returned to the caller, so whatever
                    // the detail pass does to its products is what the matching loop sees.
                    _antivirusParser.AVProductDetails(detectedAVProducts);
                }

                // Stopped only on the success path; an exception skips the timing log.
                timer.Stop();

                // Reports the final count, taken from whichever namespace supplied it.
                _logger.Log(Ixbeza.Common.LogLevel.Debug, $"Found {detectedAVProducts.Count} AV products in {timer.ElapsedMilliseconds} ms.");
            }
            catch (Exception ex)
            {
                // The full exception, including the stack trace, goes to the log at Warn level.
                _logger.Log(Ixbeza.Common.LogLevel.Warn, $"RunWmiQuery: An exception has occured: {ex}");
                // On failure the out list may still hold products found before the exception, for
                // example when the detail pass throws; ScanAndReportAntivirus discards it when the
                // result is false.
                result = false;
            }

            // True for the server case and for a completed query, even one that found nothing.
            return result;
        }

        /// <summary>
        /// Add all evidence for application with reference to Antivirus installation path.
        /// </summary>
        /// <param name="reportingPath"></param>
        /// <param name="app"></param>
        /// <returns></returns>
        public void AddEvidenceForAvApp(string reportingPath, Application app, Dictionary<string, SignInfo> cache)
        {
            // Reads the app's InstallLocation, which the caller sets before calling; it is null
            // when policy skipped the folder.
            var files = _fileSystemUtils.EnumerateFiles(app.InstallLocation, false,
                new[] { "*.exe", "*.com" });
            // Like the other evidence calls, the shared cache is passed by reference and the
            // signing and hash flags come from the current policy.
            app.Evidence.AddFileSystemEvidence(files, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning, _policyConfig.CurrentPolicy.IncludeFileHash);
            // Antivirus evidence for the reporting path is added before metadata is gathered and
            // before that path is added as a file record.
            app.Evidence.AddAntivirusEvidence(reportingPath);
            // Guards the metadata step only against a missing file list; an empty list still gets
            // metadata.
            if (app.Evidence.FileSystem.Files != null)
            {
                // Traced before the three lookups so slow metadata collection can be attributed to
                // the app.
                _logger.Log(Ixbeza.Common.LogLevel.Trace, $"Obtaining evidence metadata for app:" + app.Name + ".");
                // The same three lookups as in UpdateAppEvidenceFromAvpProduct, giving a new
                // record the same metadata shape as a linked one.
                app.Evidence.AddFileSystemMetaData(new MetaData(_evidenceMetadataScanner.GetMetadataValue(app, "product"), _evidenceMetadataScanner.GetMetadataValue(app, "version"), _evidenceMetadataScanner.GetMetadataValue(app, "company")));
            }

            // The reporting executable is added as a file record after the metadata lookup has
            // run.
            if (!string.IsNullOrWhiteSpace(reportingPath))
            {
                // One-element list because AddFileSystemEvidence takes a collection of paths.
                app.Evidence.AddFileSystemEvidence(new List<string>() { reportingPath }, ref cache, _policyConfig.CurrentPolicy.EnableAppSigning, _policyConfig.CurrentPolicy.IncludeFileHash);
            }
        }

        /// <summary>
        /// Get anti-virus publisher name with anti-virus name from hard coded xml.
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        public string GetAvPublisherFromXml(AVProduct product)
        {
            // Starts empty so an unmatched product yields an empty string.
            var publisher = "";

            // Parsed on every call. The table groups product entries under AVVendor elements; each
            // entry has a name and version and action attributes, but this method reads only the
            // product name and the vendor name, so versions play no part in the result.
            var doc = XDocument.Parse(@"<AVVendors>
                                            <AVVendor name='360 Total Security'>
                                                <products>
                                                    <product name='360 Total Security' minVersion='10' action='TotalSecurity10'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Symantec Corporation'>
                                                <products>
                                                    <product name='Symantec Endpoint Protection' minVersion='11' maxVersion='12' action='SymantecAV10.2.0'/>
                                                    <product name='Symantec Endpoint Protection' minVersion='12' maxVersion='13' action='SymantecAV12'/>
                                                    <product name='Symantec Endpoint Protection' minVersion='14' maxVersion='15' action='SymantecAV12'/>
                                                    <product name='Symantec Endpoint Protection' minVersion='22' action='NAV20'/>
                                                    <product name='Symantec AntiVirus' minVersion='10.1' maxVersion='10.2' action='SymantecAV10.1.5'/>
                                                    <product name='Symantec AntiVirus' minVersion='10.2' maxVersion='10.3' action='SymantecAV10.2.0'/>
                                                    <product name='Norton Internet Security' minVersion='15' maxVersion='17' action='SymantecAV10.1.5'/>
                                                    <product name='Norton Internet Security' minVersion='21' action='NAV20'/>
                                                    <product name='Norton AntiVirus' minVersion='19' action='NAV20'/>
                                                    <product name='Norton 360' minVersion='21' action='NAV20'/>
                                                    <product name='Norton Security' minVersion='21' action='NAV20'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='McAfee, Inc'>
                                                <products>
                                                    <product name='McAfee VirusScan' minVersion='7' maxVersion='8' action='McAfeeVSE8.7.0'/>
                                                    <product name='McAfee VirusScan' minVersion='9' action='McAfeeVSE8.7.0'/>
                                                    <product name='McAfee VirusScan Enterprise' minVersion='8' action='McAfeeVSE8.7.0'/>
                                                    <product name='McAfee Anti-Virus and Anti-Spyware' minVersion='15' maxVersion='16' action='McAfeeVSE8.7.0'/>
                                                    <product name='McAfee Anti-Virus and Anti-Spyware' minVersion='16' action='McAfee16'/>
                                                    <product name='McAfee Security' minVersion='5' action='McAfeeVSE8.7.0'/>                                                    
                                                    <product name='McAfee Endpoint Security' minVersion='10' action='McAfeeEPS10'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Trellix'>
                                                <products>
                                                    <product name='Trellix Endpoint Security' minVersion='10' action='TrellixEPS10'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Sophos Corporation'>
                                                <products>
                                                    <product name='Sophos Anti-Virus' minVersion='7' action='SophosAV7.6'/>
                                                    <product name='Sophos Home' minVersion='10' action='SophosAV7.6'/>
                                                    <product name='Sophos Intercept X' minVersion='3' action='SophosInterceptX'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Kaspersky Lab'>
                                                <products>
                                                    <product name='Kaspersky Anti-Virus' minVersion='6.0.3' maxVersion='6.0.4' action='KasperskyAV6.0.3'/>   
                                                    <product name='Kaspersky Anti-Virus' minVersion='6.0.4' maxVersion='6.0.5' action='KasperskyAV6.0.4'/> 
                                                    <product name='Kaspersky Anti-Virus' minVersion='15.0.1' action='KasperskyAV15.0.1'/> 
                                                    <product name='Kaspersky Internet Security' minVersion='7' maxVersion='8' action='KasperskyAV7.0'/>
                                                    <product name='Kaspersky Internet Security' minVersion='14' maxVersion='15' action='KasperskyES14.0'/>
                                                    <product name='Kaspersky Internet Security' minVersion='15' action='KasperskyES15.0'/>
                                                    <product name='Kaspersky Endpoint Security' minVersion='8' maxVersion='9' action='KasperskyES8.0'/>
                                                    <product name='Kaspersky Endpoint Security' minVersion='10' maxVersion='11' action='KasperskyES10.0'/>
                                                    <product name='Kaspersky Endpoint Security' minVersion='11' action='KasperskyES11.0'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='BitDefender'>
                                                <products>
                                                    <product name='BitDefender Antivirus' minVersion='12' action='BitDefenderAV13.0'/>
                                                    <product name='Bitdefender Endpoint Security' minVersion='6' action='BitDefenderAV13.0'/> 
                                                    <product name='Endpoint Security by Bitdefender' minVersion='5' action='BitDefenderAV13.0'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='CA'>
                                                <products>
                                                    <product name='eTrust ITM' minVersion='8' action='eTrustITM8.1'/>   
                                                    <product name='CA Anti-Virus' minVersion='6' action='CAIS6.0'/>                                         
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Frisk Software'>
                                                <products>
                                                    <product name='F-PROT Antivirus for Windows' minVersion='1' maxVersion='2' action='FPROT6.0'/>    
                                                    <product name='F-PROT Antivirus for Windows' minVersion='6' action='FPROT6.0'/>    
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Panda Security'>
                                                <products>
                                                    <product name='Panda Internet Security' minVersion='13' action='PandaIS15.0'/>
                                                    <product name='Panda Internet Security 2010' minVersion='3' maxVersion='4' action='PandaIS15.0'/>
                                                    <product name='Panda Internet Security 2010' minVersion='11' maxVersion='12' action='PandaIS15.0'/> 
                                                    <product name='Panda Internet Security 2010' minVersion='15' action='PandaIS15.0'/>
                                                    <product name='Panda Internet Security 2013' minVersion='13' action='PandaIS15.0'/>
                                                    <product name='Panda Internet Security 2015' minVersion='4' action='PandaNano4'/>
                                                    <product name='Panda Antivirus Pro' minVersion='13' action='PandaIS15.0'/>
                                                    <product name='Panda Antivirus Pro 2013' minVersion='12' action='PandaIS15.0'/>
                                                    <product name='Panda Antivirus Pro 2015' minVersion='4' action='PandaNano4'/>
                                                    <product name='Panda Cloud' minVersion='2' maxVersion='3' action='PandaNano4'/>
                                                    <product name='Panda Cloud' minVersion='4' action='PandaNano4'/>
                                                    <product name='Panda Endpoint' minVersion='6' action='PandaNano4'/>
                                                    <product name='Panda Free' minVersion='1' action='PandaNano4'/> 
                                                    <product name='Panda Antivirus' minVersion='1' action='PandaNano4'/> 
                                                    <product name='Panda Dome' minVersion='1' action='PandaNano4'/> 
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Microsoft Corporation'>
                                                <products>
                                                    <product name='Microsoft Security Essentials' minVersion='1' action='MSSecEss2.0'/>  
                                                    <product name='Microsoft Forefront Client Security' minVersion='1' action='MSSecEss2.0'/>
                                                    <product name='Microsoft Forefront Endpoint Protection' minVersion='2' action='MSSecEss2.0'/>  
                                                    <product name='System Center 2012 Endpoint Protection' minVersion='2' maxVersion='3' action='MSSecEss2.0'/>
                                                    <product name='System Center 2012 Endpoint Protection' minVersion='4' action='MSSecEss2.0'/>    
                                                    <product name='System Center Endpoint Protection' minVersion='4' action='MSSecEss2.0'/> 
                                                    <product name='Microsoft Intune' minVersion='4' action='MSSecEss2.0'/>
                                                    <product name='Windows Defender' minVersion='4' action='WinDef4.0'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Trend Micro'>
                                                <products>
                                                    <product name='Trend Micro OfficeScan' minVersion='11' action='TrendMicroOS10.0'/>                                  
                                                    <product name='Trend Micro OfficeScan Antivirus' minVersion='8' maxVersion='9' action='TrendMicroOS10.0'/>                                        
                                                    <product name='Trend Micro OfficeScan Antivirus' minVersion='10' action='TrendMicroOS10.0'/> 
                                                    <product name='Trend Micro Apex One Antivirus' minVersion='14' action='TrendMicroAP14.0'/>
                                                    <product name='Trend Micro Antivirus' minVersion='11' action='TrendMicroTitanium6'/>
                                                    <product name='Trend Micro Titanium' minVersion='6' action='TrendMicroTitanium6'/>                                        
                                                    <product name='Trend Micro Titanium Internet Security' minVersion='6' action='TrendMicroTitanium6'/>
                                                    <product name='Trend Micro Client-Server Security Agent AntiVirus' minVersion='7' action='TrendMicroOS10.0'/>
                                                    <product name='Trend Micro Client/Server Security Agent Antivirus' minVersion='19' action='TrendMicroOS10.0'/>
                                                    <product name='Trend Micro Security Agent' minVersion='13' maxVersion='14' action='TrendMicroOS10.0'/>
                                                    <product name='Trend Micro Security Agent' minVersion='19' action='TrendMicroOS10.0'/>
                                                    <product name='Trend Micro Core Protection Module' minVersion='10' action='TrendMicroOS10.0'/>
                                                    <product name='Trend Micro Internet Security' minVersion='12' maxVersion='13' action='TrendMicroIS15'/>
                                                    <product name='Trend Micro Internet Security' minVersion='15' maxVersion='16' action='TrendMicroIS15'/>
                                                    <product name='Trend Micro Internet Security' minVersion='17' action='TrendIS17.5'/>
                                                </products>
                                            </AVVendor>
                                             <AVVendor name='F-Secure'>
                                                <products>
                                                    <product name='F-Secure Client Security' minVersion='7' action='F-SecCS9.0'/>
                                                    <product name='F-Secure Internet Security' minVersion='9' action='F-SecCS9.0'/>
                                                </products>
                                                </AVVendor>
                                             <AVVendor name='Norman'>
                                                <products>
                                                    <product name='Norman Security Suite' minVersion='8' action='Norman8'/>  
                                                    <product name='Norman Virus' minVersion='5' action='Norman8'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Avira'>
                                                <products>
                                                    <product name='Avira Desktop' minVersion='12' action='Avira12'/>  
                                                    <product name='Avira Antivirus' minVersion='15' action='Avira12'/>
                                                    <product name='Avira Security' minVersion='1' action='Avira12'/>
                                                    <product name='AntiVir Desktop' minVersion='9' action='Avira12'/>
                                                </products>
                                            </AVVendor>
                                             <AVVendor name='AVG Technologies'>
                                                <products>
                                                    <product name='AVG CloudCare' minVersion='14' maxVersion='15' action='AVG14'/>
                                                    <product name='AVG CloudCare' minVersion='15' action='AVG15'/>
                                                    <product name='AVG Anti-Virus' minVersion='12' maxVersion='13' action='AVG12'/>  
                                                    <product name='AVG Anti-Virus' minVersion='13' maxVersion='14' action='AVG13'/>
                                                    <product name='AVG Anti-Virus' minVersion='14' maxVersion='15' action='AVG14'/>
                                                    <product name='AVG Anti-Virus' minVersion='15' action='AVG15'/>
                                                    <product name='AVG AntiVirus Free' minVersion='14' maxVersion='15' action='AVG14'/> 
                                                    <product name='AVG AntiVirus Free' minVersion='15' action='AVG15'/> 
                                                    <product name='AVG Internet Security' minVersion='14' maxVersion='15' action='AVG14'/>
                                                    <product name='AVG Internet Security' minVersion='15' maxVersion='16' action='AVG15'/>
                                                    <product name='AVG Internet Security' minVersion='16' action='AVG16'/> 
                                                    <product name='AVG AntiVirus' minVersion='13' maxVersion='14' action='AVG13'/> 
                                                    <product name='AVG AntiVirus' minVersion='14' maxVersion='15' action='AVG14'/>
                                                    <product name='AVG AntiVirus' minVersion='15' maxVersion='16' action='AVG15'/>
                                                    <product name='AVG AntiVirus' minVersion='16' maxVersion='17' action='AVG16'/>
                                                    <product name='AVG Antivirus' minVersion='17' action='avast7'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='ESET'>
                                                <products>
                                                    <product name='ESET NOD32 Antivirus' minVersion='5' action='ESET5'/>      
                                                    <product name='ESET Smart Security' minVersion='4' action='ESET5'/>  
                                                    <product name='ESET Endpoint Security' minVersion='5' action='ESET5'/>   
                                                    <product name='ESET Endpoint Antivirus' minVersion='5' action='ESET5'/>  
                                                    <product name='ESET Security' minVersion='10' action='ESET5'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Avast Software'>
                                                <products>
                                                    <product name='avast! Antivirus' minVersion='7' action='avast7'/>  
                                                    <product name='Avast Antivirus' minVersion='12' maxVersion='13' action='avast7'/>
                                                    <product name='Avast Antivirus' minVersion='17' maxVersion='19' action='avast7'/>
                                                    <product name='Avast Antivirus' minVersion='23' action='avast7'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Faronics'>
                                                <products>
                                                    <product name='Faronics Anti-Virus Engine' minVersion='4' maxVersion='5' action='FAE4'/>  
                                                    <product name='Faronics Anti-Virus Engine' minVersion='6' maxVersion='7' action='FAE4'/>  
                                                    <product name='Faronics Anti-Virus Engine' minVersion='8' action='FAE4'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='LANDesk Software'>
                                                <products>
                                                    <product name='LANDesk Antivirus client' minVersion='9' action='LANDesk9'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Lightspeed Systems'>
                                                <products>
                                                    <product name='Lightspeed Systems Security Agent' minVersion='6' action='LSSSA6'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Webroot Inc'>
                                                <products>
                                                    <product name='Webroot SecureAnywhere' minVersion='8' action='WebRSA8'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Central Command Inc'>
                                                <products>
                                                    <product name='Vexira Antivirus' minVersion='6' action='VexAVP7'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Check Point SOFTWARE TECHNOLOGIES LTD'>
                                                <products>
                                                    <product name='Check Point Endpoint Security' minVersion='7' action='ZA11'/> 
                                                    <product name='ZoneAlarm Antivirus' minVersion='11' action='ZA11'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='G Data Software AG'>
                                                <products>
                                                    <product name='G Data AntiVirus' minVersion='24' action='GDA24'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Fortinet Inc'>
                                                <products>
                                                    <product name='FortiClient AntiVirus' minVersion='5' action='FCAV5'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='K7 Computing'>
                                                <products>
                                                    <product name='K7AntiVirus' minVersion='12' maxVersion='13' action='K7AV'/>  
                                                    <product name='K7AntiVirus' minVersion='14' action='K7AV'/>
                                                    <product name='K7InternetSecurity' minVersion='15' action='K7AV'/>  
                                                    <product name='K7 Endpoint Security' minVersion='15' action='K7AV'/> 
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='BullGuard'>
                                                <products>
                                                    <product name='BullGuard AntiVirus' minVersion='14' action='BGAV'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Thirtyseven4 LLC'>
                                                <products>
                                                    <product name='Thirtyseven4 AntiVirus' minVersion='8' action='374AV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='MicroWorld Software Services Pvt Ltd'>
                                                <products>
                                                    <product name='eScan Internet Security' minVersion='9' action='eScanAV'/>  
                                                    <product name='eScan Anti-Virus' minVersion='9' action='eScanAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Baidu'>
                                                <products>
                                                    <product name='Baidu Antivirus' minVersion='4' action='BaiduAV'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='VIPRE'>
                                                <products>
                                                    <product name='VIPRE' minVersion='4' action='VIPREAV'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='TrustPort'>
                                                <products>
                                                    <product name='TrustPort Antivirus' minVersion='14' action='TPAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='COMODO'>
                                                <products>
                                                    <product name='COMODO Antivirus' minVersion='7' maxVersion='9' action='COMAV'/>           
                                                    <product name='COMODO Antivirus' minVersion='10' action='COMAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='AhnLab Inc'>
                                                <products>
                                                    <product name='AhnLab V3 Internet Security' minVersion='8' action='V3IS80'/>;  
                                                </products>
                                            </AVVendor>
                                          <AVVendor name='Emsisoft GmbH'>
                                                <products>
                                                    <product name='Emsisoft Internet Security' minVersion='9' action='EIS9'/>  
                                                    <product name='Emsisoft Anti-Malware' minVersion='9' action='EIS9'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Scandium Security Inc'>
                                                <products>
                                                    <product name='UnThreat AntiVirus' minVersion='6' action='UAV6'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Total Defense Inc'>
                                                <products>
                                                    <product name='Total Defense Anti-Virus' minVersion='9' action='TDAV9'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Chili Security ApS'>
                                                <products>
                                                    <product name='Chili Antivirus' minVersion='18' action='CHISAV18'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Quick Heal Technologies Ltd'>
                                                <products>
                                                    <product name='Quick Heal Antivirus' minVersion='9' action='QHAV9'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Mega HighTech S.L(Cerber Labs)'>
                                                <products>
                                                    <product name='Cerber Antivirus' minVersion='0' action='CERBERAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='KingSoft'>
                                                <products>
                                                    <product name='Kingsoft Antivirus' minVersion='2012' action='KINGAV'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='My Security Center Ltd'>
                                                <products>
                                                    <product name='MYSecurityCenter Antivirus' minVersion='16' action='MYSCAV18'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Sourcefire Inc'>
                                                <products>
                                                    <product name='Immunet' minVersion='3' action='IMMUNET'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Hauri Inc'>
                                                <products>
                                                    <product name='ViRobot' minVersion='2014' action='VIROBOT'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='iolo technologies LLC'>
                                                <products>
                                                    <product name='System Shield' minVersion='10' action='AUTHAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='CenterTools Software GmbH'>
                                                <products>
                                                    <product name='CenterTools DriveLock' minVersion='7' action='AUTHAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='TeamViewer GmbH'>
                                                <products>
                                                    <product name='ITbrain Anti-Malware' minVersion='1' action='ITBRAINAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Cylance Inc'>
                                                <products>
                                                    <product name='CylancePROTECT' minVersion='1' action='CYLANCEAV'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='IBM'>
                                                <products>
                                                    <product name='BigFix' minVersion='12' action='BIGFIXAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='IObit Pty'>
                                                <products>
                                                    <product name='IObit Malware Fighter' minVersion='4' action='IOBIT4'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='TG SOFT'>
                                                <products>
                                                    <product name='VirIT eXplorer' minVersion='8' action='VIRIT8'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Malwarebytes'>
                                                <products>
                                                    <product name='Malwarebytes' minVersion='3' action='MALWAREBYTES3'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='CrowdStrike Inc'>
                                                <products>
                                                    <product name='CrowdStrike' minVersion='3' maxVersion='5' action='CROWDSTRIKE3'/>
                                                    <product name='CrowdStrike' minVersion='6' action='CROWDSTRIKE6'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Cisco Systems Inc'>
                                                <products>
                                                    <product name='Cisco AMP for Endpoints' minVersion='5' action='CISCO6'/>  
                                                    <product name='Cisco Secure Endpoint' minVersion='8' action='CISCO8'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Heimdal'>
                                                <products>
                                                    <product name='Thor Vigilance' minVersion='11' action='THORAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='VMware'>
                                                <products>
                                                    <product name='Carbon Black Cloud' minVersion='3' action='CB3'/>  
                                                </products>
                                            </AVVendor>
                                           <AVVendor name='SentinelOne Inc'>
                                                <products>
                                                    <product name='Sentinel Agent' minVersion='21' action='S1'/>  
                                                </products>
                                            </AVVendor>
                                          </AVVendors>");

            // An entry matches when its lowercased name is a substring of the reported name,
            // lowercased. Reported "Foo Shield Enterprise" matches an entry named "Foo Shield".
            // When the product or its name is null, the comparison is null == true, which is
            // false, so nothing matches.
            var elements = doc.Descendants().Where(p => p.Name.LocalName == "product").ToList().Where(x => product?.Name?.ToLower().Contains(x?.Attribute("name")?.Value?.ToLower()) == true);
            // The first match in document order wins, so when two vendors' entries both occur in
            // the name, the vendor listed earlier is chosen. Parent.Parent climbs from product
            // through the products element to AVVendor.
            var avVendorElem = (elements.FirstOrDefault())?.Parent?.Parent;
            // Checking the element name keeps a product element placed outside the expected
            // nesting from supplying a publisher.
            if (avVendorElem?.Name?.LocalName == "AVVendor")
            {
                // The vendor's name attribute, exactly as written in the table, becomes the
                // publisher.
                publisher = avVendorElem.Attribute("name").Value;
            }

            // Covers both no matching entry and a vendor whose name attribute is empty.
            if (string.IsNullOrEmpty(publisher))
            {
                // Logged at Error level because the new record will have no publisher.
                _logger.Log(Ixbeza.Common.LogLevel.Error, $"GetAvPublisherFromXml: Publisher not found for AV product {product?.Name}.");
                // Ensures the empty string, not null, is what the caller stores.
                publisher = string.Empty;
            }
            else
            {
                // Trace level, since a match is the normal outcome.
                _logger.Log(Ixbeza.Common.LogLevel.Trace, $"GetAvPublisherFromXml: Publisher {publisher} found for AV product {product?.Name}.");
            }
            // Never null; ScanAndReportAntivirus assigns it directly to the new record's
            // Publisher.
            return publisher;
        }
    }
}
