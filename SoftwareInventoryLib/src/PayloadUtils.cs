using Ixbeza.Common;
using Ixbeza.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The payload files in the component folder: LastScan.json, HasRunData.json, the Temp folder
    /// where payloads are built and the Outbox they are queued in.
    /// </summary>
    public class PayloadUtils : IPayloadUtils
    {
        private readonly ILogService _logger;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IHashUtils _hashUtils;
        private readonly IPolicyConfig _policyConfig;
        private readonly ICompressionUtils _compressionUtils;

        public PayloadUtils(ILogService logger, IFileSystemUtils fileSystemUtils, IHashUtils hashUtils, IPolicyConfig policyConfig, ICompressionUtils compressionUtils)
        {
            _logger = logger;
            _fileSystemUtils = fileSystemUtils;
            _hashUtils = hashUtils;
            _policyConfig = policyConfig;
            _compressionUtils = compressionUtils;
        }

        /// <summary>
        /// The JSON of a payload: camel-case names (which ApplicationJsonConverter looks for), no
        /// null values, and each application through ApplicationJsonConverter with its AppHash. The last scan file
        /// keeps every application with all its evidence; the payload keeps the visible ones with
        /// the evidence the policy includes.
        /// </summary>
        private JsonSerializerSettings SerializerSettings(bool lastScan)
        {
            var settings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver(), NullValueHandling = NullValueHandling.Ignore };
            settings.Converters.Add(new ApplicationJsonConverter
            {
                AllowNonVisible = lastScan,
                IncludeFileEvidence = lastScan || _policyConfig.CurrentPolicy.IncludeFileEvidence,
                IncludeMetaData = lastScan || _policyConfig.CurrentPolicy.IncludeFileMetaData,
                HashUtils = _hashUtils
            });
            return settings;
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

        /// <summary>
        /// Writes the whole scan (hidden applications and all evidence included) to path, which
        /// LoadLastScanFile reads back for the change scans.
        /// </summary>
        public bool SaveLastScanFile(string path, IApplicationPayload payload)
        {
            try
            {
                var json = JsonConvert.SerializeObject(payload, Formatting.None, SerializerSettings(true));
                if (!_fileSystemUtils.FileWriteAtomic(path, Encoding.UTF8.GetBytes(json)))
                {
                    throw new Exception("failed to write " + path);
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "SaveLastScanFile: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the payload JSON into the Temp folder under path as SNG&lt;file time&gt;.json;
        /// returns that file, or an empty string on failure.
        /// </summary>
        public string CreatePayloadFile(string path, IApplicationPayload payload)
        {
            var payloadFile = Path.Combine(path, "Temp", "SNG" + DateTime.UtcNow.ToFileTimeUtc() + ".json");
            try
            {
                EnsureTempExists();
                var json = JsonConvert.SerializeObject(payload, Formatting.None, SerializerSettings(false));
                if (!_fileSystemUtils.FileWriteAtomic(payloadFile, Encoding.UTF8.GetBytes(json)))
                {
                    throw new Exception("failed to write " + payloadFile);
                }
                return payloadFile;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "CreatePayloadFile: " + e.Message);
                _fileSystemUtils.FileDelete(payloadFile);
                return string.Empty;
            }
        }

        /// <summary>
        /// Compresses the payload file into a zip beside it and writes its header file there (one
        /// "name: value" line per header), then moves the header and after it the zip into the
        /// Outbox, so a payload there always has its header. On failure every file of the attempt
        /// is deleted; the payload file is deleted in any case.
        /// </summary>
        public bool CompressAndMoveToOutbox(string payloadFile, Dictionary<string, string> headers)
        {
            var tempZip = Path.ChangeExtension(payloadFile, ".zip");
            var tempHdr = Path.ChangeExtension(payloadFile, ".hdr");
            var outboxZip = Path.Combine(Constants.OutboxPath, Path.GetFileName(tempZip));
            var outboxHdr = Path.Combine(Constants.OutboxPath, Path.GetFileName(tempHdr));
            bool result = false;
            try
            {
                if (!_compressionUtils.CompressFile(payloadFile, tempZip) || _fileSystemUtils.FileLength(tempZip) <= 0)
                {
                    throw new Exception("failed to compress " + payloadFile);
                }
                if (headers?.Count > 0)
                {
                    var headerLines = string.Join(Environment.NewLine, headers.Select(h => h.Key + ": " + h.Value));
                    if (!_fileSystemUtils.FileWriteAtomic(tempHdr, Encoding.UTF8.GetBytes(headerLines)))
                    {
                        throw new Exception("failed to write header file " + tempHdr);
                    }
                }
                EnsureOutboxExists();
                if (headers?.Count > 0 && !_fileSystemUtils.FileMove(tempHdr, outboxHdr, true))
                {
                    throw new Exception("failed to move " + tempHdr + " to " + outboxHdr);
                }
                if (!_fileSystemUtils.FileMove(tempZip, outboxZip, true))
                {
                    throw new Exception("failed to move " + tempZip + " to " + outboxZip);
                }
                _logger.Log(LogLevel.Info, "Payload queued: " + outboxZip);
                result = true;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "CompressAndMoveToOutbox: " + e.Message);
                foreach (var file in new[] { tempZip, tempHdr, outboxZip, outboxHdr })
                {
                    if (_fileSystemUtils.FileExists(file))
                    {
                        _fileSystemUtils.FileDelete(file);
                    }
                }
            }
            _fileSystemUtils.FileDelete(payloadFile);
            return result;
        }

        /// <summary>
        /// SHA256 over the AppHash of each application the payload lists, in payload order.
        /// </summary>
        public string ComputeApplicationsHash(IApplicationPayload payload)
        {
            var applications = JArray.FromObject(payload.Applications, JsonSerializer.Create(SerializerSettings(false)));
            var appHashes = string.Join(",", applications.Select(a => (string)a["AppHash"]));
            return _hashUtils.GetHash(Encoding.UTF8.GetBytes(appHashes), HashType.SHA256).ToUpper();
        }

        /// <summary>
        /// Reads HasRunData.json (path to record) into hasRunData's dictionary, replacing what it
        /// held; without the file (nothing has been tracked yet) the dictionary stays as it was.
        /// False when the file cannot be read.
        /// </summary>
        public bool LoadHasRunDataFile(string path, HasRunData hasRunData)
        {
            if (!_fileSystemUtils.FileExists(path))
            {
                _logger.Log(LogLevel.Debug, "LoadHasRunDataFile: no has-run file yet " + path);
                return true;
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
                return _fileSystemUtils.FileWriteAtomic(path, Encoding.UTF8.GetBytes(json));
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
