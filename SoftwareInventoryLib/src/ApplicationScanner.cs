/*
 * Decides when software inventory scans are due, runs a chain of platform scanners, and turns a
 * completed full scan into a compressed payload with a JSON metadata header. Scheduling uses three
 * values: the last scan time, the last full payload time and the last send attempt. The first two
 * are whole seconds since DateTime.MinValue and are mirrored into values under a service key in
 * the 32-bit HKLM registry view. CheckIfScanIsDue yields a scan type that Scan accepts; Scan runs
 * ChangeScan to compare against the saved last scan, then FullScan to build the payload. The
 * newest payload stays in memory for version, correlation and executable path lookups. A scan
 * state string is also written to the registry, so the next start can tell whether a scan was
 * interrupted.
 */
using Ixbeza.Common;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SoftwareInventoryLib
{
    public class ApplicationScanner : IApplicationScanner
    {
        #region class properties and fields

        /// <summary>
        /// Set by Scan when a change scan finds changes and cleared by the next Scan call, so a
        /// change-triggered payload is built at the earliest on the Scan call after the one that
        /// detected the changes.
        /// </summary>
        public bool IsChangeScanCooloffPeriod { get; set; }

        private readonly IRegistryScanner _registryScanner;
        private readonly ILogService _logger;
        private readonly IUtils _utils;
        private readonly IPayloadUtils _payloadUtils;
        private readonly IApplicationPayloadFactory _payloadFactory;
        private readonly IRegistryUtils _regUtils;
        private readonly IPolicyConfig _policyConfig;
        private readonly IWindowsStoreScanner _windowsStoreScanner;
        private readonly IWindowsInstallerScanner _windowsInstallerScanner;
        private readonly IServiceScanner _serviceScanner;
        private readonly IExecutableScan _executableScanner;
        private readonly IEvidenceMetadataScanner _evidenceMetadataScanner;
        private readonly IAntivirusScanner _antivirusScanner;
        private readonly IEncryptionScanner _encryptionScanner;
        private readonly IDateTimeUtils _dateTimeUtils;
        private readonly ISessionManagement _sessionManagement;
        private readonly IFileRecordUtils _fileRecordUtils;
        private readonly OSInfo _osInfo;
        private readonly IHasRunData _hasRunData;
        /// <summary>
        /// Seconds since DateTime.MinValue of the most recent scan start or end, persisted under
        /// the registry value LastFullScanTime by SetLastScanTime; CheckIfScanIsDue measures the
        /// change scan interval from it.
        /// </summary>
        private long _lastScanTime;
        /// <summary>
        /// Seconds since DateTime.MinValue of the last payload successfully handed to the outbox,
        /// or a backdated value set on a forced version change; the full scan interval and the
        /// server interval are both measured from it.
        /// </summary>
        private long _lastFullPayloadTime;
        /// <summary>
        /// Payload most recently saved to the last scan file; read by CheckForVersionChange,
        /// CheckIfFullScanIsDue and the executable path and correlation lookups.
        /// </summary>
        private IApplicationPayload _lastScanPayload;
        /// <summary>
        /// Time of the last payload build attempt, which drives the change scan cooloff; Scan sets
        /// it directly after each attempt, while the other setters only ever move it forward.
        /// </summary>
        private DateTime _lastPayloadSendAttemptUtc = DateTime.MinValue;
        private ScanState _lastScanState;
        /// <summary>
        /// Signing information cache keyed by string and shared by the sub-scanners, passed by
        /// reference so a scanner may replace it; Scan clears it only before scheduled full scans,
        /// so change-triggered builds reuse earlier entries.
        /// </summary>
        Dictionary<string, SignInfo> _cache = new Dictionary<string, SignInfo>();
        /// <summary>
        /// When the not-due message was last logged at Trace level; CheckIfScanIsDue logs at Trace
        /// at most once per 24 hours and at Debug otherwise.
        /// </summary>
        public DateTime NoUserLoggedInLastLogTime { get; set; } = DateTime.MinValue;

        #endregion class properties and fields

        #region constructors

        /// <summary>
        /// The dependencies are stored before any registry access because CheckLastScanState and
        /// SetLastScanState use the logger and registry helpers. If the hive or service key cannot
        /// be opened, both stored times stay 0 and the send attempt stays DateTime.MinValue, so
        /// every elapsed-time check sees a very large gap.
        /// </summary>
        public ApplicationScanner(ILogService logger,
                                  IRegistryScanner registryScanner,
                                  IPayloadUtils payloadUtils,
                                  IApplicationPayloadFactory payloadFactory,
                                  IRegistryUtils regutils,
                                  IPolicyConfig policyConfig,
                                  IWindowsStoreScanner windowsStoreScanner,
                                  IWindowsInstallerScanner windowsInstallerScanner,
                                  IServiceScanner serviceScanner,
                                  IExecutableScan executableScanner,
                                  IEvidenceMetadataScanner evidenceMetadataScanner,
                                  IAntivirusScanner antivirusScanner,
                                  IEncryptionScanner encryptionScanner,
                                  IDateTimeUtils dateTimeUtils,
                                  ISessionManagement sessionManagement,
                                  IHasRunData hasRunData,
                                  IUtils utils,
                                  IFileRecordUtils fileRecordUtils
                                  )
        {
            this._registryScanner = registryScanner;
            this._logger = logger;
            this._payloadUtils = payloadUtils;
            this._payloadFactory = payloadFactory;
            this._regUtils = regutils;
            this._policyConfig = policyConfig;
            this._dateTimeUtils = dateTimeUtils;
            this._windowsStoreScanner = windowsStoreScanner;
            this._windowsInstallerScanner = windowsInstallerScanner;
            this._serviceScanner = serviceScanner;
            this._executableScanner = executableScanner;
            this._evidenceMetadataScanner = evidenceMetadataScanner;
            this._antivirusScanner = antivirusScanner;
            this._encryptionScanner = encryptionScanner;
            // Starts as a factory payload tagged with the current policy hash; LoadLastScanFile at
            // the end of the constructor may fill it from disk, and CheckForVersionChange ignores
            // it while its ScanTimeUtc is still DateTime.MinValue.
            this._lastScanPayload = _payloadFactory.Create(policyConfig?.CurrentPolicy?.ConfigHashSha256);
            this._sessionManagement = sessionManagement;
            this._hasRunData = hasRunData;
            this._utils = utils;
            this._fileRecordUtils = fileRecordUtils;

            this._osInfo = new OSInfo(logger);

            _logger.Log(LogLevel.Debug, "ApplicationScanner: loading last scan time from registry");
            var hklm32 = _regUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Registry32Bit);
            if (hklm32 != null)
            {
                // Opened read-only here; the setters open the same key writable.
                var key = hklm32.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\QuasaliaSngSvc", false);
                
                if (key != null)
                {
                    this._lastScanTime = key.GetValueInt64("LastFullScanTime", 0);
                    this._lastFullPayloadTime = key.GetValueInt64("LastFullPayloadTime", 0);
                    // Times are whole seconds counted from DateTime.MinValue, so adding them back
                    // as a TimeSpan restores the UTC moment; for example 86400 gives 0001-01-02
                    // 00:00:00. The send attempt is seeded from the last payload time because the
                    // attempt time itself is not persisted.
                    this._lastPayloadSendAttemptUtc = DateTime.MinValue + TimeSpan.FromSeconds(this._lastFullPayloadTime);
                    var scanState = key.GetValueString("LastScanState", "");
                    // The stored state is inspected before it is overwritten, so a ChangeScan or
                    // FullScan value left by an interrupted run is logged as a possible crash and
                    // then replaced with Idle.
                    CheckLastScanState(scanState);
                    SetLastScanState(ScanState.Idle);
                    DateTime someDateTime2 = DateTime.MinValue + TimeSpan.FromSeconds(this._lastScanTime);
                    DateTime somePayloadDateTime2 = DateTime.MinValue + TimeSpan.FromSeconds(this._lastFullPayloadTime);
                    _logger.Log(LogLevel.Debug, "Last scan time: " + someDateTime2.ToString("u") + ". Last payload send attempt: " + _lastPayloadSendAttemptUtc.ToString("u") + ". Last payload sent: " + somePayloadDateTime2.ToString("u") + ".");
                }
            }
            // The result of loading the saved scan is not checked here.
            _payloadUtils.LoadLastScanFile(ref _lastScanPayload);
        }

        /// <summary>
        /// Parses case-insensitively, and anything that fails to parse becomes Invalid; a null or
        /// empty string counts as a first run and is only traced. Because Enum.TryParse also
        /// accepts numeric text, a number that matches no named member reaches the default branch.
        /// </summary>
        public void CheckLastScanState(string lastScanState)
        {
            if(false == Enum.TryParse(lastScanState, true, out _lastScanState)) { _lastScanState = ScanState.Invalid; }
            
            switch (_lastScanState) {
                case ScanState.Invalid:
                    if (string.IsNullOrEmpty(lastScanState)) {
                        _logger.Log(LogLevel.Trace, "Previous service shutdown was empty (i.e. first run). lastScanState: " + lastScanState);
                        return; 
                    }
                    _logger.Log(LogLevel.Warning, "Previous service shutdown was an invalid state. lastScanState: " + lastScanState);
                    break;
                case ScanState.Stopped:
                    _logger.Log(LogLevel.Debug, "Previous service shutdown was clean. lastScanState: " + lastScanState);
                    break;
                case ScanState.Idle:
                    _logger.Log(LogLevel.Debug, "Previous service shutdown was clean. lastScanState: " + lastScanState);
                    break;
                case ScanState.ChangeScan:
                    _logger.Log(LogLevel.Warning, "Previous service shutdown may have been caused by an app crash. lastScanState: " + lastScanState);
                    break;
                case ScanState.FullScan:
                    _logger.Log(LogLevel.Warning, "Previous service shutdown may have been caused by an app crash. lastScanState: " + lastScanState);
                    break;
                default:
                    _logger.Log(LogLevel.Warning, "Previous service shutdown was an unknown state. lastScanState: " + lastScanState);
                    break;
            }                
        }

        #endregion constructors

        #region public Methods
        /// <summary>
        /// Returns None without checking anything while the policy is the default one. Otherwise
        /// the branches are ordered: a running change scan timer wins over everything, then the
        /// send cooloff, then Full over Change. When ChangeScanIntervalSeconds is 0 or below, the
        /// timer never runs and only full scans can be reported.
        /// </summary>
        public ScanTypes CheckIfScanIsDue()
        {
            ScanTypes scanType = ScanTypes.None;

            if (_policyConfig.CurrentPolicy.IsDefault == false)
            {
                _logger.Log(LogLevel.Debug, "Checking if scan is due...");

                DateTime utcNow = _dateTimeUtils.CurrentTimeUtc;
                // Seconds since DateTime.MinValue, truncated, matching the unit of the stored scan
                // times.
                long now = (long)TimeSpan.FromTicks(utcNow.Ticks).TotalSeconds;
                long delta = now - this._lastScanTime;

                // A stored time ahead of the clock, such as after a clock rollback, is replaced
                // with now and persisted, so the change interval restarts from the current time.
                if (delta < 0)
                {
                    _logger.Log(LogLevel.Warning, "Last scan occurred in the future, resetting last scan time.");
                    this.SetLastScanTime(now);
                    delta = 0;
                }

                bool userIsLoggedIn = _utils.IsUserLoggedOn(); // optimization: don't call multiple times

                // Called before the branches below, so it can log, and reset a future full payload
                // time, even when this method ends up returning None.
                bool fullScanIsDue = this.CheckIfFullScanIsDue(userIsLoggedIn);
                // Example: interval 3600, last scan 4000 seconds ago, user logged on gives delta
                // 4000 >= 3600, so a change scan is due; with no user logged on only a full scan
                // can be reported.
                bool changeScanIsDue = userIsLoggedIn &&
                  _policyConfig.CurrentPolicy.ChangeScanIntervalSeconds > 0 &&
                  (delta >= _policyConfig.CurrentPolicy.ChangeScanIntervalSeconds);

                // While the attempt time is still DateTime.MinValue this is a huge positive
                // number, so no cooloff applies; an attempt time in the future gives a negative
                // value, which the >= 0 test below also excludes.
                long deltaSendAttempt = (long)(utcNow - this._lastPayloadSendAttemptUtc).TotalSeconds;
                bool changeScanTimerIsWaiting = _policyConfig.CurrentPolicy.ChangeScanIntervalSeconds > 0 && (delta < _policyConfig.CurrentPolicy.ChangeScanIntervalSeconds);
                // Example: a cooloff of 900 with the last build attempt 300 seconds ago gives 300
                // < 900, so the scan is skipped even if a full scan is due.
                bool inCoolOffPeriod = _policyConfig.CurrentPolicy.ChangeScanCooloffPeriodSecs > 0 && deltaSendAttempt >= 0 && deltaSendAttempt < _policyConfig.CurrentPolicy.ChangeScanCooloffPeriodSecs;

                // Checked first, so a due full scan also waits until the change interval has
                // elapsed since the last scan.
                if (changeScanTimerIsWaiting)
                {
                    string secondsUntilNextScan = (_policyConfig.CurrentPolicy.ChangeScanIntervalSeconds - delta).ToString();
                    this._logger.Log(LogLevel.Trace, string.Format("CheckIfScanIsDue: Skipping scan due to recent scan. Next change scan should occur in {0} seconds. (user logged on: {1})",
                      secondsUntilNextScan, userIsLoggedIn));
                    scanType = ScanTypes.None;
                }
                else if (inCoolOffPeriod)
                {
                    this._logger.Log(LogLevel.Trace, string.Format("CheckIfScanIsDue: Skipping scan due to cooloff period ({0}s < {1}s)",
                      deltaSendAttempt, _policyConfig.CurrentPolicy.ChangeScanCooloffPeriodSecs));
                    scanType = ScanTypes.None;
                }
                else if (fullScanIsDue || changeScanIsDue)
                {
                    // When both are due, Full is chosen.
                    scanType = fullScanIsDue ? ScanTypes.Full : ScanTypes.Change;
                    DateTime someDateTime = DateTime.MinValue + TimeSpan.FromSeconds(this._lastScanTime);
                    this._logger.Log(LogLevel.Trace, string.Format("CheckIfScanIsDue: SNG {0} scan is due, last scan time {1}. Seconds since last scan {2}",
                      scanType, someDateTime.ToString("u"), delta));
                }
                else
                {
                    string secondsUntilNextScan = "Disabled";
                    if (this._policyConfig.CurrentPolicy.ChangeScanIntervalSeconds > 0)
                    {
                        secondsUntilNextScan = (_policyConfig.CurrentPolicy.ChangeScanIntervalSeconds - delta).ToString();
                    }

                    // The test only looks at the time since the last Trace message and records it
                    // when it logs; within a day of that message the same text goes to Debug.
                    if (NoUserLoggedInLastLogTime.AddDays(1) < _dateTimeUtils.CurrentTimeUtc) { 
                        //Log differently if no user session active and was not active in last 24 hours
                        this._logger.Log(LogLevel.Trace, string.Format("CheckIfScanIsDue: SNG scan is not due.  Next scan should occur in {0} seconds. (user logged on: {1})",
                          secondsUntilNextScan, userIsLoggedIn));
                        NoUserLoggedInLastLogTime = _dateTimeUtils.CurrentTimeUtc;
                    } else {
                        this._logger.Log(LogLevel.Debug, string.Format("CheckIfScanIsDue: SNG scan is not due.  Next scan should occur in {0} seconds. (user logged on: {1})",
                          secondsUntilNextScan, userIsLoggedIn));
                    }
                }
            }

            return scanType;
        }

        public AppChangeType CheckForVersionChange(string currentVersion)
        {
            AppChangeType changeType = AppChangeType.None;
            bool skipPreviousScanVersionCheck = (_lastScanPayload != null && _lastScanPayload.ScanTimeUtc != DateTime.MinValue) ? false : true;

            if ((false == String.Equals(currentVersion, _lastScanPayload?.SngVersion, StringComparison.OrdinalIgnoreCase)) && !skipPreviousScanVersionCheck)
            {
                changeType = AppChangeType.ForceFullscanChange;
                _logger.Log(LogLevel.Debug, "CheckForVersionChange: Version change detected. Previous version: " + _lastScanPayload?.SngVersion + " Current version: " + currentVersion);
            }
            return changeType;
        }

        public string GetCurrentVersion()
        {
            // Version of the assembly containing this code, as text; Scan stores it on each
            // payload and in the metadata header, and CheckForVersionChange compares against it.
            return Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString();
        }

        /// <summary>
        /// Returns false while the policy is the default one. A non-positive
        /// FullScanIntervalSeconds falls back to Policy.FullScanIntervalSecondsDefault for this
        /// decision only; the policy value itself is left unchanged.
        /// </summary>
        public bool CheckIfFullScanIsDue(bool userLoggedOn)
        {
            bool fullScanIsDue = false;

            if (this._policyConfig.CurrentPolicy.IsDefault == false)
            {
                int fullScanIntervalSeconds = this._policyConfig.CurrentPolicy.FullScanIntervalSeconds;
                if (fullScanIntervalSeconds <= 0)
                {
                    fullScanIntervalSeconds = Policy.FullScanIntervalSecondsDefault;
                    this._logger.Log(LogLevel.Warning, string.Format("CheckIfScanIsDue: FullScanIntervalSeconds setting is invalid. Using default of 7 days. FullScanIntervalSeconds: {0}", this._policyConfig.CurrentPolicy.FullScanIntervalSeconds));
                }

                // Correlation rule: if application usage is on but the last payload was built
                // without correlation, a full scan is due at once, regardless of elapsed time, as
                // long as a user is logged on.
                if (userLoggedOn && this._policyConfig.CurrentPolicy.EnableApplicationUsage && _lastScanPayload != null && !_lastScanPayload.HasCorrelated)
                {
                    fullScanIsDue = true;
                    this._logger.Log(LogLevel.Trace, "CheckIfScanIsDue: app usage enabled since last scan, will re-scan to correlate executables.");
                }
                else
                {
                    DateTime utcNow = _dateTimeUtils.CurrentTimeUtc;
                    TimeSpan t = TimeSpan.FromTicks(utcNow.Ticks);
                    // Seconds since the last successful payload; the full interval is measured
                    // from payloads sent, not from scans run.
                    long delta = (long)(t.TotalSeconds - this._lastFullPayloadTime);

                    if (delta < 0)
                    {
                        this._logger.Log(LogLevel.Warning, "Last full scan occurred in the future, resetting last full scan time.");
                        this.SetLastFullPayloadTime((long)t.TotalSeconds);
                        delta = 0;
                    }

                    // Lets a full scan run without a logged-on user once enough intervals have
                    // passed; for example, interval 604800 and MaxMissedFullScanIntervals 3 make
                    // it due when delta reaches 1814400. A value of 0 or less turns this rule off.
                    bool maxMissedFullScanIntervalsReached = 
                      (this._policyConfig.CurrentPolicy.MaxMissedFullScanIntervals > 0) &&
                      delta >= fullScanIntervalSeconds * this._policyConfig.CurrentPolicy.MaxMissedFullScanIntervals;
                    // Any one of three rules is enough: the normal interval, which needs a
                    // logged-on user; the server interval; or the missed-interval limit.
                    if ((userLoggedOn && delta >= fullScanIntervalSeconds)
                        || IsServerFullScanDue()
                        || maxMissedFullScanIntervalsReached)
                    {
                        DateTime someDateTime = DateTime.MinValue + TimeSpan.FromSeconds(_lastFullPayloadTime);
                        this._logger.Log(LogLevel.Trace, string.Format("CheckIfFullScanIsDue: SNG full scan is due, last full scan time {0}.  Time since last full scan {1}. MaxMissedPayloadsReached: {2}",
                          someDateTime.ToString("u"), delta, maxMissedFullScanIntervalsReached));
                        fullScanIsDue = true;
                    }
                    else
                    {
                        this._logger.Log(LogLevel.Verbose, string.Format("CheckIfFullScanIsDue: SNG full scan is not due.  Next full scan should occur in {0} seconds. (user logged on: {1})",
                          fullScanIntervalSeconds - delta, userLoggedOn));
                    }
                }
            }

            return fullScanIsDue;
        }

        /// <summary>
        /// Applies only on Windows Server with FullScanServerIntervalSeconds above 0. It then
        /// compares the seconds since the last full payload with that interval and needs no
        /// logged-on user; for example, interval 86400 with the last payload 90000 seconds ago
        /// returns true.
        /// </summary>
        public bool IsServerFullScanDue()
        {
            bool fullScanIsDue = _utils.IsWindowsServer();
            int fullScanServerInterval = _policyConfig.CurrentPolicy.FullScanServerIntervalSeconds;
            bool serverSpecific = fullScanServerInterval > 0;
            bool serverFullScanIsDue = fullScanIsDue & serverSpecific;
            if (serverFullScanIsDue)
            {
                DateTime utcNow = _dateTimeUtils.CurrentTimeUtc;
                TimeSpan t = TimeSpan.FromTicks(utcNow.Ticks);
                serverFullScanIsDue = (long)(t.TotalSeconds - _lastFullPayloadTime) >= fullScanServerInterval;
            }
            if (serverFullScanIsDue)
            {
                DateTime lastFullPayloadDateTime = DateTime.MinValue + TimeSpan.FromSeconds(_lastFullPayloadTime);
                this._logger.Log(LogLevel.Trace, string.Format("IsServerFullScanDue: SNG full scan is due. Last full scan time: {0} fullScanServerIntervalSeconds:{1}", lastFullPayloadDateTime.ToString("u"), fullScanServerInterval));
                serverFullScanIsDue = true;
            }
            else if ((LogLevel)_logger.GetCurrentLogLevel() >= LogLevel.Verbose)
            {
                DateTime lastFullPayloadDateTime = DateTime.MinValue + TimeSpan.FromSeconds(_lastFullPayloadTime);
                this._logger.Log(LogLevel.Verbose, string.Format("IsServerFullScanDue: SNG full scan is not due. FullScanServerIntervalSeconds:{0} isWindowsServer:{1} lastFullPayloadTime:{2}", fullScanServerInterval, fullScanIsDue, lastFullPayloadDateTime));
            }
            return serverFullScanIsDue;
        }

   
        /// <summary>
        /// Detects whether installed software differs from the saved last scan but builds no
        /// payload itself; Scan uses the result to decide whether to run FullScan. The quick
        /// scanners work on the payload loaded from the last scan file, and the counts below read
        /// the QuickScanFound, AddedOrUpdated and IsVisible flags of its applications.
        /// </summary>
        public bool ChangeScan()
        {
            bool hasChanges = false;
            bool quickScan = true;
            Stopwatch sw = new Stopwatch();
            sw.Start();

            SetLastScanState(ScanState.ChangeScan);
            // A separate payload with no policy hash receives the saved scan, so _lastScanPayload
            // is not touched by the comparison.
            var payload = this._payloadFactory.Create(string.Empty);
            // With no saved scan to compare against, a change is reported, which Scan treats like
            // any other detected change; the duration is not logged on this path.
            if (false == _payloadUtils.LoadLastScanFile(ref payload))
            {
                _logger.Log(LogLevel.Trace, "Changescan detected a change due to LoadLastScanFile error.");
                return true;
            }
            
            // quickScan is true here and false in FullScan; the scanners read it. Any
            // sub-scanner failure returns false, meaning no changes, and the state stays
            // ChangeScan until Scan's finally block resets it.
            if (this._policyConfig.CurrentPolicy.PlatformWindows.EnableRegistryScan && !_policyConfig.ShutdownRequested && !_registryScanner.ScanUninstallRegistry(ref payload, ref _cache, quickScan)) 
            {
                return false;
            }

            if (this._policyConfig.CurrentPolicy.PlatformWindows.EnableWindowsStoreScan && !_policyConfig.ShutdownRequested && !_windowsStoreScanner.ScanWindowsStore(ref payload, ref _cache, quickScan))
            {
                return false;
            }

            // Change scans use the quick OS component scan; FullScan uses the complete one.
            if(this._policyConfig.CurrentPolicy.EnableOsComponentScan && !_policyConfig.ShutdownRequested && !_registryScanner.QuickScanOsComponents(payload, _cache))
            {
                return false;
            }

            // When shutdown is requested, the counting is skipped and false is returned, so no
            // payload is triggered during shutdown.
            if(!_policyConfig.ShutdownRequested)
            {
                // The antivirus scanner is told the scan type: Change here and Full in FullScan.
                if (this._policyConfig.CurrentPolicy.EnableRealTimeProtection && !this._antivirusScanner.ScanAndReportAntivirus(payload, _cache, ScanTypes.Change))
                {
                    return false;
                }
                // Encryption has its own change scan entry point, which is not given the service
                // list.
                if (this._policyConfig.CurrentPolicy.EnableEncryption && !this._encryptionScanner.EncryptionChangeScan(payload))
                {
                    return false;
                }

                // Only applications whose service name list exists and is empty are counted, so
                // service entries and applications without service evidence never count. The three
                // predicates are mutually exclusive, so each application adds to at most one
                // count.
                int removedCount = payload?.Applications?.Count(IsRemovedApplication) ?? 0;
                int appChangedCount = payload?.Applications?.Count(IsChangedApplication) ?? 0;
                int nowHidden = payload?.Applications?.Count(IsNowHiddenApplication) ?? 0;

                // Example: zero changed, one removed and two newly hidden applications give true.
                hasChanges = appChangedCount > 0 || removedCount > 0 || nowHidden > 0;
                if(hasChanges)
                {
                    _logger.Log(LogLevel.Trace, $"Changescan detected {removedCount} visible apps removed, {appChangedCount} visible apps added or updated, and {nowHidden} visible apps now hidden, will create payload.");
                }
                else
                {
                    _logger.Log(LogLevel.Trace, "Changescan detected no software changes, skipping payload.");
                }
            }
            sw.Stop();
            _logger.Log(LogLevel.Trace, $"Change application scan completed in {sw.ElapsedMilliseconds} ms, {payload.Applications.Count(a => a.IsVisible)} registered applications found.");
            return hasChanges;
        }

        /// <summary>
        /// Creates the SNG payload using all available app management methods on the machine
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        public bool FullScan(IApplicationPayload payload)
        {
            // A null payload also gets this ArgumentException: the null-conditional yields null,
            // and null != 0 is true.
            if(payload?.Applications.Count != 0)
            {
                throw new ArgumentException("payload must have 0 applications.");
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            bool quickScan = false;
            SetLastScanState(ScanState.FullScan);
            // Recorded before any scanner runs; CheckForVersionChange treats a payload whose
            // ScanTimeUtc is still DateTime.MinValue as never scanned.
            payload.ScanTimeUtc = _dateTimeUtils.CurrentTimeUtc;

            // Each stage runs only when its policy flag is on and no shutdown is requested. The
            // first stage that reports failure ends the scan with false and leaves the payload
            // partly filled.
            if (this._policyConfig.CurrentPolicy.PlatformWindows.EnableRegistryScan && !_policyConfig.ShutdownRequested && !_registryScanner.ScanUninstallRegistry(ref payload, ref _cache, quickScan))
            {
                return false;
            }

            if (this._policyConfig.CurrentPolicy.PlatformWindows.EnableWindowsStoreScan && !_policyConfig.ShutdownRequested && !_windowsStoreScanner.ScanWindowsStore(ref payload, ref _cache, quickScan))
            {
                return false;
            }

            if (this._policyConfig.CurrentPolicy.EnableOsComponentScan && !_policyConfig.ShutdownRequested && !_registryScanner.ScanOsComponents(payload, _cache))
            {
                return false;
            }

            // Service discovery runs when either the service scan or encryption is enabled, ahead
            // of both the encryption stage, which receives _serviceScanner.ServiceDict, and
            // ScanServices.
            bool servicesPrereqEnabled = this._policyConfig.CurrentPolicy.PlatformWindows.EnableServiceScan || _policyConfig.CurrentPolicy.EnableEncryption;
            if (!_policyConfig.ShutdownRequested & servicesPrereqEnabled)
            {
                IncludeServiceTypes includeServiceTypes = IncludeServiceTypes.AllServices;
                // Driver services are included only when EnableDriverServiceScan is set.
                if(!_policyConfig.CurrentPolicy.PlatformWindows.EnableDriverServiceScan)
                {
                    includeServiceTypes = IncludeServiceTypes.ExcludeDrivers;
                }
                if (false == this._serviceScanner.FindAllServices(includeServiceTypes))
                {
                    return false;
                }
            }

            if (this._policyConfig.CurrentPolicy.PlatformWindows.EnableWindowsInstallerScan && !_policyConfig.ShutdownRequested && !_windowsInstallerScanner.ScanWindowsInstaller(payload, ref _cache))
            {
                return false;
            }


            // Loose executables are scanned when any of these three options is on; the same three,
            // plus EnableHasRun, decide HasCorrelated at the end.
            if (this._policyConfig.CurrentPolicy.EnableApplicationUsage  || 
                this._policyConfig.CurrentPolicy.IncludeFileMetaData      || 
                this._policyConfig.CurrentPolicy.IncludeFileEvidence)
            {
                if (!_policyConfig.ShutdownRequested && !_executableScanner.ScanLooseExecutables(payload, ref _cache))
                {
                    return false;
                }
            }

            if(!_policyConfig.ShutdownRequested && _policyConfig.CurrentPolicy.EnableRealTimeProtection)
            {
                if(false == _antivirusScanner.ScanAndReportAntivirus(payload, _cache, ScanTypes.Full))
                {
                    return false;
                }
            }

            if(!_policyConfig.ShutdownRequested && _policyConfig.CurrentPolicy.EnableEncryption)
            {
                // Relies on FindAllServices having run above in this scan, because Scan clears the
                // service list before each scan.
                if (!_encryptionScanner.ScanAndReportEncryption(payload, _cache, _serviceScanner.ServiceDict))
                {
                    return false;
                }
            }

            // Runs after encryption and after the service discovery step above.
            if (!_policyConfig.ShutdownRequested && this._policyConfig.CurrentPolicy.PlatformWindows.EnableServiceScan && !_serviceScanner.ScanServices(payload, ref _cache))
            {
                return false;
            }

            if(!_policyConfig.ShutdownRequested && this._policyConfig.CurrentPolicy.IncludeFileMetaData)
            {
                this._logger.Log(LogLevel.Trace, "Obtaining evidence metadata for applications...");

                // Only applications with at least one file that IsExecutableFile accepts get
                // metadata; the product, version and company values are looked up separately for
                // each such application.
                foreach(var application in payload.Applications)
                {
                    if (application?.Evidence?.FileSystem?.Files != null && application.Evidence.FileSystem.Files.FindAll(x => _fileRecordUtils.IsExecutableFile(x?.Path)).Count > 0)
                    {
                        this._logger.Log(LogLevel.Debug, "Obtaining evidence metadata for app:" + application.Name + ".");
                        application.Evidence.AddFileSystemMetaData(new MetaData(this._evidenceMetadataScanner.GetMetadataValue(application, "product"),this._evidenceMetadataScanner.GetMetadataValue(application, "version"),this._evidenceMetadataScanner.GetMetadataValue(application, "company")));
                    }
                }
            }

            // A shutdown requested during the last stages still discards the result, so sorting,
            // hashing and timestamps are never applied to an incomplete scan.
            if (this._policyConfig.ShutdownRequested) {
                return false;
            }

            if (this._policyConfig.CurrentPolicy.SortApplicationsByName)
            {
                // Sorting and the HasRun sync both happen before the hash is computed, so the hash
                // is taken over the final list.
                payload.Applications = payload.Applications.OrderBy(a => a.Name).ToList();
            }

            if (this._policyConfig.CurrentPolicy.EnableHasRun)
            {
                this._hasRunData.HasRunDataSync(payload);
            }

            // The hash and end time are set last so that they reflect every change the scanners
            // and the HasRun sync made.
            payload.ApplicationsHash = this._payloadUtils.ComputeApplicationsHash(payload);
            payload.ScanEndTimeUtc = this._dateTimeUtils.CurrentTimeUtc;
            payload.LastRebootUtc = this._dateTimeUtils.LastSystemBootTimeUtc;
            // Marks the payload as correlated when any option that attaches executable or usage
            // data was on; CheckIfFullScanIsDue forces another full scan when usage is enabled and
            // this is false.
            payload.HasCorrelated = this._policyConfig.CurrentPolicy.EnableApplicationUsage || this._policyConfig.CurrentPolicy.IncludeFileMetaData || this._policyConfig.CurrentPolicy.IncludeFileEvidence || this._policyConfig.CurrentPolicy.EnableHasRun;

            sw.Stop();
            _logger.Log(LogLevel.Trace, $"Full application scan completed in {sw.ElapsedMilliseconds} ms, {payload.Applications.Count(a => a.IsVisible)} registered applications found.");

            return true;
        }

        /// <summary>
        /// Top-level method to initiate creation of SNG payloads
        /// </summary>
        /// <returns></returns>
        public bool Scan(ScanTypes scanType)
        {
            // Runs at most one change scan and at most one full scan, and returns true only when a
            // payload was saved, written and handed to the outbox. The finally block always stamps
            // the scan time and state, so scheduling advances even after failures or exceptions.
            bool payloadSendAttempt = false;
            bool payloadSendSuccessfullyCompleted = false;
            IApplicationPayload pendingScanPayload = null;

            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // Stamped at the start as well as in finally, so the change scan timer is already
                // running while the scan is in progress.
                SetLastScanTime((long)TimeSpan.FromTicks(_dateTimeUtils.CurrentTimeUtc.Ticks).TotalSeconds);

                // Service data from the previous scan is dropped, so the encryption and service
                // stages in FullScan only see services found in this run.
                this._serviceScanner.ClearServices();

                bool newChangesFound = false;

                if (ScanTypes.Change == scanType)
                {
                    this._logger.Log(LogLevel.Trace, "Starting Change application scan");
                    newChangesFound = this.ChangeScan();
                }

                // Cooloff cycle: a change scan that finds changes sets the flag and builds
                // nothing. The next Scan call of either type clears the flag, and builds a payload
                // only if that call is Full or its own change scan again finds changes. The last
                // scan file is rewritten only after a payload is built.
                if (this.IsChangeScanCooloffPeriod)
                {
                    this.IsChangeScanCooloffPeriod = false;
                    this._logger.Log(LogLevel.Trace, "Changescan Cooloff Period ended.");
                }
                else if(newChangesFound)
                {
                    //entering cooloff period so that payloads are sent less frequently
                    this.IsChangeScanCooloffPeriod = true;
                    this._logger.Log(LogLevel.Trace, "Changescan Cooloff Period started. Payload creation delayed.");
                }

                // Only change-triggered builds count as send attempts here; scheduled full scans
                // are counted in finally by their scan type.
                bool sendChangePayload = !this.IsChangeScanCooloffPeriod && newChangesFound;
                payloadSendAttempt = sendChangePayload;

                // Change scans only detect; the payload for both kinds is always produced by a
                // full scan into a new, empty payload.
                if (sendChangePayload || ScanTypes.Full == scanType)
                {
                    pendingScanPayload = this._payloadFactory.Create(_policyConfig?.CurrentPolicy?.ConfigHashSha256);
                    pendingScanPayload.SngVersion = this.GetCurrentVersion();

                    if (ScanTypes.Full == scanType)
                    {
                        // Only scheduled full scans clear the cache; change-triggered builds reuse
                        // entries from earlier scans.
                        this._cache.Clear(); // clear cache for full scans
                    }

                    this._logger.Log(LogLevel.Trace, "Starting Full application scan");
                    // On failure the method returns from inside try, so finally still updates the
                    // times and the state.
                    if (false == this.FullScan(pendingScanPayload))
                    {
                        this._logger.Log(LogLevel.Error, "Fullscan error. Payload not created.");
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                // The last scan file is written first. Only if that succeeds does the new payload
                // replace _lastScanPayload and get sent, so the in-memory payload changes only
                // together with the file.
                var tempScanFile = Path.Combine(Constants.ComponentPath, "LastScan.json");
                if (this._payloadUtils.SaveLastScanFile(tempScanFile, pendingScanPayload))
                {
                    // The lock is taken on the payload object being replaced; GetLastFullPayload
                    // and IsLastFullPayloadCorrelated lock on whichever object the field holds
                    // when they run.
                    lock (this._lastScanPayload)
                    {
                        this._lastScanPayload = pendingScanPayload;
                    }

                    string payloadFile = _payloadUtils.CreatePayloadFile(Constants.ComponentPath, pendingScanPayload);
                    if(false == String.IsNullOrEmpty(payloadFile))
                    {
                        Dictionary<string, string> headers = new Dictionary<string, string>();
                        // The header carries the component, version, schema version and scan end
                        // time; null properties are omitted and dates are written in ISO 8601
                        // form.
                        string metaDataAsJson = Newtonsoft.Json.JsonConvert.SerializeObject(new MetadataHeaders { Component = "SNG", Version = this.GetCurrentVersion(), PayloadSchemaVersion = "1.3", ContainsAppData = true, ScanTimeUtc = pendingScanPayload.ScanEndTimeUtc }, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateFormatHandling = DateFormatHandling.IsoDateFormat });
                        headers.Add("X-NG-metadata", metaDataAsJson);

                        // This is the only way the method returns true. Finally then records the
                        // current time as the new full payload time, which also restarts the full
                        // scan interval after change-triggered builds.
                        payloadSendSuccessfullyCompleted = this._payloadUtils.CompressAndMoveToOutbox(payloadFile, headers);
                    }
                }

                // A failed save of the last scan file, an empty payload file name or a failed
                // outbox move all reach this error.
                if (false == payloadSendSuccessfullyCompleted)
                {
                    _logger.Log(LogLevel.Error, "ApplicationScanner: Failed to create payload for application scan!");
                }

                // Payloads from change-triggered scans are not destroyed because they now live in
                // _lastScanPayload. Full-scan payloads are destroyed only when they were not
                // stored there.
                if(scanType != ScanTypes.Change && !ReferenceEquals(this._lastScanPayload, pendingScanPayload))
                {
                    this._payloadFactory.Destroy(pendingScanPayload);
                }

                return payloadSendSuccessfullyCompleted;
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed; after finally, the method returns the
                // success flag as it stood when the exception was thrown.
                this._logger.Log(LogLevel.Error, "Exception occurred during scan: {0}", e.Message);
            }
            finally
            {
                SetLastScanTime((long)TimeSpan.FromTicks(_dateTimeUtils.CurrentTimeUtc.Ticks).TotalSeconds);
                // Full scans count as an attempt even when they failed, which starts the cooloff
                // in CheckIfScanIsDue; change scans count only when they led to a build.
                if (payloadSendAttempt || ScanTypes.Full == scanType)
                {
                    this._lastPayloadSendAttemptUtc = this._dateTimeUtils.CurrentTimeUtc;
                }
                if (payloadSendSuccessfullyCompleted)
                {
                    // Uses the clock after the send, not the scan start, as the new full payload
                    // time.
                    SetLastFullPayloadTime((long)TimeSpan.FromTicks(_dateTimeUtils.CurrentTimeUtc.Ticks).TotalSeconds);
                }
                // A shutdown leaves Stopped and any other ending leaves Idle, so the constructor
                // sees ChangeScan or FullScan only when this block did not run.
                if (_policyConfig.ShutdownRequested)
                {
                    SetLastScanState(ScanState.Stopped);
                }
                else
                {
                    SetLastScanState(ScanState.Idle);
                }
            }

            return payloadSendSuccessfullyCompleted;
        }

        /// <summary>
        /// Updates the ScanSchedule when policy changes.
        /// </summary>
        public void UpdateLastScanTimesOnPolicyChange(AppChangeType changeType)
        {
            // Nothing changes while the policy is the default one. OtherChange either forces an
            // immediate scan or reloads the times from the registry; ForceFullscanChange brings
            // the next full scan closer.
            if (this._policyConfig.CurrentPolicy.IsDefault == false)
            {
                if (changeType == AppChangeType.OtherChange  && _policyConfig.CurrentPolicy.ResetLastScanOnPolicyChange)
                {
                    this._logger.Log(LogLevel.Trace, "OnPolicyChange: ResetLastScanOnPolicyChange, scan immediately.");
                    // A value of 0 means the start of year 1, so the next CheckIfScanIsDue sees a
                    // huge delta and the change timer is not waiting.
                    this.SetLastScanTime(0); // force scan immediately after policy change
                }
                else if(changeType == AppChangeType.ForceFullscanChange && _policyConfig.CurrentPolicy.ChangeScanIntervalSeconds > 0 )
                {
                    DateTime utcNow = _dateTimeUtils.CurrentTimeUtc;
                    TimeSpan t = TimeSpan.FromTicks(utcNow.Ticks);
                    long delta = (long)(t.TotalSeconds - _lastFullPayloadTime);
                    int fullScanIntervalSeconds = this._policyConfig.CurrentPolicy.FullScanIntervalSeconds;

                    // A non-positive policy interval falls back to the default for this
                    // comparison.
                    if (fullScanIntervalSeconds <= 0)
                    {
                        fullScanIntervalSeconds = Policy.FullScanIntervalSecondsDefault;
                    }

                    // Acts only when a full payload was sent within the full interval; if a full
                    // scan is already overdue, nothing needs to change.
                    if (delta < fullScanIntervalSeconds)
                    {
                        long now = (long)TimeSpan.FromTicks(this._dateTimeUtils.CurrentTimeUtc.Ticks).TotalSeconds;
                        SetLastScanTime(now);
                           
                        /*
                        A full scan will be triggered when we reach FullScanIntervalSeconds after the last payload is sent.
                        We want to choose a random value which is less than the ChangeScanIntervalSeconds to ensure
                        that enough time passes for 1 change scan to occur.
                        This ensures that the changes are only included in a single payload.
                        */
                        Random random = new Random();
                        // Random.Next(n) returns 0 to n-1, so with ChangeScanIntervalSeconds 3600
                        // the offset is between 0 and 3598 seconds.
                        int newRandomSeconds = random.Next(this._policyConfig.CurrentPolicy.ChangeScanIntervalSeconds - 1);
                        // Backdating by the full interval minus the offset makes a full scan due
                        // offset seconds from now; for example, full interval 604800 and offset
                        // 1200 store now minus 603600. Because the change timer was just
                        // restarted, CheckIfScanIsDue still returns None until
                        // ChangeScanIntervalSeconds pass, then reports Full.
                        long newDateTimeNow = now - this._policyConfig.CurrentPolicy.FullScanIntervalSeconds + newRandomSeconds;
                        SetLastFullPayloadTime(newDateTimeNow);

                        this._logger.Log(LogLevel.Trace, "OnPolicyChange: ForceFullscanChange, seconds until next fullscan: " + newRandomSeconds.ToString());
                    }
                }
                else if (changeType == AppChangeType.OtherChange) {
                    this._logger.Log(LogLevel.Trace, "OnPolicyChange: Initializing last scan time from registry");
                    var hklm32 = _regUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Registry32Bit);
                    if (hklm32 == null)
                    {
                        this._logger.Log(LogLevel.Warning, "OnPolicyChange: Failed to open 32-bit HKEY_LOCAL_MACHINE hive.");
                    }

                    if (hklm32 != null)
                    {
                        var key = hklm32.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\QuasaliaSngSvc", false);
                        if (key == null)
                        {
                            this._logger.Log(LogLevel.Warning, "OnPolicyChange: Failed to open service registry key {0}", "SYSTEM\\CurrentControlSet\\Services\\QuasaliaSngSvc");
                        }

                        if (key != null)
                        {
                            long scanTimeDefaultValue = 0;
                            // With staggering, a missing registry value defaults to now minus a
                            // random 0 to ChangeScanIntervalSeconds-1 seconds. For example,
                            // interval 3600 and random 1000 make the first change scan due in
                            // about 2600 seconds. Random.Next throws for a negative interval.
                            if (this._policyConfig.CurrentPolicy.StaggerInitialScan)
                            {
                                scanTimeDefaultValue = (long)TimeSpan.FromTicks(this._dateTimeUtils.CurrentTimeUtc.Ticks).TotalSeconds;
                                Random random = new Random();
                                scanTimeDefaultValue -= random.Next(this._policyConfig.CurrentPolicy.ChangeScanIntervalSeconds);
                            }

                            this._lastScanTime = key.GetValueInt64("LastFullScanTime", scanTimeDefaultValue);
                            // Equality means the value was missing, or happened to equal the
                            // default; the default is then written back so it persists across
                            // restarts.
                            if (this._lastScanTime == scanTimeDefaultValue)
                            {
                                SetLastScanTime(this._lastScanTime);
                            }

                            this._lastFullPayloadTime = key.GetValueInt64("LastFullPayloadTime", 0);
                            DateTime someDateTime2 = DateTime.MinValue + TimeSpan.FromSeconds(this._lastFullPayloadTime);
                            // The reloaded payload time can only advance the send attempt time,
                            // never move it back.
                            if (someDateTime2 > _lastPayloadSendAttemptUtc)
                            {
                                this._lastPayloadSendAttemptUtc = someDateTime2;
                            }
                        }
                    }
                }

                //just logging data
                long scanDelta = (long)Math.Abs(TimeSpan.FromTicks(this._dateTimeUtils.CurrentTimeUtc.Ticks).TotalSeconds - this._lastScanTime);
                // scanDelta is an absolute value, so a last scan time in the future also gives a
                // positive distance; a non-positive remainder reports the current time as the next
                // scan time.
                long scanRemainingOld = this._policyConfig.CurrentPolicy.ChangeScanIntervalSeconds - scanDelta;
                DateTime someDateTime = DateTime.MinValue + TimeSpan.FromSeconds(this._lastScanTime);
                DateTime somePayloadDateTime = DateTime.MinValue + TimeSpan.FromSeconds(this._lastFullPayloadTime);
                DateTime nextScanDue = scanRemainingOld > 0 ? _dateTimeUtils.CurrentTimeUtc + TimeSpan.FromSeconds(scanRemainingOld) : this._dateTimeUtils.CurrentTimeUtc;
                this._logger.Log(LogLevel.Trace, "OnPolicyChange: Last scan time: " + someDateTime.ToString("u") + ". Last payload send attempt: " + _lastPayloadSendAttemptUtc.ToString("u") + ". Last payload sent: " + somePayloadDateTime.ToString("u") + ". Next scan due at: " + nextScanDue.ToString("u") + ".");
            }
        }

        /// <summary>
        /// Updates the field first, so the in-memory schedule changes even when the registry write
        /// fails. Failing to open the hive, open the key for writing or write the value is logged
        /// and gives false.
        /// </summary>
        public bool SetLastScanTime(long lastScan)
        {
            bool result = true;
            _lastScanTime = lastScan;
            try
            {
                var hklm32 = _regUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Registry32Bit);
                if (hklm32 == null)
                {
                    throw new Exception("ApplicationScanner: Failed to open 32-bit HKEY_LOCAL_MACHINE hive.");
                }
                var key = hklm32.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\QuasaliaSngSvc", true);
                if (key == null)
                {
                    throw new Exception(string.Format("ApplicationScanner: Failed to open service registry key {0}", "SYSTEM\\CurrentControlSet\\Services\\QuasaliaSngSvc"));
                }
                if (key != null && !key.SetValueInt64("LastFullScanTime", lastScan))
                {
                    throw new Exception(string.Format("ApplicationScanner: Failed to write last scan time to registry"));
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, e.Message);
                result = false;
            }

            DateTime someDateTime = DateTime.MinValue + TimeSpan.FromSeconds(_lastScanTime);
            DateTime somePayloadDateTime = DateTime.MinValue + TimeSpan.FromSeconds(_lastFullPayloadTime);
            _logger.Log(LogLevel.Debug, "SetLastScanTime Last scan time: " + someDateTime.ToString("u") + ". Last payload send attempt: " + _lastPayloadSendAttemptUtc.ToString("u") + ". Last payload sent: " + somePayloadDateTime.ToString("u") + ".");
            return result;
        }

        /// <summary>
        /// Persists the state name as text under LastScanState, which the constructor reads back
        /// through CheckLastScanState at the next start; returns false after logging if any
        /// registry step fails.
        /// </summary>
        public bool SetLastScanState(ScanState lastScanState)
        {
            bool result = true;
            _lastScanState = lastScanState;
            try
            {
                var hklm32 = _regUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Registry32Bit);
                if (hklm32 == null)
                {
                    throw new Exception("SetLastScanState: Failed to open 32-bit HKEY_LOCAL_MACHINE hive.");
                }
                var key = hklm32.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\QuasaliaSngSvc", true);
                if (key == null)
                {
                    throw new Exception(string.Format("SetLastScanState: Failed to open service registry key {0}", "SYSTEM\\CurrentControlSet\\Services\\QuasaliaSngSvc"));
                }
                if (key != null && !key.SetValueString("LastScanState", lastScanState.ToString()))
                {
                    throw new Exception("SetLastScanState: Failed to write LastScanState to registry");
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, e.Message);
                result = false;
            }
            _logger.Log(LogLevel.Debug, "SetLastScanState: " + lastScanState.ToString());
            return result;
        }

        /// <summary>
        /// Besides storing and persisting the time, this raises _lastPayloadSendAttemptUtc to the
        /// same moment when that moment is later. A successful send therefore also counts as an
        /// attempt for the cooloff, while a backdated value leaves the attempt time as it is.
        /// </summary>
        public bool SetLastFullPayloadTime(long lastTime)
        {
            bool result = true;
            _lastFullPayloadTime = lastTime;
            DateTime someDateTime = DateTime.MinValue + TimeSpan.FromSeconds(_lastFullPayloadTime);
            if (someDateTime > _lastPayloadSendAttemptUtc)
            {
                this._lastPayloadSendAttemptUtc = someDateTime;
            }
            try
            {
                var hklm32 = _regUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Registry32Bit);
                if (hklm32 == null)
                {
                    throw new Exception("ApplicationScanner: Failed to open 32-bit HKEY_LOCAL_MACHINE hive.");
                }
                var key = hklm32.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\QuasaliaSngSvc", true);
                if (key == null)
                {
                    throw new Exception(string.Format("ApplicationScanner: Failed to open service registry key {0}", "SYSTEM\\CurrentControlSet\\Services\\QuasaliaSngSvc"));
                }
                if (key != null && !key.SetValueInt64("LastFullPayloadTime", lastTime))
                {
                    throw new Exception(string.Format("ApplicationScanner: Failed to write last full payload time to registry"));
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, e.Message);
                result = false;
            }

            DateTime someDateTime2 = DateTime.MinValue + TimeSpan.FromSeconds(_lastScanTime);
            DateTime somePayloadDateTime2 = DateTime.MinValue + TimeSpan.FromSeconds(_lastFullPayloadTime);
            _logger.Log(LogLevel.Debug, "SetLastFullPayloadTime. Last scan time: " + someDateTime2.ToString("u") + ". Last payload send attempt: " + _lastPayloadSendAttemptUtc.ToString("u") + ". Last payload sent: " + somePayloadDateTime2.ToString("u") + ".");
            return result;
        }

        /// <summary>
        /// Returns the held payload reference itself; Scan replaces the reference rather than
        /// modifying the object it points to.
        /// </summary>
        public IApplicationPayload GetLastFullPayload()
        {
            lock (this._lastScanPayload)
            {
                return this._lastScanPayload;
            }
        }

        /// <summary>
        /// Returns false when no payload is held; otherwise gives the HasCorrelated flag that
        /// FullScan set, or that came from the loaded last scan file.
        /// </summary>
        public bool IsLastFullPayloadCorrelated()
        {
            bool correlated = false;

            lock (this._lastScanPayload)
            {
                if(this._lastScanPayload != null)
                {
                    correlated = this._lastScanPayload.HasCorrelated;
                }
            }

            return correlated;
        }

        /// <summary>
        /// Returns null for empty input or when no last payload exists. Otherwise the first
        /// application in list order with a file path exactly equal to the lowercased input wins;
        /// for example, C:\Tools\App.EXE matches only a stored c:\tools\app.exe.
        /// </summary>
        public Application GetRegisteredApplication(string executablePath)
        {
            Application app = null;
            if (null == this._lastScanPayload || string.IsNullOrEmpty(executablePath))
            {
                return app;
            }

            // Matching requires stored evidence paths to be lowercase. Applications with null
            // Evidence or FileSystem are skipped.
            string executablePathLower = executablePath.ToLower();

            app = this._lastScanPayload.Applications.FirstOrDefault(p => p?.Evidence?.FileSystem?.Files?.Count(f => f?.Path == executablePathLower) > 0);

            return app;
        }
        #endregion public Methods

        #region private Methods

        /// <summary>
        /// Counted as removed: visible, not found by the quick scan, not flagged as added or
        /// updated, and carrying an empty service name list.
        /// </summary>
        private bool IsRemovedApplication(Application a)
        {
            bool removed = (a != null) && (a.Evidence?.Service?.ServiceNames?.Count == 0) && !a.QuickScanFound && !a.AddedOrUpdated && a.IsVisible;
            if (removed)
            {
                _logger.Log(LogLevel.Trace, "App removed " + a.Id + ":" + a.Name + " version:" + a.Version);
            }
            return removed;
        }

        /// <summary>
        /// Counted as changed: visible and flagged as added or updated, with an empty service name
        /// list, whether or not the quick scan found it.
        /// </summary>
        private bool IsChangedApplication(Application a)
        {
            bool changed = (a != null) && (a.Evidence?.Service?.ServiceNames?.Count == 0) && a.AddedOrUpdated && a.IsVisible;
            if (changed)
            {
                _logger.Log(LogLevel.Trace, "App Changed " + a.Id + ":" + a.Name + " version:" + a.Version);
            }
            return changed;
        }

        /// <summary>
        /// Counted as newly hidden: found by the quick scan and flagged as added or updated but no
        /// longer visible; being invisible keeps it out of the changed count.
        /// </summary>
        private bool IsNowHiddenApplication(Application a)
        {
            bool nowHidden = (a != null) && (a.Evidence?.Service?.ServiceNames?.Count == 0) && a.QuickScanFound && a.AddedOrUpdated && !a.IsVisible;
            if (nowHidden)
            {
                _logger.Log(LogLevel.Trace, "App now Hidden " + a.Id + ":" + a.Name + " version:" + a.Version);
            }
            return nowHidden;
        }

        #endregion private Methods
    }
}
