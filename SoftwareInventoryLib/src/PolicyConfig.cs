/*
 * Keeps the active scan policy loaded from IPolicyStorage and decides how a policy change should
 * affect scanning. CheckForUpdatedPolicy compares the storage hash with the last applied one,
 * hashes only the settings that require a full rescan, and calls PolicyUpdateHelper to
 * deserialize, rebuild the skip-folder regexes and persist both hashes under the GalneDex service
 * registry key. The constructor seeds both hashes from that key, so a restart with an unchanged
 * policy reports no change. IsSkipFolder and ComputeSanitySleep then answer from the current
 * policy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Ixbeza.Common;
using Newtonsoft.Json;
using System.Text;

namespace SoftwareInventoryLib
{
    public class PolicyConfig : IPolicyConfig
    {
        private bool _initialized;
        private readonly IPolicyStorage _policyStorage;
        private readonly ILogService _logger;
        private readonly IRegistryUtils _regUtils;
        private readonly IHashUtils _hashUtils;
        private string _currentSNGPolicyHash = string.Empty;
        private string _lastPolicyForceFullscanHash = string.Empty;
        /// <summary>
        /// Guards only the read and swap of the _policy reference; fields of the returned Policy
        /// are read and written without it.
        /// </summary>
        private readonly object _policyLock = new object();

        private List<Regex> _skipFolderRegexPatterns = new List<Regex>();

        private Policy _policy = new Policy();
        public Policy CurrentPolicy
        {
            get
            {
                lock (_policyLock)
                {
                    return _policy;
                }
            }

            private set
            {
                lock (_policyLock)
                {
                    _policy = value;
                }
            }
        }

        /// <summary>
        /// Names of Policy properties that feed GetPolicyForceFullscanHash; a change to any of them
        /// is reported as ForceFullscanChange, while changes to other settings give OtherChange.
        /// </summary>
        private List<string> _forceFullScanPropertyNames = new List<string>
        {
            "IncludeFileEvidence",
            "IncludeFileMetaData",
            "IncludeFileHash",
            "EnableAppSigning",
            "EnableHasRun",
            "EnableRealTimeProtection",
            "EnableEncryption"
        };

        /// <summary>
        /// Same role for PlatformWindows properties; list-typed entries contribute their items
        /// instead of their ToString text.
        /// </summary>
        private List<string> _forceFullScanWindowsPropertyNames = new List<string>
        {
            "EnableRegistryScan",
            "EnableServiceScan",
            "EnableDriverServiceScan",
            "EnableWindowsInstallerScan",
            "EnableRegisterUnassociatedService",
            "EnableWindowsStoreScan",
            "IncludeExtendedStoreApplications",
            "IncludeNonArpApplications",
            "SkipFolders",
            "IncludeChromeShortcuts",
            "WindowsStoreAppFolders"
        };

        /// <summary>
        /// Opens the key read-only; if the 64-bit HKLM view or the key is missing, both hashes stay
        /// empty, so the first check treats any stored policy as a force-full-scan change.
        /// </summary>
        public PolicyConfig(ILogService logger, IPolicyStorage policyStorage, IRegistryUtils regUtils, IHashUtils hashUtils)
        {
            _policyStorage = policyStorage;
            _logger = logger;
            _regUtils = regUtils;
            _hashUtils = hashUtils;
            var regKeyLocalMachine = _regUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X64);
            if(regKeyLocalMachine != null)
            {
                var keyResult = regKeyLocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\GalneDex", false);
                if(keyResult != null)
                {
                    _currentSNGPolicyHash = keyResult.GetValueString("LastPolicyHash", "");
                    _lastPolicyForceFullscanHash = keyResult.GetValueString("LastPolicyForceFullscanHash", "");
                }
            }
        }

        /// <summary>
        /// Applies a stored policy; CheckForUpdatedPolicy calls it with the hashes it has just
        /// computed.
        /// </summary>
        public void PolicyUpdateHelper(string policyHash, string policyForceFullscanHash)
        {
            // Storage is read again here rather than reusing the copy CheckForUpdatedPolicy
            // deserialized; empty content throws before any state changes.
            string configValues = _policyStorage.ReadPolicyFromStorage();
            _logger.Log(LogLevel.Debug, "Loaded SNG policy settings: " + configValues);
            if (string.IsNullOrEmpty(configValues))
            {
                throw new Exception("Empty SNG policy loaded from policy storage.");
            }

            _currentSNGPolicyHash = policyHash;
            _lastPolicyForceFullscanHash = policyForceFullscanHash;
            CurrentPolicy = JsonConvert.DeserializeObject<Policy>(configValues);
            // Must run after CurrentPolicy is replaced, since it compiles the new policy's
            // SkipFolders; an invalid pattern throws here and ends in the catch of
            // CheckForUpdatedPolicy.
            ConfigSkipFolders();
            CurrentPolicy.ConfigHashSha256 = policyHash;
            CurrentPolicy.IsDefault = false;
            // Persisting the hashes lets the constructor restore them after a restart; if the key
            // can't be opened they are kept in memory only.
            var regKeyLocalMachine = _regUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X64);
            if(regKeyLocalMachine != null)
            {
                var keyResult = regKeyLocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\GalneDex", true);
                if(keyResult != null)
                {
                    keyResult.SetValueString("LastPolicyHash", policyHash);
                    keyResult.SetValueString("LastPolicyForceFullscanHash", policyForceFullscanHash);
                }
            }
        }

        /// <summary>
        /// Returns ForceFullscanChange, OtherChange or None; every exception is logged and
        /// swallowed, so a failed check never throws to the caller.
        /// </summary>
        public AppChangeType CheckForUpdatedPolicy()
        {
            AppChangeType changeType = AppChangeType.None;

            try
            {
                _logger.Log(LogLevel.Debug, "PolicyConfig: Checking for SNG policy update...");
                string newPolicyHash = _policyStorage.GetPolicyHash();
                // The comparison ignores case, so the same hash in other letter case is not a
                // change.
                bool policyHashChanged = string.Compare(newPolicyHash, _currentSNGPolicyHash, true) != 0;
                bool forceFullscanChanged = false;
                string newPolicyForceFullscanHash = string.Empty;
                // Storage is deserialized only when the hash moved or nothing has been applied
                // yet; otherwise forceFullscanChanged stays false.
                if (policyHashChanged || !_initialized)
                {
                    var loadedPolicy = JsonConvert.DeserializeObject<Policy>(_policyStorage.ReadPolicyFromStorage());
                    newPolicyForceFullscanHash = GetPolicyForceFullscanHash(loadedPolicy);
                    forceFullscanChanged = string.Compare(newPolicyForceFullscanHash, _lastPolicyForceFullscanHash, true) != 0;
                }

                if (!string.IsNullOrEmpty(newPolicyHash))
                {
                    // Force-full-scan takes precedence: a policy whose hash and force hash both
                    // moved reports ForceFullscanChange.
                    if(forceFullscanChanged)
                    {
                        changeType = AppChangeType.ForceFullscanChange;
                    }
                    else if (policyHashChanged)
                    {
                        changeType = AppChangeType.OtherChange;
                    }

                    // The first call always applies the stored policy, even when changeType is
                    // None. Example: after a restart the constructor restored hash H and force
                    // hash F; storage still returns H and the loaded policy hashes to F, so None
                    // is returned yet the policy is loaded into memory.
                    if (!_initialized) // apply initial
                    {
                        _logger.Log(LogLevel.Info, $"PolicyConfig: Policy initialized. policy hash: {newPolicyHash}");
                        _initialized = true;
                        PolicyUpdateHelper(newPolicyHash, newPolicyForceFullscanHash);
                    }
                    else if(changeType != AppChangeType.None)
                    {
                        _logger.Log(LogLevel.Info, $"PolicyConfig: Policy changed. Change type: {changeType} policy hash: {newPolicyHash}");
                        PolicyUpdateHelper(newPolicyHash, newPolicyForceFullscanHash);
                    }
                    else
                    {
                        _logger.Log(LogLevel.Debug, $"PolicyConfig: SNG Policy found but has not been updated since last check.");
                    }
                }
                else
                {
                    // An empty storage hash keeps the current policy and returns None, and
                    // _initialized stays false so the next call tries again.
                    _logger.Log(LogLevel.Debug, $"PolicyConfig: No SNG policy found in storage.");
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Normal, "PolicyConfig: Unable to update SNG policy: {0}", ex.Message);
            }
            return changeType;
        }

        public int ComputeSanitySleep()
        {
            // Casting truncates toward zero: multiplier 1.0 gives 1, 2.7 gives 2 and 0.5 gives 0.
            int sleepTime = (int)(1 * CurrentPolicy.ScanThreadSleepMultiplier);
            return sleepTime;
        }

        public bool ShutdownRequested { get; set; }

        public void ConfigSkipFolders()
        {
            // Clearing first makes the list hold only the current policy's patterns.
            _skipFolderRegexPatterns.Clear();
            foreach (string regExPattern in CurrentPolicy.PlatformWindows.SkipFolders)
            {
                // ECMAScript may be combined with IgnoreCase, one of the few options .NET allows
                // with it; patterns are unanchored, so a match anywhere in the path counts.
                _skipFolderRegexPatterns.Add(new Regex(regExPattern, RegexOptions.ECMAScript | RegexOptions.IgnoreCase));
            }
        }

        public bool IsSkipFolder(string scanFolder)
        {
            // A null, empty or whitespace folder counts as skipped without testing any pattern.
            if (String.IsNullOrWhiteSpace(scanFolder))
                return true;

            foreach (var skipFolder in _skipFolderRegexPatterns)
            {
                if (skipFolder.IsMatch(scanFolder))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a fingerprint of only the force-full-scan settings: values are concatenated
        /// without separators in the order GetProperties returns them, then hashed with SHA-256.
        /// Example: IncludeFileEvidence true contributes True, a false bool contributes False, and
        /// SkipFolders [a, b] contributes ab.
        /// </summary>
        public string GetPolicyForceFullscanHash(Policy policy)
        {
            if(policy == null)
            {
                throw new ArgumentNullException(nameof(policy));
            }

            StringBuilder sb = new StringBuilder();
            foreach (var prop in policy.GetType().GetProperties())
            {
                if (_forceFullScanPropertyNames.Contains(prop.Name))
                {
                    sb.Append(prop.GetValue(policy).ToString());
                }
            }

            foreach (var prop in policy.PlatformWindows.GetType().GetProperties())
            {
                if (_forceFullScanWindowsPropertyNames.Contains(prop.Name))
                {
                    List<string> val = prop.GetValue(policy.PlatformWindows) as List<string>;
                    bool isList = val != null;
                    if (isList && val.Count > 0)
                    {
                        foreach(string folder in (List<string>) prop.GetValue(policy.PlatformWindows))
                        {
                            sb.Append(folder);
                        }
                    }
                    else if(!isList)
                    {
                        sb.Append(prop.GetValue(policy.PlatformWindows).ToString());
                    }
                }
            }

            return _hashUtils.GetHash(sb.ToString(), HashType.Sha256);
        }
    }
}
