/*
 * Keeps the deserialized policy of each component, keyed by component name, in step with the hash
 * list from policy storage. CheckForUpdatedPolicy drops components whose hash is gone or empty,
 * reloads any whose hash is new or different, and reports whether the set changed. Policies hands
 * out a copy of the values. Both run under one lock, so readers never see the dictionary in the
 * middle of an update.
 */
using Ixbeza.Common;
using Autofac;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace pluggableshared
{
    public class PolicyConfig : IPolicyConfig
    {
        private readonly IPolicyStorage _policyStorage;
        private readonly ILogService _logger;
        private readonly IPolicySerializer _policySerializer;
        private readonly object _policyLock = new object();
        /// <summary>
        /// Replaced wholesale when entries are dropped and edited in place when policies load; it
        /// is only touched under _policyLock.
        /// </summary>
        private Dictionary<string, IPolicy> _policies = new();

        public PolicyConfig(ILogService logger, IPolicyStorage policyStorage, IPolicySerializer policySerializer)
        {
            _policyStorage = policyStorage;
            _logger = logger;
            _policySerializer = policySerializer;
        }

        public IEnumerable<IPolicy> Policies
        {
            get
            {
                lock(_policyLock)
                {
                    // The lock covers copying the collection; callers enumerate a snapshot of the
                    // dictionary values outside it.
                    return _policies.Values.ToList();
                }
            }
        }

        public string GetPolicyConfigHash()
        {
            return _policyStorage.GetPolicyConfigHash();
        }

        public bool CheckForUpdatedPolicy()
        {
            bool policyChanged = false;

            _logger.Log(LogLevel.Debug, "PolicyConfig: Checking for updated policy...");

            lock (_policyLock)
            {
                // A null result means storage returned no hash list, and the cached policies are
                // then kept as they are.
                Dictionary<string, string> policyHashes = _policyStorage.GetPolicyHashes();
                if (policyHashes != null)
                {
                    //Remove policies that are no longer in hashlist 
                    Dictionary<string, IPolicy> filterPolicies = _policies.Where(p => policyHashes.ContainsKey(p.Key) && !String.IsNullOrEmpty(policyHashes[p.Key])).ToDictionary(p => p.Key, p => p.Value);
                    // Filtering is detected only by a change in count; for hashes {a:H1, b:""} and
                    // cached a, b and c, only a survives, so 3 != 1 and policyChanged becomes
                    // true.
                    if (filterPolicies.Count() != _policies.Count())
                    {
                        policyChanged = true;
                        _policies = filterPolicies;
                    }

                    //Sync to latest policy
                    foreach (KeyValuePair<string, string> kvp in policyHashes)
                    {
                        // Each entry has its own try, so a failure for one component is logged and
                        // the remaining components are still synced.
                        try
                        {
                            if (!String.IsNullOrEmpty(kvp.Value))
                            {
                                // Hashes compare case-insensitively; a matching hash skips the
                                // storage read entirely, so an unchanged policy is never parsed
                                // again.
                                if (!_policies.ContainsKey(kvp.Key) || (String.Compare(kvp.Value, _policies[kvp.Key].PolicyHash, true) != 0))
                                {
                                    // if no policy yet or hash mis-match, update policy  (With upgrades the component might delete the policy file and write a new default policy)
                                    String policyJson = _policyStorage.ReadPolicyFromStorage(kvp.Key);
                                    if (String.IsNullOrEmpty(policyJson))
                                    {
                                        // Thrown to reach the per-entry catch, which logs a
                                        // warning and leaves any cached policy for this component
                                        // in place.
                                        throw new Exception($"Empty policy loaded from policy storage for component {kvp.Key}");
                                    }
                                    IPolicy newPolicy = _policySerializer.DeserializePolicyObject(policyJson);

                                    // A result without version1 content is not stored, so an older
                                    // cached policy for the key, if any, stays with its old hash,
                                    // and the next check reads it again.
                                    if (newPolicy.PolicyVersion1 != null)
                                    {
                                        policyChanged = true;
                                        _policies[kvp.Key] = newPolicy;
                                        // Hash and name come from the storage hash list, not from
                                        // the JSON, so later checks compare against the hash that
                                        // was read.
                                        _policies[kvp.Key].PolicyHash = kvp.Value;
                                        _policies[kvp.Key].Name = kvp.Key;
                                        _logger.Log(LogLevel.Debug, $"PolicyConfig: Loaded policy settings for component {kvp.Key} with hash {kvp.Value}");
                                        _logger.Log(LogLevel.Trace, $"Loaded policy: {policyJson}");
                                    }
                                    else
                                    {
                                        _logger.Log(LogLevel.Warn, $"Failed to deserialize policy for '{kvp.Key}' with hash '{kvp.Value}'");
                                    }
                                }
                                else
                                {
                                    _logger.Log(LogLevel.Debug, $"PolicyConfig: Policy found but is has not been updated since last check for component {kvp.Key}");
                                }

                            }
                            else
                            {
                                //if we see this, the component has uninstalled itself but the Policy Provider has not received the uninstall message
                                //Just remove it until the provider gets the message
                                _policies.Remove(kvp.Key);
                                _logger.Log(LogLevel.Debug, $"PolicyConfig: Empty policy found in storage for component {kvp.Key}");
                            }
                        }
                        catch (Exception exc)
                        {
                            string innerExceptionMessage = (exc.InnerException is null) ? "none" : exc.InnerException.Message;
                            _logger.Log(LogLevel.Warn, $"PolicyConfig: Unable to update policy: {exc.Message}, details: {innerExceptionMessage}");
                        }
                    }
                }
                else
                {
                    _logger.Log(LogLevel.Debug, $"PolicyConfig - No policies were found.");
                }
            }
            // True when the filter dropped a component or any policy was loaded; failed or
            // unchanged entries leave it as it was.
            return policyChanged;
        }
    }
}
