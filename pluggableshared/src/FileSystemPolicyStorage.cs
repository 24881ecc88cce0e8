/*
 * Reads policy text and policy hashes from the file system. The main policy file at the
 * environment's PolicyFilePath is reported under the key "CDC", and each component policy is a
 * .zip file in ComponentPoliciesPath, keyed by its file name without extension. Hashes come from
 * IFileSystemUtils.FileHash, and policy text comes from decompressing the zip through
 * ICompressionUtils. Most failures are logged and turned into empty strings or missing dictionary
 * keys rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Ixbeza.Compression;
using Ixbeza.PluginCore;
using Ixbeza.Common;

namespace pluggableshared
{
    public class FileSystemPolicyStorage : IPolicyStorage
    {
        private readonly ILogService _logger;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IEnvironment _environment;
        private ICompressionUtils _compressionUtils;

        public FileSystemPolicyStorage(ILogService logger, IFileSystemUtils fileSystemUtils, IEnvironment env, ICompressionUtils compressionUtils)
        {
            this._logger = logger;
            this._fileSystemUtils = fileSystemUtils;
            this._environment = env;
            this._compressionUtils = compressionUtils;
        }

        /// <summary>
        /// Returns the main policy file's hash. The result is an empty string when the file does
        /// not exist or when hashing throws; the exception is logged, not rethrown.
        /// </summary>
        public string GetPolicyConfigHash()
        {
            _logger.Log(LogLevel.Debug, "FileSystemPolicyStorage - Getting policy config hash.");
            var hash = String.Empty;
            try
            {
                if(_fileSystemUtils.FileExists(_environment.PolicyFilePath))
                {
                    hash = _fileSystemUtils.FileHash(_environment.PolicyFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Failed to compute hash for policy config " + _environment.PolicyFilePath + ": " + ex.Message);
            }
            return hash;
        }

        public Dictionary<string, string> GetPolicyHashes()
        {
            _logger.Log(LogLevel.Debug, "FileSystemPolicyStorage - Getting policy hashes.");
            var rv = new Dictionary<string, string>();
            try
            {
                // GetPolicyConfigHash serves here only as an existence check, and the file is
                // hashed a second time for the stored value. An empty result leaves "CDC" out of
                // the dictionary.
                if(!String.IsNullOrEmpty(this.GetPolicyConfigHash()))
                {
                    rv["CDC"] = _fileSystemUtils.FileHash(_environment.PolicyFilePath);
                    _logger.Log(LogLevel.Debug, "FileSystemPolicyStorage - Found policy hash for 'CDC': " + rv["CDC"]);
                }
                else
                {
                    _logger.Log(LogLevel.Debug, "FileSystemPolicyStorage - Unable to find policy hash for 'CDC'");
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Failed to compute hash for policy " + _environment.PolicyFilePath + ": " + ex.Message);
            }

            // Only top-level *.zip files are listed. A failure hashing one file is logged and only
            // that name is skipped. A component named CDC.zip would overwrite the "CDC" entry set
            // above. Exceptions from EnumerateFiles itself are not caught here.
            foreach(var policyFile in _fileSystemUtils.EnumerateFiles(_environment.ComponentPoliciesPath, false, new string[]{"*.zip"}))
            {
                var name = System.IO.Path.GetFileNameWithoutExtension(policyFile);
                try{
                    rv[name] = _fileSystemUtils.FileHash(policyFile);
                    _logger.Log(LogLevel.Debug, "FileSystemPolicyStorage - Found policy hash for '" + name + "': " + rv[name]);
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, $"Failed to compute hash for policy '{name}' at '{policyFile}': {ex.Message}");
                }
            }

            return rv;
        }

        public string ReadPolicyFromStorage(string componentName)
        {
            _logger.Log(LogLevel.Debug, "Reading policy from file system storage for component " + componentName);
            
            string content = String.Empty;
            string policyFile = string.Empty;
            // The name "CDC" selects the main policy file; any other name selects
            // <ComponentPoliciesPath>/<name>.zip, so "Foo" reads Foo.zip.
            if(componentName == "CDC")
            {
                policyFile = _environment.PolicyFilePath;
            }
            else
            {
                policyFile = System.IO.Path.Join(_environment.ComponentPoliciesPath, componentName + ".zip");
            }

            // Only the main policy branch can leave this empty, because the component path always
            // ends in ".zip".
            if(!String.IsNullOrEmpty(policyFile))
            {
                try
                {
                    // The assignment runs only when the file exists, and a null decompression
                    // result becomes an empty string. A missing file or a thrown exception also
                    // leaves content as the empty string.
                    if(_fileSystemUtils.FileExists(policyFile) && (content = _compressionUtils.DecompressZipEntryToString(policyFile)) == null)
                    {
                        content = String.Empty;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, "Failed to read data for policy " + policyFile + ": " + ex.Message);
                }
            }
            else
            {
                _logger.Log(LogLevel.Warning, "Could not find a policy for requested component " + componentName);
            }

            return content;
        }
    }
}
