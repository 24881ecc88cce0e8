using Ixbeza.Common;
using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// How an application was found: its files, uninstall keys, services, OS component name and
    /// encryption and antivirus detection. The file evidence (file records with signatures)
    /// belongs to the inventory scans; until that work fills it those Add methods throw.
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

        public FileSystemEvidence FileSystem { get; set; }
        public RegistryEvidence UninstallRegistry { get; set; }
        public ServiceEvidence Service { get; set; } = new ServiceEvidence();
        public OsComponentEvidence OsComponent { get; set; } = new OsComponentEvidence();
        public EncryptionEvidence Encryption { get; set; }
        public AntivirusEvidence Antivirus { get; set; }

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

        public void AddFileSystemEvidence(IEnumerable<string> files, ref Dictionary<string, SignInfo> cache, bool enableAppSigning, bool includeFileHash = false)
        {
            throw new NotImplementedException();
        }

        public void AddFileSystemEvidence(List<FileRecord> files, ref Dictionary<string, SignInfo> cache, bool enableAppSigning)
        {
            throw new NotImplementedException();
        }

        public void AddAntivirusEvidence(string reportingPath)
        {
            Antivirus = new AntivirusEvidence { ReportingPath = reportingPath };
        }
    }
}
