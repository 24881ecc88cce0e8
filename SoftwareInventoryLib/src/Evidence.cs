using Ixbeza.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// How an application was found: its files, uninstall keys, services, OS component name,
    /// encryption and antivirus detection and Store package manifest.
    /// </summary>
    public class Evidence
    {
        private readonly ILogService _logger;
        private readonly IFileRecordUtils _fileRecordUtils;

        public Evidence(ILogService logger, IFileRecordUtils fileRecordUtils)
        {
            _logger = logger;
            _fileRecordUtils = fileRecordUtils;
        }

        public FileSystemEvidence FileSystem { get; set; } = new FileSystemEvidence();
        public RegistryEvidence UninstallRegistry { get; set; } = new RegistryEvidence();
        public ServiceEvidence Service { get; set; } = new ServiceEvidence();
        public OsComponentEvidence OsComponent { get; set; } = new OsComponentEvidence();
        public EncryptionEvidence Encryption { get; set; }
        public AntivirusEvidence Antivirus { get; set; }
        public AppxManifestEvidence AppxManifest { get; set; }

        public void AddRegistryEvidence(string key)
        {
            if (UninstallRegistry == null)
            {
                UninstallRegistry = new RegistryEvidence();
            }
            if (!UninstallRegistry.Keys.Contains(key))
            {
                UninstallRegistry.Keys.Add(key);
            }
        }

        /// <summary>
        /// detectedBy is "wmi", "process", "service" or "device"; the value goes into that field.
        /// </summary>
        public void AddEncryptionEvidence(string detectedBy, string detectedValue)
        {
            if (Encryption == null)
            {
                Encryption = new EncryptionEvidence();
            }
            switch (detectedBy)
            {
                case "wmi": Encryption.Wmi = detectedValue; break;
                case "process": Encryption.Process = detectedValue; break;
                case "service": Encryption.Service = detectedValue; break;
                case "device": Encryption.Device = detectedValue; break;
            }
        }

        public void AddFileSystemMetaData(MetaData metaData)
        {
            if (FileSystem == null)
            {
                FileSystem = new FileSystemEvidence();
            }
            FileSystem.metaData = metaData;
        }

        /// <summary>
        /// A file record per path, with its hash when includeFileHash is set and its signature
        /// with app signing on, its path kept lower-cased as the evidence paths are matched; see
        /// the other overload.
        /// </summary>
        public void AddFileSystemEvidence(IEnumerable<string> files, ref Dictionary<string, SignInfo> cache, bool enableAppSigning, bool includeFileHash = false)
        {
            var records = new List<FileRecord>();
            foreach (string file in files ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(file))
                {
                    var record = _fileRecordUtils.GetFileRecord(file, includeFileHash);
                    if (enableAppSigning)
                    {
                        record.SignInfo = _fileRecordUtils.GetCertificateInfo(record, ref cache);
                    }
                    record.Path = file.ToLower();
                    records.Add(record);
                }
            }
            AddFileSystemEvidence(records, ref cache, enableAppSigning);
        }

        /// <summary>
        /// Adds each record whose path the evidence does not hold yet; with app signing on, a
        /// record without signature information gets it through the cache.
        /// </summary>
        public void AddFileSystemEvidence(List<FileRecord> files, ref Dictionary<string, SignInfo> cache, bool enableAppSigning)
        {
            if (FileSystem == null)
            {
                FileSystem = new FileSystemEvidence();
            }
            foreach (FileRecord record in files ?? new List<FileRecord>())
            {
                if (record == null || FileSystem.Files.Exists(f => string.Equals(f?.Path, record.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                if (enableAppSigning && record.SignInfo == null && _fileRecordUtils != null)
                {
                    record.SignInfo = _fileRecordUtils.GetCertificateInfo(record, ref cache);
                }
                FileSystem.Files.Add(record);
                _logger?.Log(LogLevel.Trace, "AddFileSystemEvidence: " + record.Path);
            }
        }

        public void AddAntivirusEvidence(string reportingPath)
        {
            Antivirus = new AntivirusEvidence { ReportingPath = reportingPath };
        }
    }
}
