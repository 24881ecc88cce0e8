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

        public bool LoadHasRunDataFile(string path, HasRunData hasRunData)
        {
            throw new NotImplementedException();
        }

        public bool SaveHasRunDataFile(string path, HasRunData hasRunData)
        {
            throw new NotImplementedException();
        }
    }
}
