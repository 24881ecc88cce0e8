using Ixbeza.Common;
using System;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The SNG policy as a JSON file in the component folder.
    /// </summary>
    public class FileSystemPolicyStorage : IPolicyStorage
    {
        private readonly ILogService _logger;
        private readonly IFileSystemUtils _fileSystemUtils;

        public FileSystemPolicyStorage(ILogService logger, IFileSystemUtils fileSystemUtils)
        {
            _logger = logger;
            _fileSystemUtils = fileSystemUtils;
        }

        /// <summary>
        /// SHA256 of the policy file; empty when the file is missing or hashing fails, which
        /// PolicyConfig takes as no policy.
        /// </summary>
        public string GetPolicyHash()
        {
            var policyPath = Constants.ComponentPolicyPath;

            var policyHash = string.Empty;
            try
            {
                if (_fileSystemUtils.FileExists(policyPath))
                {
                    policyHash = _fileSystemUtils.FileHash(policyPath, HashType.Sha256);
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "Failed to compute hash for policy " + policyPath + ": " + e.Message);
            }

            return policyHash;
        }

        /// <summary>
        /// The policy JSON; empty when the file is missing or reading fails.
        /// </summary>
        public string ReadPolicyFromStorage()
        {
            var policyPath = Constants.ComponentPolicyPath;

            var policy = string.Empty;
            try
            {
                if (_fileSystemUtils.FileExists(policyPath))
                {
                    policy = _fileSystemUtils.FileReadAllText(policyPath);
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "Failed to read data for policy " + policyPath + ": " + e.Message);
            }

            return policy;
        }
    }
}
