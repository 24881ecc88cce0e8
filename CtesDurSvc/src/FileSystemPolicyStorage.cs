/*
 * Supplies the DUR policy from the file at Constants.ComponentPolicyPath: its SHA-256 hash for
 * detecting changes, and its full text for loading. Both methods return an empty string when the
 * file is absent or the operation fails. They log an Error only on failure, and PolicyConfig
 * treats an empty result as no policy.
 */
using Ixbeza.Common;
using System;

namespace CtesDurSvc
{
    public class FileSystemPolicyStorage : IPolicyStorage
    {
        private readonly ILogService _logger;
        private readonly IFileSystemUtils _fileSystemUtils;

        public FileSystemPolicyStorage(ILogService logger, IFileSystemUtils fileSystemUtils)
        {
            _logger = logger;
            _fileSystemUtils = fileSystemUtils;
        }

        public string GetPolicyHash()
        {
            var policyPath = Constants.ComponentPolicyPath;

            var policyHash = string.Empty;
            try
            {
                if (_fileSystemUtils.FileExists(policyPath))
                {
                    // The existence check and the hash are separate calls, so a file removed
                    // between them lands in the catch and yields an empty string.
                    policyHash = _fileSystemUtils.FileHash(policyPath, HashType.Sha256);
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "Failed to compute hash for policy " + policyPath + ": " + e.Message);
            }

            return policyHash;
        }

        public string ReadPolicyFromStorage()
        {
            var policyPath = Constants.ComponentPolicyPath;

            var policy = string.Empty;
            try
            {
                if (_fileSystemUtils.FileExists(policyPath))
                {
                    // Like the hash, the text is read in a call separate from the existence check,
                    // so a failed read is logged and leaves the result empty.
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
