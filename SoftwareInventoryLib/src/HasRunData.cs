/*
 * Tracks, per file path, whether a file has run, and persists that state to HasRunData.json under
 * the component path. One dictionary, guarded by one lock, is filled by loading, by explicit add
 * or update calls, and by syncs against a scan payload. Each sync takes a WMI Win32_Process
 * snapshot outside the lock and copies run state onto the payload's file records. It then rebuilds
 * every record's recency fields from that snapshot and saves. Between syncs, single process
 * sightings can be folded in by path and PID, and loading clears all recency fields so only HasRun
 * carries over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixbeza.Common;
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    public class HasRunData : IHasRunData
    {
        /// <summary>
        /// Keys compare ordinal-ignore-case, so C:\App.exe and c:\app.exe share one record. This
        /// also lets the lower-cased paths from the process query find records stored with other
        /// casing.
        /// </summary>
        public Dictionary<string, HasRunRecord> HasRunDict { get; private set; } =
            new Dictionary<string, HasRunRecord>(StringComparer.OrdinalIgnoreCase);

        private readonly ILogService _logger;
        private readonly IPayloadUtils _payloadUtils;
        private readonly IWMIUtils _wmiUtils;
        private readonly IDateTimeUtils _dateTimeUtils;
        private readonly IFileRecordUtils _fileRecordUtils;
        /// <summary>
        /// Guards HasRunDict and every record in it. The methods that read or change them take this
        /// lock, and MarkRanLocked relies on its caller already holding it.
        /// </summary>
        private readonly object _hasRunDataLock = new object();

        public HasRunData(ILogService logger, IPayloadUtils payloadUtils, IWMIUtils wmiUtils, IDateTimeUtils dateTimeUtils, IFileRecordUtils fileRecordUtils)
        {
            _logger = logger;
            _payloadUtils = payloadUtils;
            _wmiUtils = wmiUtils;
            _dateTimeUtils = dateTimeUtils;
            _fileRecordUtils = fileRecordUtils;
        }

        public bool HasRunDataLoad()
        {
            // Load and save build the same path, so the next load reads the file that
            // HasRunDataSave wrote.
            string path = Path.Combine(Constants.ComponentPath, "HasRunData.json");
            _logger.Log(LogLevel.Debug, "HasRunDataLoad path:" + path);
            bool ok = false;
            lock (_hasRunDataLock)
            {
                // Loading into this instance and the recency reset that follows both happen in one
                // lock hold, so no other locked reader sees loaded records before they are reset.
                ok = _payloadUtils.LoadHasRunDataFile(path, this);
                // Recency fields are per-scan state and are never carried over a load.
                foreach (var record in HasRunDict.Values)
                {
                    // The null check skips a null value in the loaded dictionary instead of
                    // throwing.
                    record?.ResetRecency();
                }
            }

            // A failed load is only logged and reported; nothing here clears the dictionary.
            if (!ok)
            {
                _logger.Log(LogLevel.Error, "LoadHasRunData failed. path:" + path);
            }
            return ok;
        }

        public bool HasRunDataSave()
        {
            string path = Path.Combine(Constants.ComponentPath, "HasRunData.json");
            _logger.Log(LogLevel.Debug, "HasRunDataSave path:" + path);
            bool ok = false;
            lock (_hasRunDataLock)
            {
                // Writing happens under the lock, so the dictionary can't change while it is
                // written.
                ok = _payloadUtils.SaveHasRunDataFile(path, this);
            }

            if (!ok)
            {
                _logger.Log(LogLevel.Error, "HasRunDataSave failed. path:" + path);
            }
            return ok;
        }

        /// <summary>
        /// Sets only HasRun. A new path gets a fresh record with zeroed recency, while an existing
        /// record keeps its recency and counted PIDs. Apart from loading, this is the only method
        /// here that can set HasRun back to false, since syncs and sightings only set it true.
        /// </summary>
        public void HasRunDataAddOrUpdate(string filePath, bool hasRun)
        {
            // Null, empty or whitespace paths are logged and ignored rather than throwing.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                _logger.Log(LogLevel.Warning, "HasRunDataAddOrUpdate error");
                return;
            }
            lock (_hasRunDataLock)
            {
                if (!HasRunDict.TryGetValue(filePath, out HasRunRecord record))
                {
                    HasRunDict[filePath] = new HasRunRecord { HasRun = hasRun };
                    _logger.Log(LogLevel.Debug, "HasRunDataAddOrUpdate registered. path:" + filePath);
                }
                else
                {
                    record.HasRun = hasRun;
                    _logger.Log(LogLevel.Debug, "HasRunDataAddOrUpdate updated. path:" + filePath);
                }
            }
        }

        // Marks a tracked file as run and counts the given process once.
        public void HasRunDataUpdateWithTrue(string filePath, int pid, DateTime? startTimeUtc)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                _logger.Log(LogLevel.Warning, "HasRunDataUpdateWithTrue error");
                return;
            }
            // CountedPids lives on between syncs. Calling twice with PID 100 counts once, and a
            // later call with PID 200 makes ProcessStartCount 2, until the next sync or load
            // resets the record.
            lock (_hasRunDataLock)
            {
                MarkRanLocked(filePath, pid, startTimeUtc);
            }
        }

        // Marks a tracked record HasRun and recently run. The CountedPids set
        // makes sure each PID is counted only once by ProcessStartCount and
        // widens the start time window. Untracked paths are ignored.
        // Caller holds _hasRunDataLock.
        private void MarkRanLocked(string filePath, int pid, DateTime? startTimeUtc)
        {
            // Unknown paths are dropped, so a process is counted only once its path has been
            // registered by HasRunDataAddOrUpdate, a load or a sync.
            if (!HasRunDict.TryGetValue(filePath, out HasRunRecord record))
            {
                return;
            }
            record.HasRun = true;
            record.HasRecentlyRun = true;

            if (record.CountedPids == null)
            {
                record.CountedPids = new HashSet<int>();
            }
            // HashSet.Add returns false for a PID already seen, which skips both the count and the
            // time update. For example, PIDs starting at 10:05 and then 09:50 give First 09:50 and
            // Last 10:05.
            if (record.CountedPids.Add(pid))
            {
                record.ProcessStartCount++;
                // A PID without a start time still counts but leaves the time window unchanged.
                if (startTimeUtc.HasValue)
                {
                    if (!record.FirstStartTimeUtc.HasValue || startTimeUtc.Value < record.FirstStartTimeUtc.Value)
                    {
                        record.FirstStartTimeUtc = startTimeUtc.Value;
                    }
                    if (!record.LastStartTimeUtc.HasValue || startTimeUtc.Value > record.LastStartTimeUtc.Value)
                    {
                        record.LastStartTimeUtc = startTimeUtc.Value;
                    }
                }
            }
            _logger.Log(LogLevel.Debug, $"HasRunData MarkRanLocked path:{filePath} pid:{pid}");
        }

        /// <summary>
        /// filePath must not be null, because Dictionary.TryGetValue throws on a null key. The
        /// returned copy leaves out CountedPids.
        /// </summary>
        public bool HasRunDataTryGet(string filePath, out HasRunRecord record)
        {
            _logger.Log(LogLevel.Debug, "HasRunDataTryGet filePath:" + filePath);
            lock (_hasRunDataLock)
            {
                if (HasRunDict.TryGetValue(filePath, out HasRunRecord found))
                {
                    // Hand out a copy so a caller can't mutate the shared
                    // internal record.
                    record = new HasRunRecord
                    {
                        HasRun = found.HasRun,
                        HasRecentlyRun = found.HasRecentlyRun,
                        ProcessStartCount = found.ProcessStartCount,
                        FirstStartTimeUtc = found.FirstStartTimeUtc,
                        LastStartTimeUtc = found.LastStartTimeUtc
                    };
                    return true;
                }
                record = null;
                return false;
            }
        }

        // Seeds the tracker from the last saved scan and syncs it against the
        // processes running now.
        public bool HasRunDataInitRegisteredApps()
        {
            string statePath = Path.Combine(Constants.ComponentPath, "LastScan.json");
            IApplicationPayload payload = new ApplicationPayload();
            // LoadLastScanFile fills the payload through ref. Sync runs only if that load
            // succeeded, so on failure the tracker is neither touched nor saved.
            bool ok = _payloadUtils.LoadLastScanFile(ref payload);
            if (ok)
            {
                ok = HasRunDataSync(payload);
            }
            return ok;
        }

        /// <summary>
        /// Syncs the tracker with the file records of a scan payload and with the
        /// processes running now, then saves the tracker. HasRun is sticky;
        /// HasRecentlyRun, ProcessStartCount and the start times are rebuilt
        /// from the live process list on every sync.
        /// </summary>
        public bool HasRunDataSync(IApplicationPayload payload)
        {
            // A null payload or application list returns false without syncing or saving.
            if (payload?.Applications == null)
            {
                _logger.Log(LogLevel.Warning, "HasRunDataSync error");
                return false;
            }

            // One live snapshot (path -> PIDs with start times), taken outside
            // _hasRunDataLock. Null when the process query failed.
            var running = QueryRunningProcesses();

            // The pass over the payload and the recency rebuild share one lock hold, so locked
            // readers see either the old state or the fully rebuilt one.
            lock (_hasRunDataLock)
            {
                foreach (var application in payload.Applications)
                {
                    var files = application?.Evidence?.FileSystem?.Files;
                    if (files == null)
                    {
                        continue;
                    }
                    foreach (var file in files)
                    {
                        if (string.IsNullOrWhiteSpace(file?.Path))
                        {
                            continue;
                        }

                        bool registered = HasRunDict.TryGetValue(file.Path, out HasRunRecord record);
                        // An executable that is not tracked yet is registered now.
                        bool discovered = !registered && _fileRecordUtils.IsExecutableFile(file.Path);
                        // Untracked files that are not executables are skipped and left as they
                        // are on the payload.
                        if (!registered && !discovered)
                        {
                            continue;
                        }
                        if (discovered)
                        {
                            record = new HasRunRecord();
                            HasRunDict[file.Path] = record;
                            _logger.Log(LogLevel.Debug, "HasRun registered. path:" + file.Path);
                        }

                        // A file whose path is running now takes its values straight from the
                        // snapshot. Three running instances give ProcessStartCount 3, and the
                        // start window spans their earliest and latest start times, merged with
                        // any times the file already carries.
                        if (running != null && running.TryGetValue(file.Path, out var procs))
                        {
                            file.HasRun = true;
                            file.HasRecentlyRun = true;
                            file.ProcessStartCount = procs.Count;
                            foreach (var proc in procs)
                            {
                                if (!proc.StartTimeUtc.HasValue) continue;
                                if (!file.FirstStartTimeUtc.HasValue || proc.StartTimeUtc.Value < file.FirstStartTimeUtc.Value)
                                {
                                    file.FirstStartTimeUtc = proc.StartTimeUtc.Value;
                                }
                                if (!file.LastStartTimeUtc.HasValue || proc.StartTimeUtc.Value > file.LastStartTimeUtc.Value)
                                {
                                    file.LastStartTimeUtc = proc.StartTimeUtc.Value;
                                }
                            }
                            continue;
                        }

                        // Otherwise the file receives the record's values as they stand before
                        // this sync's reset: HasRun from history, and recency from the last sync
                        // or from sightings since. A record discovered just above gives false, 0
                        // and null.
                        file.HasRun = record.HasRun;
                        file.HasRecentlyRun = record.HasRecentlyRun;
                        file.ProcessStartCount = record.ProcessStartCount;
                        file.FirstStartTimeUtc = record.FirstStartTimeUtc;
                        file.LastStartTimeUtc = record.LastStartTimeUtc;
                    }
                }

                // Rebuild the recency state of every record from the live snapshot.
                foreach (var record in HasRunDict.Values)
                {
                    // The reset comes after the payload loop; that order is what lets files that
                    // are not running receive the previous recency state above. When the snapshot
                    // is null, records stay reset, with recency cleared but HasRun kept.
                    record.ResetRecency();
                }
                if (running != null)
                {
                    foreach (var entry in running.Values)
                    {
                        foreach (var proc in entry)
                        {
                            // Only tracked paths count, including ones discovered above, so each
                            // record ends with ProcessStartCount equal to its distinct PIDs in the
                            // snapshot.
                            MarkRanLocked(proc.Path, proc.Pid, proc.StartTimeUtc);
                        }
                    }
                    // The PID dedup set only applies within one sync.
                    foreach (var path in running.Keys)
                    {
                        // Only running paths can hold a set at this point, because the reset above
                        // cleared every other record's set.
                        if (HasRunDict.TryGetValue(path, out HasRunRecord rec))
                        {
                            rec.CountedPids = null;
                        }
                    }
                }
            }
            _logger.Log(LogLevel.Debug, "HasRunDataSync count:" + payload?.Applications?.Count);

            // The sync result is the save result; the save takes the lock anew after this one has
            // been released.
            return HasRunDataSave();
        }

        /// <summary>
        /// One snapshot row: the lower-cased executable path, the PID and the UTC start time, if
        /// known.
        /// </summary>
        private struct RunningProcess
        {
            public string Path;
            public int Pid;
            public DateTime? StartTimeUtc;
        }

        // One pass over the live process list: executable path -> running
        // processes. Returns null when the query fails or returns no data, so
        // callers keep what they already carry rather than treating the
        // system as empty.
        private Dictionary<string, List<RunningProcess>> QueryRunningProcesses()
        {
            // The case-insensitive map gathers differently cased paths into one list.
            var map = new Dictionary<string, List<RunningProcess>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A null result returns null. A result with no rows yields an empty map, which
                // means nothing is running.
                var queryResults = _wmiUtils.ExecuteQuery("", "SELECT ProcessId, ExecutablePath, CreationDate FROM Win32_Process", 0);
                if (queryResults == null)
                {
                    _logger.Log(LogLevel.Error, "HasRunData QueryRunningProcesses: Win32_Process query returned no data; skipping re-seed.");
                    return null;
                }
                foreach (var row in queryResults)
                {
                    try
                    {
                        // Processes with a missing or null ExecutablePath are skipped and never
                        // appear in the snapshot.
                        string path = row.TryGetValue("ExecutablePath", out object rawPath) ? rawPath?.ToString() ?? string.Empty : string.Empty;
                        if (string.IsNullOrEmpty(path))
                        {
                            continue;
                        }
                        // Keys and RunningProcess.Path are lower-case; lookups still match
                        // mixed-case records through the ignore-case comparers.
                        path = path.ToLower();

                        if (!row.TryGetValue("ProcessId", out object rawPid) || rawPid == null)
                        {
                            _logger.Log(LogLevel.Debug, "HasRunData QueryRunningProcesses: skipping running process with no ProcessId - " + path);
                            continue;
                        }
                        // Convert.ToInt32 accepts boxed numbers such as the unsigned ProcessId
                        // that WMI returns. Non-numeric or out-of-range values throw, and the row
                        // catch skips that process.
                        int pid = Convert.ToInt32(rawPid);

                        DateTime? startUtc = null;
                        // A missing or unparseable creation date leaves startUtc null, but the
                        // process is still included.
                        if (row.TryGetValue("CreationDate", out object rawCreation)
                            && TryParseWmiUtcStartTime(rawCreation, out var converted))
                        {
                            startUtc = converted;
                        }

                        if (!map.TryGetValue(path, out var procs))
                        {
                            procs = new List<RunningProcess>();
                            map[path] = procs;
                        }
                        procs.Add(new RunningProcess { Path = path, Pid = pid, StartTimeUtc = startUtc });
                    }
                    catch (Exception rowEx)
                    {
                        // One malformed row must not abort the whole pass;
                        // skip it and keep scanning the rest.
                        _logger.Log(LogLevel.Debug, "HasRunData QueryRunningProcesses: skipping a running process - " + rowEx.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside a single row, including one partway through enumeration,
                // discard the partial map and return null.
                _logger.Log(LogLevel.Error, "HasRunData QueryRunningProcesses: failed to query running processes - " + ex.Message);
                return null;
            }
            return map;
        }

        // Win32_Process.CreationDate is a CIM datetime (yyyyMMddHHmmss.ffffff±UUU), or the local
        // DateTime that WMIUtils has already made of it.
        // Convert through ManagementDateTimeConverter and pin to UTC. Never throws.
        public static bool TryParseWmiUtcStartTime(object rawCreationDate, out DateTime utc)
        {
            utc = default(DateTime);
            // ToUniversalTime shifts Local or Unspecified kinds by the machine's offset and
            // returns Utc kinds unchanged.
            if (rawCreationDate is DateTime converted)
            {
                utc = converted.ToUniversalTime();
                return true;
            }
            string text = rawCreationDate != null ? rawCreationDate.ToString() : null;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            try
            {
                // ToDateTime applies the string's minute offset and returns local time. Malformed
                // text throws and is mapped to false.
                var local = System.Management.ManagementDateTimeConverter.ToDateTime(text);
                utc = local.ToUniversalTime();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
