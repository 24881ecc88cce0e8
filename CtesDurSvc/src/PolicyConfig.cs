/*
 * Keeps the current DUR policy in memory and reloads it when the hash of the policy file changes.
 * The constructor seeds the last-known hash from LastPolicyHash under the service's HKLM registry
 * key, so a restart does not count an unchanged file as an update. CheckForUpdatedPolicy is the
 * polling entry point. It compares hashes and calls PolicyUpdateHelper, which reads and
 * deserializes the file, marks the policy as non-default and writes the hash back to the registry.
 * Until the first load succeeds, CurrentPolicy is a default Policy.
 */
using System;
using Ixbeza.Common;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace CtesDurSvc
{
    public class PolicyConfig : IPolicyConfig
    {
        private bool _initialized;
        private readonly IPolicyStorage _policyStorage;
        private readonly ILogService _logger;
        private readonly IRegistryUtils _regUtils;
        private readonly IHashUtils _hashUtils;

        private string _currentDURPolicyHash = string.Empty;
        private readonly object _policyLock = new object();
        /// <summary>
        /// Starts as a default Policy with IsDefault true, and each load replaces the whole object.
        /// </summary>
        private Policy _policy = new Policy();
        

        public PolicyConfig(ILogService logger, IPolicyStorage policyStorage, IRegistryUtils regUtils,
            IHashUtils hashUtils)
        {
            _policyStorage = policyStorage;
            _logger = logger;
            _regUtils = regUtils;
            _hashUtils = hashUtils;



            // If the base key or the service key cannot be opened, the hash stays empty, so the
            // first nonempty file hash counts as a change.
            var baseKey = _regUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Native);
            if (baseKey != null)
            {
                var key = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\CtesDurSvc", false);
                if (key != null)
                {
                    _currentDURPolicyHash = key.GetValueString("LastPolicyHash", "");
                }
            }
        }

        public Policy CurrentPolicy
        {
            // The lock covers only reading or swapping the reference; callers use the returned
            // object outside it.
            get { lock(_policyLock) return _policy; }
            private set { lock(_policyLock) _policy = value; }
        }


        public void PolicyUpdateHelper(string policyHash)
        {
            // read policy from file
            var policyAsString = _policyStorage.ReadPolicyFromStorage();
            _logger.Log(LogLevel.Verbose, "Loaded DUR policy settings: " + policyAsString);

            if (string.IsNullOrEmpty(policyAsString))
            {
                // This propagates to the caller; CheckForUpdatedPolicy catches it and logs a
                // Warning.
                throw new Exception("Empty DUR policy loaded from policy storage.");
            }

            _currentDURPolicyHash = policyHash;

            // set policy
            this.CurrentPolicy = JsonConvert.DeserializeObject<Policy>(policyAsString);
            // These are set after deserializing because ConfigHashSha256 is JsonIgnore, and
            // IsDefault would otherwise come from the file or default to true.
            CurrentPolicy.ConfigHashSha256 = policyHash;
            CurrentPolicy.IsDefault = false;

            var baseKey = _regUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Native);
            if (baseKey != null)
            {
                // Opened writable here, unlike the read-only open in the constructor; if the key
                // is missing, the hash is not persisted.
                var key = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\CtesDurSvc", true);

                if (key != null)
                {
                    key.SetValueString("LastPolicyHash", policyHash);
                }
            }
        }

        public bool CheckForUpdatedPolicy()
        {
            var policyUpdated = false;
            try
            {
                _logger.Log(LogLevel.Verbose, "PolicyConfig: Checking for DUR policy update...");
                var policyHash = _policyStorage.GetPolicyHash();

                // The comparison ignores case, so a stored "ab12" and a computed "AB12" are equal;
                // on the first call the policy is then loaded, but the method returns false.
                bool policyDiffers = string.Compare(policyHash, _currentDURPolicyHash, true) != 0;

                if (policyDiffers || !_initialized)
                {
                    // load the policy file
                    Policy newPolicy = JsonConvert.DeserializeObject<Policy>(_policyStorage.ReadPolicyFromStorage());
                }

                if (!String.IsNullOrEmpty(policyHash))
                {
                    if (policyDiffers)
                    {
                        // The return value reports only a hash change, never the first-time load.
                        policyUpdated = true;
                    }

                    if (!_initialized)
                    {
                        // First time. Just set the policy
                        _logger.Log(LogLevel.Info, "PolicyConfig: Policy initialized. policy hash: " + policyHash);
                        // Set before the helper runs, so if loading throws, later calls reload
                        // only once the hash differs.
                        _initialized = true;
                        PolicyUpdateHelper(policyHash);
                    }
                    else if (policyUpdated)
                    {
                        // We got a new policy that's different than last time.
                        _logger.Log(LogLevel.Info, "PolicyConfig: Policy changed. Policy hash: " + policyHash);
                        PolicyUpdateHelper(policyHash);
                    }
                    else
                    {
                        _logger.Log(LogLevel.Verbose,
                            "PolicyConfig: DUR Policy found but has not been updated since last check.");
                    }
                }
                else
                {
                    // An empty hash means the file is missing or could not be hashed, and the
                    // current policy is kept.
                    _logger.Log(LogLevel.Verbose, "PolicyConfig: No DUR policy found in storage.");
                }
            }
            catch (Exception ex)
            {
                // Failures from storage, parsing or the helper end here, and the method returns
                // policyUpdated as it stood, which is already true if the helper failed after a
                // hash change.
                _logger.Log(LogLevel.Warning, "PolicyConfig: Unable to update DUR policy: {0}", ex.Message);
            }


            return policyUpdated;
        }
    }
}
