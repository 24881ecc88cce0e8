using Ixbeza.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The payload files in the component folder: LastScan.json, the Temp folder where payloads
    /// are built and the Outbox they are queued in. Building, saving and queueing payloads
    /// belongs to the inventory scans; until that work fills them those members throw.
    /// </summary>
    public class PayloadUtils : IPayloadUtils
    {
        private readonly ILogService _logger;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IHashUtils _hashUtils;

        public PayloadUtils(ILogService logger, IFileSystemUtils fileSystemUtils, IHashUtils hashUtils)
        {
            _logger = logger;
            _fileSystemUtils = fileSystemUtils;
            _hashUtils = hashUtils;
        }

        public void EnsureOutboxExists()
        {
            if (!_fileSystemUtils.DirectoryExists(Constants.OutboxPath))
            {
                _fileSystemUtils.DirectoryCreate(Constants.OutboxPath);
            }
        }

        public void EnsureTempExists()
        {
            if (!_fileSystemUtils.DirectoryExists(Constants.TempPath))
            {
                _fileSystemUtils.DirectoryCreate(Constants.TempPath);
            }
        }

        /// <summary>
        /// Deletes the queued and half-built payloads of one kind: the files in Outbox and Temp
        /// whose names start with payloadName (e.g. "app_usage"), headers included.
        /// </summary>
        public void CleanupPendingPayloads(string payloadName)
        {
            foreach (var folder in new[] { Constants.OutboxPath, Constants.TempPath })
            {
                if (!_fileSystemUtils.DirectoryExists(folder))
                {
                    continue;
                }
                foreach (var file in _fileSystemUtils.EnumerateFiles(folder, false))
                {
                    if (Path.GetFileName(file).StartsWith(payloadName, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Log(LogLevel.Debug, "CleanupPendingPayloads: deleting " + file);
                        _fileSystemUtils.FileDelete(file);
                    }
                }
            }
        }

        /// <summary>
        /// Loads LastScan.json into payload; false when there is none or it cannot be read, and
        /// payload stays as it was. Each loaded application gets the hash utilities it needs.
        /// </summary>
        public bool LoadLastScanFile(ref IApplicationPayload payload)
        {
            var lastScanFile = Path.Combine(Constants.ComponentPath, "LastScan.json");
            if (!_fileSystemUtils.FileExists(lastScanFile))
            {
                _logger.Log(LogLevel.Debug, "LoadLastScanFile: no last scan file " + lastScanFile);
                return false;
            }
            try
            {
                var loaded = JsonConvert.DeserializeObject<ApplicationPayload>(_fileSystemUtils.FileReadAllText(lastScanFile));
                if (loaded == null)
                {
                    return false;
                }
                foreach (var app in loaded.Applications)
                {
                    app.HashUtils = _hashUtils;
                }
                payload = loaded;
                return true;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "LoadLastScanFile: failed to read " + lastScanFile + ": " + e.Message);
                return false;
            }
        }

        public bool SaveLastScanFile(string path, IApplicationPayload payload)
        {
            throw new NotImplementedException();
        }

        public string CreatePayloadFile(string path, IApplicationPayload payload)
        {
            throw new NotImplementedException();
        }

        public bool CompressAndMoveToOutbox(string payloadFile, Dictionary<string, string> headers)
        {
            throw new NotImplementedException();
        }

        public string ComputeApplicationsHash(IApplicationPayload payload)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads HasRunData.json (path to record) into hasRunData's dictionary, replacing what it
        /// held; false when there is no file or it cannot be read, and the dictionary stays as it
        /// was.
        /// </summary>
        public bool LoadHasRunDataFile(string path, HasRunData hasRunData)
        {
            if (!_fileSystemUtils.FileExists(path))
            {
                _logger.Log(LogLevel.Debug, "LoadHasRunDataFile: no has-run file " + path);
                return false;
            }
            try
            {
                var loaded = JsonConvert.DeserializeObject<Dictionary<string, HasRunRecord>>(_fileSystemUtils.FileReadAllText(path));
                if (loaded == null)
                {
                    return false;
                }
                hasRunData.HasRunDict.Clear();
                foreach (var entry in loaded)
                {
                    hasRunData.HasRunDict[entry.Key] = entry.Value;
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "LoadHasRunDataFile: failed to read " + path + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes hasRunData's dictionary to path (only HasRun of each record is persisted).
        /// </summary>
        public bool SaveHasRunDataFile(string path, HasRunData hasRunData)
        {
            try
            {
                var json = JsonConvert.SerializeObject(hasRunData.HasRunDict, Formatting.Indented);
                return _fileSystemUtils.FileWriteAtomic(path, System.Text.Encoding.UTF8.GetBytes(json));
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "SaveHasRunDataFile: failed to write " + path + ": " + e.Message);
                return false;
            }
        }
    

        /// <summary>
        /// Queues a usage payload ("app_usage", "uregistered_apps"): written into Temp as
        /// payloadName_ticks.json, then compressed and moved to the Outbox with its metadata header,
        /// so CleanupPendingPayloads(payloadName) finds it there.
        /// </summary>
        public bool QueueUsagePayload(string payloadName, ApplicationUsagePayload payload)
        {
            try
            {
                EnsureTempExists();
                var now = DateTime.UtcNow;
                var payloadFile = Path.Combine(Constants.TempPath, payloadName + "_" + now.Ticks + ".json");
                if (!_fileSystemUtils.FileWrite(payloadFile, JsonConvert.SerializeObject(payload, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })))
                {
                    return false;
                }
                var metadata = new MetadataHeaders { Component = "SNG", Version = Constants.AssemblyVersion, PayloadSchemaVersion = payload.PayloadSchemaVersion, ContainsAppData = payload.Applications.Count > 0, ScanTimeUtc = now, SubFeature = payloadName };
                var headers = new Dictionary<string, string>
                {
                    { "X-NG-metadata", JsonConvert.SerializeObject(metadata, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateFormatHandling = DateFormatHandling.IsoDateFormat }) }
                };
                return CompressAndMoveToOutbox(payloadFile, headers);
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "QueueUsagePayload: failed to queue " + payloadName + ": " + e.Message);
                return false;
            }
        }
    }
}
