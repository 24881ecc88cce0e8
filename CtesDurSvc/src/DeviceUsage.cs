/*
 * Keeps a per-day usage report for the machine: minutes of use per hour, plus a list of events
 * such as logon, logoff, sleep, wake and public IP changes. The report is stored as
 * TempPath\yyyyMMdd.json, and the previous write is kept as a .bak beside it. CollectUsage is
 * called with the local time on each tick; it rolls the report over on a new date, decides from
 * sessions, monitor power and the screen saver whether the minute counts, and passes it to
 * AddUsage. RecordEvent appends events and collapses bursts of sleep and wake. HandleOutputFiles
 * turns earlier days' json into verified zips in the outbox. _reportLock guards the report and its
 * files, _networkDetailsLock the cached addresses, and _sessions is locked on itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Ixbeza.Common;
using Ixbeza.Compression;
using CtesUsgSvc;

namespace CtesDurSvc
{
    /// <summary>
    /// The lock statement in C# is reentrant for the thread holding it. That is why nested calls
    /// that take _reportLock again, such as HandleNewDate inside AddUsage or HandleOutputFiles
    /// inside Init, do not deadlock.
    /// </summary>
    public class DeviceUsage : IDeviceUsage
    {
        const int period = 60000;

        /// <summary>
        /// The report for the day being collected. Init replaces it with the parsed stored json
        /// when one exists, and HandleNewDate replaces it with a fresh factory report when the date
        /// turns over.
        /// </summary>
        IUsageReport _currentUsageReport;
        /// <summary>
        /// The newest event in the report. AddUsage stamps it on any hour entry that receives
        /// minutes; HandleNewDate clears it and Init restores it from the stored events.
        /// </summary>
        UsageEvent _lastEvent;

        /// <summary>
        /// Cached network details that are copied into every event other than sleep and shutdown.
        /// They are replaced by the IP change handler and by RecordEvent.
        /// </summary>
        string _publicIPv4 = string.Empty, _publicIPv6 = string.Empty, _localIPv4 = string.Empty, _localIPv6 = string.Empty, _gatewayAddressIPv4 = string.Empty, _gatewayAddressIPv6 = string.Empty;

        readonly ILogService _logger;
        readonly IRegistryUtils _regUtils;
        readonly IUserSidHelpers _userSidHelpers;
        readonly IMonitorIpChange _monitorIpChange;
        readonly IJSONLib _jsonLib;
        readonly ISessionManagement _sessionManagement;
        readonly IProcessUtils _processUtils;
        readonly IFileSystemUtils _fileSystemUtils;
        readonly IUsageReportFactory _usageReportFactory;
        readonly IDateTimeUtils _dateTimeUtils;
        readonly ICompressionUtils _compression;
        readonly IPolicyConfig _policyConfig;

        /// <summary>
        /// Only its length is used, as the minimum length a decompressed report must have in
        /// CompareCompressedFile.
        /// </summary>
        readonly string minimalreport = "{reportDate':'yyyy-MM-dd-zz:zz','events':[],'usage':[]}";

        /// <summary>
        /// Compared with each IP change notification's domain to tell a domain change apart from a
        /// plain address change.
        /// </summary>
        string _domain = string.Empty;
        /// <summary>
        /// Changed through SetMonitorPowerStatus. While it is false, only remote sessions can count
        /// a minute of usage.
        /// </summary>
        bool _monitorPoweredOn = true;

        /// <summary>
        /// Known sessions keyed by id, kept only when they have a username, so that a later logoff
        /// can still name its user. Entries are added by Init and CollectUsage and removed when
        /// RecordEvent handles a logoff.
        /// </summary>
        Dictionary<uint, SessionInfo> _sessions = new Dictionary<uint, SessionInfo>();

        /// <summary>
        /// Guards _currentUsageReport, _lastEvent and the json, bak and zip files for the report
        /// day.
        /// </summary>
        readonly object _reportLock = new object();
        readonly object _networkDetailsLock = new object();

        /// <summary>
        /// Only stores the dependencies. No files, sessions or network details are touched until
        /// Init runs.
        /// </summary>
        public DeviceUsage(ILogService logger, IRegistryUtils regUtils, IUserSidHelpers userSidHelpers, IMonitorIpChange monitorIpChange, IJSONLib jsonLib, ISessionManagement sessionManagement, IProcessUtils processUtils, IFileSystemUtils fileSystemUtils, IUsageReportFactory usageReportFactory, IDateTimeUtils dateTimeUtils, ICompressionUtils compression, IPolicyConfig policyConfig)
        {
            _logger = logger;
            _regUtils = regUtils;
            _userSidHelpers = userSidHelpers;
            _monitorIpChange = monitorIpChange;
            _jsonLib = jsonLib;
            _sessionManagement = sessionManagement;
            _processUtils = processUtils;
            _fileSystemUtils = fileSystemUtils;
            _usageReportFactory = usageReportFactory;
            _dateTimeUtils = dateTimeUtils;
            _compression = compression;
            _policyConfig = policyConfig;
        }

        /// <summary>
        /// Checks a zip by extracting it into Constants.ComparePath and comparing the extracted
        /// file, which has inputFile's name, against compare. It returns true only when extraction
        /// succeeded and the text equals compare exactly and is not shorter than minimalreport. On
        /// a mismatch the zip is deleted; any exception also returns false. The compare folder is
        /// cleaned up afterwards in every case.
        /// </summary>
        public bool CompareCompressedFile(string inputZip, string inputFile, string compare)
        {
            // Starts as true, and every failure path below sets it to false.
            var ret = true;
            _logger.Log(LogLevel.Debug, "CompareCompressedFile: Begin");
            var temporaryFolder = Constants.ComparePath;
            // The extracted copy is looked up under the same file name as the source json, inside
            // the temporary folder.
            var outputFile = Path.Combine(temporaryFolder, Path.GetFileName(inputFile));
            try
            {
                EnsurePathExists(temporaryFolder);

                if (_compression.DecompressZip(inputZip, temporaryFolder))
                {
                    var zipContent = _fileSystemUtils.FileReadAllText(outputFile);
                    
                    // A matching text that is shorter than minimalreport still counts as a
                    // failure, so the zip is deleted.
                    if (zipContent != compare || zipContent.Length < minimalreport.Length)
                    {
                        _logger.Log(LogLevel.Debug, "Content: " + zipContent);
                        _logger.Log(LogLevel.Debug, "Compare: " + compare);
                        _logger.Log(LogLevel.Debug, "Length: " + zipContent.Length.ToString());

                        _logger.Log(LogLevel.Debug, "File does not match. Deleting " + inputZip);
                        // Only the zip is removed; the source json stays on disk, so a later
                        // HandleOutputFiles pass tries again.
                        File.Delete(inputZip);
                        ret = false;
                    }
                }
                else
                {
                    _logger.Log(LogLevel.Error, "CompareCompressedFile: Failed to decompress compare file " + inputZip);
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, "CompareCompressedFile: Exception comparing compressed files: " + ex.Message);
                ret = false;
            }

            // Cleanup is in its own try so that a failure to delete cannot change the result
            // already decided above.
            try
            {
                // Clean up temporary folder and file
                if (_fileSystemUtils.FileExists(outputFile))
                {
                    _fileSystemUtils.FileDelete(outputFile, true);
                }
                if (_fileSystemUtils.DirectoryExists(temporaryFolder))
                {
                    // The folder is deleted recursively, so anything else placed under
                    // Constants.ComparePath is lost as well.
                    _fileSystemUtils.DirectoryDelete(temporaryFolder, true);
                }

            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Debug, "CompareCompressedFile: Unable to cleanup temporary files: " + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Compresses input into output. Failures are only logged and nothing is returned, so
        /// callers must check the output themselves; HandleOutputFiles does this through
        /// CompareCompressedFile and the size checks.
        /// </summary>
        public void SaveCompressedFile(string input, string output)
        {
            try
            {
                if (!_compression.CompressFile(input, output))
                {
                    _logger.Log(LogLevel.Error, "SaveCompressedFile: Failed to compress input file " + input);
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, "SaveCompressedFile: Exception saving compressed file " + input + " to " + output + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Ships every stored daily json in TempPath whose path does not contain reportTimeLocal's
        /// yyyyMMdd. Each file is cleaned of NUL characters, restored from its .bak if empty,
        /// zipped into TempPath, verified, size-checked, and moved to OutboxPath. For a report day
        /// D, D.json becomes OutboxPath\DURD.zip. The json and .bak are deleted only after the
        /// outbox zip passes its size check, so any earlier failure leaves them for the next call.
        /// </summary>
        public void HandleOutputFiles(DateTime reportTimeLocal)
        {
            lock(_reportLock)
            {
                _logger.Log(LogLevel.Debug, "HandleOutputFiles: Begin");
                try
                {
                    EnsurePathExists(Constants.TempPath);
                    EnsurePathExists(Constants.OutboxPath);

                    // The current day is skipped because its json is still being rewritten by
                    // WriteJson.
                    var todaysDate = reportTimeLocal.ToString("yyyyMMdd");
                    _logger.Log(LogLevel.Debug, "HandleOutputFiles: Enumerating pending reports that don't match current template " + todaysDate + ".json");
                    // Only *.json files are listed, so a .bak is handled only together with a json
                    // of the same name.
                    var files = _fileSystemUtils.EnumerateFiles(Constants.TempPath, false, new string[] { "*.json" });
                    if (files != null)
                    {
                        foreach (var outputFile in files)
                        {
                            try
                            {
                                // This is a substring test on the whole path, so any path
                                // containing today's eight digits is skipped.
                                if (!outputFile.Contains(todaysDate))
                                {
                                    _logger.Log(LogLevel.Debug, "HandleOutputFiles: Found non-template report " + outputFile);

                                    var filename = Path.GetFileName(outputFile);
                                    if (filename != null)
                                    {
                                        var filesize = (long)0;
                                        var noext = Path.GetFileNameWithoutExtension(filename);
                                        // Uses the same backup name that WriteJson produces: the
                                        // file's stem with a .bak extension.
                                        var backupFile = Path.Combine(Path.GetDirectoryName(outputFile), string.Format("{0}.bak", noext));

                                        var jsons = _fileSystemUtils.FileReadAllText(outputFile);
                                        // NUL characters are removed before the length test, so a
                                        // file made up only of NULs counts as empty. The stripped
                                        // text is also what the zip is compared against.
                                        jsons = jsons.Replace("\0", "");

                                        // An empty report is deleted and replaced by its backup.
                                        // If no backup exists the day is dropped and the loop
                                        // moves to the next file.
                                        if (jsons.Length == 0)
                                        {
                                            _logger.Log(LogLevel.Warning, "HandleOutputFiles: Found null usage report '" + outputFile + "'");
                                            
                                            _fileSystemUtils.FileDelete(outputFile, true);

                                            if (_fileSystemUtils.FileExists(backupFile))
                                            {
                                                // The backup is moved to the json's name so the
                                                // remaining steps treat it as the report.
                                                if (!_fileSystemUtils.FileMove(backupFile, outputFile, true))
                                                {
                                                    _logger.Log(LogLevel.Warning, "HandleOutputFiles: Failed to restore backup report '" + backupFile + "'");
                                                    _fileSystemUtils.FileDelete(backupFile, true);
                                                    continue;
                                                }

                                                jsons = _fileSystemUtils.FileReadAllText(outputFile);
                                                jsons = jsons.Replace("\0", "");

                                                if (jsons.Length == 0)
                                                {
                                                    _logger.Log(LogLevel.Warning, "HandleOutputFiles: Found null backup report '" + backupFile + "'");
                                                    _fileSystemUtils.FileDelete(backupFile, true);
                                                    continue;
                                                }
                                            }
                                            else
                                            {
                                                continue;
                                            }
                                        }

                                        // The zip is built in TempPath first, so an unverified zip
                                        // never appears in the outbox.
                                        var tempFile = Path.Combine(Constants.TempPath, string.Format("DUR{0}.zip", noext));
                                        _logger.Log(LogLevel.Debug, "HandleOutputFiles: Temp payload - " + jsons);
                                        // Compresses the file as it is on disk.
                                        // CompareCompressedFile then checks the round trip against
                                        // jsons and deletes the zip when they differ.
                                        SaveCompressedFile(outputFile, tempFile);
                                        if(CompareCompressedFile(tempFile, outputFile, jsons))
                                        {
                                            if (_fileSystemUtils.FileExists(tempFile))
                                            {
                                                _logger.Log(LogLevel.Debug, "HandleOutputFiles: Temp payload created - " + tempFile);
                                                filesize = _fileSystemUtils.FileLength(tempFile);
                                                // A length of -1 is treated as 0, which sends the
                                                // file into the too-small branch below.
                                                if (filesize == -1) filesize = 0;

                                                // Zips of 23 bytes or fewer are deleted rather than
                                                // sent.
                                                if (filesize <= 23)
                                                {
                                                    _logger.Log(LogLevel.Debug, "HandleOutputFiles: Deleting file " + tempFile + " due to invalid length");
                                                    _fileSystemUtils.FileDelete(tempFile, true);
                                                }
                                                else
                                                {
                                                    var outputZip = Path.Combine(Constants.OutboxPath, string.Format("DUR{0}.zip", noext));
                                                    _logger.Log(LogLevel.Debug, "HandleOutputFiles: FileMove " + tempFile + " to " + outputZip);
                                                    // The size is checked again after the move. Only an
                                                    // outbox zip larger than 23 bytes lets the source
                                                    // json and its .bak be deleted.
                                                    if (_fileSystemUtils.FileMove(tempFile, outputZip, true))
                                                    {
                                                        filesize = _fileSystemUtils.FileLength(outputZip);
                                                        if (filesize <= 23)
                                                        {
                                                            _logger.Log(LogLevel.Error, string.Format("HandleOutputFiles: Invalid length for payload file {0}: {1}", outputZip, filesize));
                                                            _fileSystemUtils.FileDelete(outputZip, true);
                                                        }
                                                        else
                                                        {
                                                            _logger.Log(LogLevel.Information, "HandleOutputFiles: Successfully generated payload " + outputZip);
                                                            // The source files are deleted last, so every
                                                            // failure before this point keeps the json for a
                                                            // retry.
                                                            _fileSystemUtils.FileDelete(outputFile, true);
                                                            _fileSystemUtils.FileDelete(backupFile, true);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                _logger.Log(LogLevel.Error, "HandleOutputFiles: Output file does not exist: " + tempFile);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Each file has its own catch, so one bad file does not stop the
                                // others from being processed.
                                _logger.Log(LogLevel.Warning, "HandleOutputFiles: Failed to process output file \"" + outputFile + "\" Exception: " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Warning, "HandleOutputFiles: Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Creates the folders and ships earlier days' reports. It then loads today's stored json,
        /// or its backup, over a fresh factory report, and restores _lastEvent. Next it caches the
        /// domain and addresses, subscribes to IP changes and preloads sessions. It returns false
        /// only when the factory yields null; other exceptions are logged and it still returns
        /// true.
        /// </summary>
        public bool Init()
        {
            try
            {
                _logger.Log(LogLevel.Information, string.Format("Init: monitorOn: {0}", _monitorPoweredOn));
                EnsurePathExists(Constants.OutboxPath);
                EnsurePathExists(Constants.TempPath);
                lock (_reportLock)
                {
                    // Local time derived from the UTC clock; here it only decides which stored
                    // files count as today's.
                    var reportTimeLocal = _dateTimeUtils.CurrentTimeUtc.ToLocalTime();

                    // Earlier days are shipped before today's file is read, so only the current
                    // day's data is loaded below.
                    HandleOutputFiles(reportTimeLocal);
                    _currentUsageReport = _usageReportFactory.Create();
                    if (_currentUsageReport == null)
                    {
                        _logger.Log(LogLevel.Critical, "Init: Unable to create usage report!  Exiting...");
                        return false;
                    }

                    // ReadStoredResult chooses the file from _dateTimeUtils.CurrentTimeLocal,
                    // which is a separate clock read from reportTimeLocal above.
                    var oldJsonString = ReadStoredResult();

                    if (!string.IsNullOrEmpty(oldJsonString))
                    {
                        try
                        {
                            var parsedOldResult = _jsonLib.FromJsonToObject<UsageReport>(oldJsonString);
                            if (parsedOldResult != null)
                            {
                                // Taking the stored report keeps the minutes and events already
                                // gathered today across a restart of the service.
                                _currentUsageReport = parsedOldResult;
                            }
                            else
                            {
                                _logger.Log(LogLevel.Error, "Init: Failed to parse stored report json " + oldJsonString + ", using template");
                            }
                        } catch(Exception ex)
                        {
                            _logger.Log(LogLevel.Error, "Init: Exception parsing stored report json " + oldJsonString + ": " + ex.Message + ", using template");
                        }
                    }

                    _logger.Log(LogLevel.Information, "Init: Current usage report date: " + _currentUsageReport.reportDateISO.ToString("yyyyMMdd"));

                    // The newest event by eventDate becomes _lastEvent again. It is null when the
                    // report has no events.
                    _lastEvent = _currentUsageReport.events.OrderByDescending(e => e.eventDate).FirstOrDefault();
                }

                _domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                _monitorIpChange.GetNetworkInfo(out _localIPv4, out _localIPv6, out _publicIPv4, out _publicIPv6, out _gatewayAddressIPv4, out _gatewayAddressIPv6);
                // From here on, address changes reach the class through
                // _monitorIpChange_IpChanged.
                _monitorIpChange.IpChanged += _monitorIpChange_IpChanged;

                // This is to preload sessions to track later so that we don't log informational or misses
                var sessions = _sessionManagement.EnumerateSessions();
                // Only sessions with a username are kept, and an id that is already known is not
                // replaced.
                lock (_sessions)
                {
                    foreach (var session in sessions)
                    {
                        if (!string.IsNullOrEmpty(session.Username) && !_sessions.ContainsKey(session.Id))
                        {
                            _sessions.Add(session.Id, session);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Log(LogLevel.Warning, "Init: Exception: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Reacts to IP change notifications. When the domain differs and either public address is
        /// present, a publicIpChange event is recorded, and RecordEvent stores the new details from
        /// the argument. When the domain is the same, the cached details are replaced only if a
        /// non-empty public IPv4 or IPv6 differs from the cached value, ignoring case; no event is
        /// recorded in that case.
        /// </summary>
        void _monitorIpChange_IpChanged(object sender, MonitorIpChangeArgs e)
        {
            if (e.Domain != _domain)
            {
                // The new domain is kept even when both public addresses are empty and no event is
                // recorded.
                _domain = e.Domain;
                if (!string.IsNullOrEmpty(e.PublicIPv4) || !string.IsNullOrEmpty(e.PublicIPv6))
                {
                    RecordEvent(_dateTimeUtils.CurrentTimeUtc.ToLocalTime(), UsageEventTypes.publicIpChange, uint.MaxValue, e);
                }
            } else
            {
                // For example, with the cached public IPv4 A and an event bringing B under the
                // same domain, diffIp becomes true and all seven fields are taken from the event
                // as given.
                var diffIp = false;
                if (!string.IsNullOrEmpty(e.PublicIPv4) && !string.Equals(e.PublicIPv4, _publicIPv4, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Log(LogLevel.Information, "IpChanged: Public IPv4 changed from [" + _publicIPv4 + "] to [" + e.PublicIPv4 + "]");
                    diffIp = true;
                }

                if (!string.IsNullOrEmpty(e.PublicIPv6) && !string.Equals(e.PublicIPv6, _publicIPv6, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Log(LogLevel.Information, "IpChanged: Public IPv6 changed from [" + _publicIPv6 + "] to [" + e.PublicIPv6 + "]");
                    diffIp = true;
                }

                if (diffIp)
                {
                    lock (_networkDetailsLock)
                    {
                        _domain = e.Domain;
                        _localIPv4 = e.LocalIPv4;
                        _localIPv6 = e.LocalIPv6;
                        _publicIPv4 = e.PublicIPv4;
                        _publicIPv6 = e.PublicIPv6;
                        _gatewayAddressIPv4 = e.GatewayIPv4;
                        _gatewayAddressIPv6 = e.GatewayIPv6;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the current report for reportTimeLocal's day only when that day's json is
        /// missing, so an existing file is never overwritten here.
        /// </summary>
        public void CreateOutputFile(DateTime reportTimeLocal)
        {
            lock (_reportLock)
            {
                var outputFileName = Path.Combine(Constants.TempPath, string.Format("{0}.json", reportTimeLocal.ToString("yyyyMMdd")));
                if (!_fileSystemUtils.FileExists(outputFileName))
                {
                    _logger.Log(LogLevel.Information, "CreateOutputFile: Creating initial usage report: " + outputFileName);
                    WriteJson(reportTimeLocal);
                }
            }
        }

        /// <summary>
        /// Returns today's json text, by the local clock, with NUL characters removed. If the text
        /// is empty, the json is deleted and the .bak text is returned instead; an empty .bak is
        /// deleted too. The .bak is read only when the json exists but is empty. The method returns
        /// an empty string when the json is missing or an exception occurs.
        /// </summary>
        public string ReadStoredResult()
        {
            string ret = string.Empty;
            try
            {
                EnsurePathExists(Constants.TempPath);
                var outputFileName = string.Format("{0}.json", _dateTimeUtils.CurrentTimeLocal.ToString("yyyyMMdd"));
                var outputFile = Path.Combine(Constants.TempPath, outputFileName);


                if (_fileSystemUtils.FileExists(outputFile))
                {
                    ret = _fileSystemUtils.FileReadAllText(outputFile);
                    if (!string.IsNullOrEmpty(ret))
                    {
                        ret = ret.Replace("\0", "");
                    }

                    if (string.IsNullOrEmpty(ret))
                    {
                        _logger.Log(LogLevel.Error, "ReadStoredResult: Empty usage report '" + outputFile + "', attempting to restore backup report");
                        _fileSystemUtils.FileDelete(outputFile, true);

                        // Attempt to restore backup
                        var backupFile = Path.Combine(Path.GetDirectoryName(outputFile), string.Format("{0}.bak", Path.GetFileNameWithoutExtension(outputFile)));
                        // When no backup exists, the empty string is returned and Init keeps the
                        // factory report.
                        if (_fileSystemUtils.FileExists(backupFile))
                        {
                            ret = _fileSystemUtils.FileReadAllText(backupFile);
                            if (!string.IsNullOrEmpty(ret))
                            {
                                ret = ret.Replace("\0", "");
                            }

                            if (string.IsNullOrEmpty(ret))
                            {
                                _logger.Log(LogLevel.Error, "ReadStoredResult: Empty backup report '" + backupFile + "', cannot load previous usage.");
                                _fileSystemUtils.FileDelete(backupFile, true);
                            }
                        }
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, "ReadStoredResult: Exception: " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Serializes the current report to TempPath\yyyyMMdd.json for reportTimeLocal's day. The
        /// existing json is first moved to the .bak, so the backup always holds the previous write.
        /// The new text is written through FileWriteAtomic from an in-memory stream. Failures are
        /// logged, not thrown.
        /// </summary>
        public void WriteJson(DateTime reportTimeLocal)
        {
            try
            {
                string jsonString = string.Empty;

                EnsurePathExists(Constants.TempPath);
                var outputFileName = string.Format("{0}.json", reportTimeLocal.ToString("yyyyMMdd"));
                var outputFile = Path.Combine(Constants.TempPath, outputFileName);
                var backupFile = Path.Combine(Constants.TempPath, string.Format("{0}.bak", reportTimeLocal.ToString("yyyyMMdd")));

                lock (_reportLock)
                {
                    if (_fileSystemUtils.FileExists(outputFile))
                    {
                        // Moving the old file before writing means that if the write fails, the
                        // .bak still holds the last good report. ReadStoredResult and
                        // HandleOutputFiles restore from it.
                        _fileSystemUtils.FileMove(outputFile, backupFile, true);
                    }

                    jsonString = _jsonLib.ToJson(_currentUsageReport);
                    using (MemoryStream m = new MemoryStream())
                    {
                        using (StreamWriter writer = new StreamWriter(m))
                        {
                            writer.Write(jsonString);
                            // Without the flush, text still in the StreamWriter's buffer would not
                            // have reached the MemoryStream, and the written file could come out
                            // short or empty.
                            writer.Flush();
                            // Rewinds the stream so FileWriteAtomic reads it from the first byte.
                            m.Position = 0;
                            if(!_fileSystemUtils.FileWriteAtomic(outputFile, m)) {
                                _logger.Log(LogLevel.Warning, "WriteJson: Failed to write usage report " + outputFile);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, "WriteJson: Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets entry.lastEvent to _lastEvent and returns true when the two differed according to
        /// !=.
        /// </summary>
        public bool UpdateUsageWithLastEvent(UsageEntry entry)
        {
            var updated = false;
            if (entry.lastEvent != _lastEvent)
            {
                entry.lastEvent = _lastEvent;
                updated = true;
            }
            return updated;
        }

        /// <summary>
        /// Adds minutesOfUsage to the entry for reportTimeLocal's hour, creating the entry if
        /// needed, after any date turnover. The json is rewritten only when the stored minute count
        /// changed.
        /// </summary>
        public void AddUsage(int minutesOfUsage, DateTime reportTimeLocal)
        {
            int currentHour = reportTimeLocal.Hour;
            try
            {
                lock (_reportLock)
                {
                    HandleNewDate(reportTimeLocal);

                    // -1 makes a newly created entry count as changed even with 0 minutes. For
                    // example, the first call in hour 14 with 0 minutes adds {hour 14, 0}; since 0
                    // != -1, WriteJson runs. A later 0-minute call in that hour gives 0 == 0 and
                    // skips the write.
                    int beforeMinutes = -1;
                    var usageEntry = _currentUsageReport.usage.Where(e => e.hour == currentHour).FirstOrDefault();
                    if (usageEntry == null)
                    {
                        usageEntry = new UsageEntry()
                        {
                            hour = currentHour,
                            minutesInUse = 0
                        };
                        _currentUsageReport.usage.Add(usageEntry);
                    }
                    else
                    {
                        beforeMinutes = usageEntry.minutesInUse;
                    }

                    usageEntry.minutesInUse = usageEntry.minutesInUse + minutesOfUsage;

                    bool update = usageEntry.minutesInUse != beforeMinutes;
                    // Only calls that add minutes stamp the last event. In that case update is
                    // already true, so a changed lastEvent is written out as well.
                    if (minutesOfUsage > 0)
                    {
                        UpdateUsageWithLastEvent(usageEntry); // In case credible event or network changes, ensure we report the lastEvent for this entry
                    }


                    if (update)
                    {
                        WriteJson(reportTimeLocal);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, "AddUsage: Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// When the date has turned over, starts an empty report, ships the previous day's json
        /// through HandleOutputFiles, and writes the new day's first json. Callers hold
        /// _reportLock.
        /// </summary>
        public void HandleNewDate(DateTime reportTimeLocal)
        {
            if(CheckNewDate(reportTimeLocal))
            {
                // Cleared so that an event from the previous day is not stamped onto the new day's
                // hour entries.
                _lastEvent = null;
                _currentUsageReport = _usageReportFactory.Create();
                _logger.Log(LogLevel.Information, "HandleNewDate: Creating new usage report for: " + _currentUsageReport.reportDateISO.ToString("yyyyMMdd"));

                HandleOutputFiles(reportTimeLocal);
                WriteJson(reportTimeLocal);
            }
        }

        /// <summary>
        /// Returns true when there is no current report, or when reportTimeLocal's year, month or
        /// day differs from the report's reportDate; the time of day is ignored. For example, 23:59
        /// on the report's day gives false, and 00:00 on the following day gives true.
        /// </summary>
        public bool CheckNewDate(DateTime reportTimeLocal)
        {
            var dateTurnover = true;
            if (_currentUsageReport != null)
            {
                var now = reportTimeLocal;
                if (now.Year == _currentUsageReport.reportDate.Year)
                {
                    if (now.Month == _currentUsageReport.reportDate.Month)
                    {
                        if (now.Day == _currentUsageReport.reportDate.Day)
                        {
                            dateTurnover = false;
                        }
                    }
                }
            }
            return dateTurnover;
        }

        /// <summary>
        /// Returns true when a running process with a .scr extension has a path equal to the screen
        /// saver path, ignoring case. That path is fetched once, at the first .scr process; if it
        /// is empty, the scan stops and returns false. Processes that throw
        /// InvalidOperationException are skipped, and a ManagementException ends the scan with
        /// false.
        /// </summary>
        public bool checkScreenSaverInMemory()
        {
            _logger.Log(LogLevel.Debug, "checkScreenSaverInMemory: Begin");
            try
            {
                string screenSaverPath = null;
                var procs = _processUtils.GetProcesses("");
                foreach (var proc in procs)
                {
                    try
                    {
                        // Each process object is disposed when its check finishes, including when
                        // the method returns from inside this block.
                        using (proc)
                        {
                            if (Path.GetExtension(proc.Name).Equals(".scr", StringComparison.InvariantCultureIgnoreCase))
                            {
                                if (screenSaverPath == null)
                                {
                                    screenSaverPath = _userSidHelpers.GetScreenSaverPath();
                                    if (screenSaverPath == String.Empty)
                                    {
                                        break;
                                    }
                                }

                                var path = proc.Path;
                                _logger.Log(LogLevel.Debug, "checkScreenSaverInMemory: Potential screensaver path: " + path);
                                if (path.Equals(screenSaverPath, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    _logger.Log(LogLevel.Debug, "checkScreenSaverInMemory: ScreenSaver is running");
                                    return true;
                                }
                            }
                        }
                    }
                    catch (InvalidOperationException) { }
                }
            }
            catch (ManagementException ex)
            {
                _logger.Log(LogLevel.Warning, "checkScreenSaverInMemory - Exception running WMI query: " + ex.Message);
            }

            _logger.Log(LogLevel.Debug, "checkScreenSaverInMemory: ScreenSaver is not running");
            return false;
        }

        /// <summary>
        /// Runs one collection tick: date turnover, then today's file, then session enumeration,
        /// then the monitor and screen saver checks, then AddUsage. Each step wraps a failure in a
        /// new exception that names the step and rethrows it, so the later steps of that tick are
        /// skipped. AddUsage also runs with 0 minutes, so a new hour still gets its entry.
        /// </summary>
        public void CollectUsage(DateTime reportTimeLocal)
        {
            // Rises to 1 at most, so a tick adds one minute however many sessions are active.
            int updatedMinutes = 0;
            _logger.Log(LogLevel.Debug, string.Format("CollectUsage: Collecting usage for {0}...", reportTimeLocal));
            
            // Check to see if we have turned over the date
            try
            {
                lock (_reportLock)
                {
                    HandleNewDate(reportTimeLocal);
                }
            }
            catch(Exception ex)
            {
                throw new Exception("CollectUsage: Failed checking for date turnover: " + ex.Message, ex);
            }

            // Ensure there is an output file for the current day
            try
            {
                CreateOutputFile(reportTimeLocal);
            }
            catch (Exception ex)
            {
                throw new Exception("CollectUsage: Failed to create output file: " + ex.Message, ex);
            }

            bool updateUsage = false;
            bool remoteSessionOn = false;
            try
            {
                _logger.Log(LogLevel.Debug, "CollectUsage: Attempting to enumerate sessions...");
                
                // Sessions that start after Init are remembered here, so their logoffs can still
                // be named.
                foreach (var session in _sessionManagement.EnumerateSessions())
                {
                    lock(_sessions)
                    {
                        if (!string.IsNullOrEmpty(session.Username) && !_sessions.ContainsKey(session.Id))
                        {
                            _sessions.Add(session.Id, session);
                        }
                    }

                    // A session counts only when it is unlocked, in the WTSActive state, and has a
                    // TimeLoggedOn greater than zero.
                    if (session.IsUnlocked && session.State == WTS_CONNECTSTATE_CLASS.WTSActive && session.TimeLoggedOn > 0)
                    {
                        updateUsage = true;
                        _logger.Log(LogLevel.Debug, string.Format("CollectUsage: Session information for 'active' {0}({1}) State: '{2}'", session.WinStationName, session.Id, session.State)
                            + string.Format(" UserName: '{0}' ConnectTime: '{1}' DisconnectTime: '{2}'", session.Username, session.TimeConnected, session.TimeDisconnected)
                            + string.Format(" LastInputTime: '{0}' LogonTime: '{1}' IsRemote: '{2}'", session.LastInputTime, session.TimeLoggedOn, session.IsRemote));
                        // Records whether any counted session is remote, for the monitor check
                        // below.
                        remoteSessionOn = remoteSessionOn || session.IsRemote;
                    }
                    else
                    {
                        _logger.Log(LogLevel.Debug, string.Format("CollectUsage: Session information for 'inactive' {0}({1}) State: '{2}'", session.WinStationName, session.Id, session.State)
                            + string.Format(" UserName: '{0}' ConnectTime: '{1}' DisconnectTime: '{2}'", session.Username, session.TimeConnected, session.TimeDisconnected)
                            + string.Format(" LastInputTime: '{0}' LogonTime: '{1}' IsRemote: '{2}'", session.LastInputTime, session.TimeLoggedOn, session.IsRemote));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("CollectUsage: Failed to enumerate user sessions: " + ex.Message, ex);
            }
            
            // Disable powered-off monitors from being counted as usage
            if (!_monitorPoweredOn && !remoteSessionOn)
            {
                // For example, with the monitor off and only a local active session, the minute is
                // not counted. With the monitor off and an active remote session, it still counts.
                updateUsage = false;
            }

            // Check to see if screen saver is present in memory
            try
            {
                // A running screen saver overrides every session and suppresses the minute.
                if (checkScreenSaverInMemory())
                {
                    updateUsage = false;
                }
            }
            catch(Exception ex)
            {
                throw new Exception("CollectUsage: Failed to check for screen saver in memory: " + ex.Message, ex);
            }

            if (!updateUsage)
            {
                _logger.Log(LogLevel.Debug, "CollectUsage: No usage this minute");
            }
            else
            {
                _logger.Log(LogLevel.Debug, "CollectUsage: Will log usage this minute");
                updatedMinutes++;
            }
            // Log Usage
            try
            {
                AddUsage(updatedMinutes, reportTimeLocal);
            }
            catch (Exception ex)
            {
                throw new Exception("CollectUsage: Failed to update usage minute in report: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// Converts a date string to Unix seconds. If parsing fails, the default DateTimeOffset is
        /// kept, which yields a large negative value instead of an error.
        /// </summary>
        public static long ToUnixTime(string dateTimeString)
        {
            DateTimeOffset dateTimeOffSet;
            DateTimeOffset.TryParse(dateTimeString, out dateTimeOffSet);
            return dateTimeOffSet.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Builds an event stamped with the local event time and the local last boot time. Sleep
        /// and shutdown events carry only those. Other types also get username, org units, network
        /// details and any Wi-Fi SSID/BSSID. Under _reportLock, sleep and wake events within
        /// SleepWakeDelay seconds are collapsed, then the event is appended, becomes _lastEvent,
        /// and the json is rewritten. Exceptions are logged.
        /// </summary>
        public void RecordEvent(DateTime eventTimeLocal, UsageEventTypes eventType, uint sessionId = uint.MaxValue, MonitorIpChangeArgs ipChangeArg = null)
        {
            try
            {
                // The en-us culture and quoted separators give a fixed yyyy-MM-ddTHH:mm:ss+hh:mm
                // text whatever the machine's culture is.
                var usageEvent = new UsageEvent()
                {
                    eventType = eventType,
                    eventDateISO = eventTimeLocal.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz", CultureInfo.GetCultureInfo("en-us")),
                };
                
                // lastBootTimeISO
                var dt = _dateTimeUtils.LastSystemBootTimeUtc;
                dt = dt.ToLocalTime();
                usageEvent.lastBootTimeISO = dt.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz", CultureInfo.GetCultureInfo("en-us"));;

                // Sleep and shutdown skip everything below up to the collapsing step, including
                // HandleNewDate and the network refresh.
                if (eventType == UsageEventTypes.sleep || eventType == UsageEventTypes.shutdown)
                {
                    _logger.Log(LogLevel.Debug, string.Format("RecordEvent: username: , eventType: {0}, session: {1}", eventType, sessionId));
                }
                else
                {

                    // uint.MaxValue means no session was given, so the active console session is
                    // used instead.
                    if (sessionId == uint.MaxValue)
                    {
                        sessionId = _sessionManagement.GetActiveConsoleSession();
                        _logger.Log(LogLevel.Debug, string.Format("RecordEvent: No valid session id, using active console session id {0}", sessionId));
                    }

                    var username = "";
                    var orgUnits = "";

                    if (eventType == UsageEventTypes.logoff)
                    {
                        // Logoff does not send a session id producing garbage for username.
                        // Store sessions and lookup via id
                        SessionInfo sessionForId;
                        lock (_sessions)
                        {
                            // The username is built as Domain\User, or as WinStationName\User when
                            // there is no domain, or as the bare User otherwise. The entry is then
                            // removed, so a second logoff for the same id finds nothing and leaves
                            // the username empty.
                            if (_sessions.TryGetValue(sessionId, out sessionForId))
                            {
                                if (!string.IsNullOrEmpty(sessionForId.Domain))
                                {
                                    username = sessionForId.Domain + "\\" + sessionForId.Username;
                                }
                                else if (!string.IsNullOrEmpty(sessionForId.WinStationName))
                                {
                                    username = sessionForId.WinStationName + "\\" + sessionForId.Username;
                                }
                                else
                                {
                                    username = sessionForId.Username;
                                }

                                _sessions.Remove(sessionId);
                            }
                        }

                        // get Network Org Units
                        if (!String.IsNullOrEmpty(username))
                        {
                            // For a logoff, org units are looked up by name; other events look
                            // them up by session id.
                            orgUnits = _userSidHelpers.GetOrganizationalUnits(username);
                        }
                    }
                    else
                    {
                        // Event not a logoff so get the username from the session id
                        username = _sessionManagement.GetUsernameForSession(sessionId, true);
                        // get Network Org Units
                        orgUnits = _userSidHelpers.GetOrganizationalUnits(sessionId);

                        // return if a non active session is about to be logged
                        if(eventType == UsageEventTypes.logon && String.IsNullOrEmpty(username))
                        {
                            // A logon without a username is dropped completely: no event is added
                            // and no file is written.
                            _logger.Log(LogLevel.Information, string.Format("RecordEvent: logon from non active session with no username. session: {0}", sessionId));
                            return;
                        }
                    }

                    _logger.Log(LogLevel.Debug, string.Format("RecordEvent: username: {0}, eventType: {1}, session: {2}", username, eventType, sessionId));

                    // The date is checked before the event is added, so an event just after
                    // midnight lands in the new day's report.
                    lock (_reportLock)
                    {
                        // Check to see if we have turned over the date
                        HandleNewDate(eventTimeLocal);
                    }

                    // An IP change event takes its details from the argument. Other events refresh
                    // the cached addresses only when the local address changed, and always re-read
                    // the domain.
                    if (ipChangeArg != null)
                    {
                        lock (_networkDetailsLock)
                        {
                            _domain = ipChangeArg.Domain;
                            _localIPv4 = ipChangeArg.LocalIPv4;
                            _localIPv6 = ipChangeArg.LocalIPv6;
                            _publicIPv4 = ipChangeArg.PublicIPv4;
                            _publicIPv6 = ipChangeArg.PublicIPv6;
                            _gatewayAddressIPv4 = ipChangeArg.GatewayIPv4;
                            _gatewayAddressIPv6 = ipChangeArg.GatewayIPv6;
                        }
                        _logger.Log(LogLevel.Debug, "RecordEvent: Network Change Event: localIPv4:" + _localIPv4 + ", localIPv6:" +
                            _localIPv6 + ", publicIPv4:" + _publicIPv4 + ", publicIPv6:" + _publicIPv6);
                    }
                    else
                    {
                        if (_monitorIpChange.DidLocalIPChange(_localIPv4, _localIPv6))
                        {
                            var ipinfo = new MonitorIpChangeArgs();
                            _monitorIpChange.GetNetworkInfo(out ipinfo.LocalIPv4, out ipinfo.LocalIPv6, out ipinfo.PublicIPv4, out ipinfo.PublicIPv6, out ipinfo.GatewayIPv4, out ipinfo.GatewayIPv6);
                            lock (_networkDetailsLock)
                            {
                                _localIPv4 = ipinfo.LocalIPv4;
                                _localIPv6 = ipinfo.LocalIPv6;
                                _publicIPv4 = ipinfo.PublicIPv4;
                                _publicIPv6 = ipinfo.PublicIPv6;
                                _gatewayAddressIPv4 = ipinfo.GatewayIPv4;
                                _gatewayAddressIPv6 = ipinfo.GatewayIPv6;
                            }
                            _logger.Log(LogLevel.Debug, "RecordEvent: Network Changed (non network event): localIPv4:" + _localIPv4 + ", localIPv6:" +
                                _localIPv6 + ", publicIPv4:" + _publicIPv4 + ", publicIPv6:" + _publicIPv6);
                        }

                        _domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    }

                    usageEvent.ipV6Address = _localIPv6;
                    usageEvent.ipV4Address = _localIPv4;
                    usageEvent.publicIp = _publicIPv4;
                    usageEvent.publicIPv6 = _publicIPv6;
                    usageEvent.defaultGateWay = _gatewayAddressIPv4;
                    usageEvent.defaultGateWayIPv6 = _gatewayAddressIPv6;
                    usageEvent.domain = _domain;
                    usageEvent.userName = username;
                    usageEvent.orgUnits = orgUnits;

                    // The Wi-Fi fields are set only when the netsh lookup succeeds; otherwise they
                    // keep the event's defaults.
                    string networkSSID, bssId;
                    if (WiFiLib.GetWiFiInfoFromNetsh(out networkSSID, out bssId))
                    {
                        _logger.Log(LogLevel.Debug, "RecordEvent: SSID: " + networkSSID + " BSSID: " + bssId);
                        usageEvent.networkSSID = networkSSID;
                        usageEvent.bssId = bssId;
                    }
                }

                lock (_reportLock)
                {
                    /* Exclude wake/sleeps that fall within the policy's sleep/wake delay of the last wake/sleep,
                     * counting the skipped ones on the new event.
                    */
                    if (eventType == UsageEventTypes.sleep || eventType == UsageEventTypes.wake)
                    {
                        // A delay of zero or less turns collapsing off.
                        if (_policyConfig.CurrentPolicy.SleepWakeDelay > 0)
                        {
                            // A newest-first copy of the events, made by parsing each event's
                            // time. Because it is a copy, events can be removed from the report
                            // while looping over it.
                            List<UsageEvent> events = _currentUsageReport.events.OrderByDescending(r => ToUnixTime(r.eventDateISO)).ToList();
                            int eventsFound = 0;
                            long unixEventTime = ToUnixTime(usageEvent.eventDateISO);

                            UsageEvent eventToKeepInReport = null;
                            // Walks back from the newest event to the first lock, unlock, logon or
                            // logoff. It counts the sleep and wake events no more than
                            // SleepWakeDelay seconds before the new one; eventToKeepInReport ends
                            // up as the oldest of them.
                            foreach (var u in events)
                            {
                                // Do not remove these events
                                if (u.eventType == UsageEventTypes.sessionLock || u.eventType == UsageEventTypes.unlock || u.eventType == UsageEventTypes.logon || u.eventType == UsageEventTypes.logoff)
                                {
                                    break;
                                }

                                long unixUTime = ToUnixTime(u.eventDateISO);
                                long unixShift = unixEventTime - unixUTime;
                                if (u.eventType == UsageEventTypes.sleep || u.eventType == UsageEventTypes.wake)
                                {
                                    if (unixShift <= _policyConfig.CurrentPolicy.SleepWakeDelay)
                                    {
                                        eventToKeepInReport = u;
                                        eventsFound++;
                                    }
                                }
                            }

                            // If we found more than one wake/sleep, then we need to remove all of them from the list except the last one we found.
                            if (eventsFound > 1)
                            {
                                // For example, with a delay of 60, a wake at t-50, a sleep at t-20
                                // and a new sleep at t, both older events match. The wake is kept,
                                // the sleep at t-20 is removed, and the new event gets
                                // skippedSleeps "1" and skippedWakes "0". Events of other types
                                // between them stay.
                                foreach (var u in events)
                                {
                                    if(u == eventToKeepInReport)
                                    {
                                        break;
                                    }

                                    if (u.eventType == UsageEventTypes.sleep || u.eventType == UsageEventTypes.wake)
                                    {
                                        // Existing counts are read from the removed event's string
                                        // fields, where null or empty means 0. int.Parse throws on
                                        // any other non-number, and the outer catch then logs it
                                        // and the new event is not recorded.
                                        var skippedSleeps = 0;
                                        var skippedWakes = 0;

                                        if (u.skippedSleeps != null && u.skippedSleeps != "")
                                        {
                                            skippedSleeps = int.Parse(u.skippedSleeps);
                                        }

                                        if (u.skippedWakes != null && u.skippedWakes != "")
                                        {
                                            skippedWakes = int.Parse(u.skippedWakes);
                                        }

                                        if (u.eventType == UsageEventTypes.sleep)
                                        {
                                            skippedSleeps++;
                                        } else
                                        {
                                            skippedWakes++;
                                        }

                                        usageEvent.skippedSleeps = skippedSleeps.ToString();
                                        usageEvent.skippedWakes = skippedWakes.ToString();

                                        _currentUsageReport.events.Remove(u);
                                    }
                                }
                            }
                        }
                    }

                    // The event is appended only after collapsing, so it can never be removed by
                    // its own call.
                    _currentUsageReport.events.Add(usageEvent);
                    _lastEvent = usageEvent;

                    _logger.Log(LogLevel.Debug, string.Format("RecordEvent: Current event count: {0}", _currentUsageReport.events.Count()));

                    // Each recorded event rewrites the json, using the event's own day for the
                    // file name.
                    WriteJson(eventTimeLocal);
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, "RecordEvent: Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the directory only when it does not exist yet.
        /// </summary>
        void EnsurePathExists(string path)
        {
            if (!_fileSystemUtils.DirectoryExists(path))
            {
                _fileSystemUtils.DirectoryCreate(path);
            }
        }

        /// <summary>
        /// Only a real change is logged and stored. CollectUsage reads the flag on its next tick.
        /// </summary>
        public void SetMonitorPowerStatus(bool poweredOn)
        {
            if (poweredOn != _monitorPoweredOn)
            {
                _logger.Log(LogLevel.Information, string.Format("SetMonitorPowerStatus: monitorOn: {0}", poweredOn));
                _monitorPoweredOn = poweredOn;
            }
        }
    }
}
