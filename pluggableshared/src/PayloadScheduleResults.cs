/*
 * Keeps the last scan time, payload time and hash for each payload of each policy, along with the
 * last processed restart time, public IP address and SSID. It persists the whole object as JSON at
 * the environment's last-scan-results path. Access to the shared fields goes through one lock
 * object, and because C# locks are reentrant, methods holding it can still call the locked
 * properties. LoadLastResults restores state from the file, and UpdateAndSaveResults rebuilds the
 * list from the current policy configuration and writes it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixbeza.Common;

namespace pluggableshared
{
    public class PayloadScheduleResults : IPayloadScheduleResults
    {
        private readonly ILogService _logger;
        private readonly IFileSystemUtils _filesystemUtils;
        /// <summary>
        /// Guards _results, the restart time and the IP address; LastSSID is a plain auto-property
        /// outside it.
        /// </summary>
        private readonly object _resultsLock = new object();
        private readonly IEnvironment _environment;
        private readonly IPolicyConfig _policyConfig;
        private DateTime _lastProcessedSystemRestart = DateTime.MinValue;
        private string _lastPublicIPAddress = string.Empty;
        public string LastSSID { get; set; } = string.Empty;

        public PayloadScheduleResults(ILogService logger, IFileSystemUtils filesystemUtils, IEnvironment env, IPolicyConfig config)
        {
            _logger = logger;
            _filesystemUtils = filesystemUtils;
            _environment = env;
            _policyConfig = config;
        }
        public DateTime LastProcessedSystemRestart
        {
            get { lock (_resultsLock) { return _lastProcessedSystemRestart;  } }
            set { lock (_resultsLock) { _lastProcessedSystemRestart = value; } }
        }

        public string LastPublicIPAddress
        {
            get { lock (_resultsLock) { return _lastPublicIPAddress; } }
            set { lock (_resultsLock) { _lastPublicIPAddress = value; } }
        }

        private List<PayloadScheduleResult> _results = new List<PayloadScheduleResult>();
        public List<PayloadScheduleResult> Results
        {
            // Returns a copy so callers can enumerate while another thread replaces or rebuilds
            // the list; the setter keeps the given list object itself.
            get { lock(_resultsLock) { return _results.ToList(); } }
            set { lock (_resultsLock) { _results = value; } }
        }
        public List<PayloadScheduleResult> PolicyResults(string policyName)
        {
            // Matches by exact, case-sensitive policy name; the returned list is new but holds the
            // same result objects.
            lock (_resultsLock) { return _results.Where(r => r.Policy == policyName).ToList(); }
        }
        /// <summary>
        /// A missing or empty file resets every field to the defaults of a fresh instance rather
        /// than keeping current values. A throw while reading or deserializing returns false before
        /// any field is changed.
        /// </summary>
        public bool LoadLastResults()
        {
            bool res;
            try
            {
                lock (_resultsLock)
                {
                    PayloadScheduleResults lastScanResults = new PayloadScheduleResults(_logger, _filesystemUtils, _environment, _policyConfig);
                    string jsonStr = string.Empty;
                    if (_filesystemUtils.FileExists(_environment.LastScanResultsFilePath))
                    {
                        jsonStr = _filesystemUtils.FileReadAllText(_environment.LastScanResultsFilePath);
                    }
                    if (!string.IsNullOrEmpty(jsonStr))
                    {
                        // Deserialization goes through the public properties, so Results, the
                        // restart time, the IP address and LastSSID are what the file carries.
                        lastScanResults = Newtonsoft.Json.JsonConvert.DeserializeObject<PayloadScheduleResults>(jsonStr);
                    }
                    LastPublicIPAddress = lastScanResults.LastPublicIPAddress;
                    LastProcessedSystemRestart = lastScanResults.LastProcessedSystemRestart;
                    LastSSID = lastScanResults.LastSSID;
                    // Copied so this instance does not share the loaded instance's list.
                    _results = lastScanResults._results.ToList();

                    // Entries saved without a policy name get "CDC", the same default
                    // UpdateAndSaveResults uses for an unnamed policy.
                    _results.ForEach(r => { if (string.IsNullOrEmpty(r.Policy)) { r.Policy = "CDC"; }  }); // Tolerate v1 CDCs
                    res = true;
                }
            }
            catch (Exception e)
            {
                res = false;
                _logger.Log(LogLevel.error, "PayloadScheduleResults failed to load last results: Reason:" + e.Message);
            }
            return res;
        }

        /// <summary>
        /// Serializes this instance through its public properties, with Results read through its
        /// copying getter. It tries an atomic write first and falls back to a plain write of the
        /// same JSON. Success logs at trace and failure at info.
        /// </summary>
        protected bool SaveResults()
        {
            bool res;
            bool atomicWriteSuccess = false;
            try
            {
                lock (_resultsLock)
                {
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
                    MemoryStream ms = new MemoryStream();
                    using (StreamWriter sw = new StreamWriter(ms))
                    {
                        sw.Write(json);
                        sw.Flush();
                        ms.Position = 0;
                        atomicWriteSuccess = _filesystemUtils.FileWriteAtomic(_environment.LastScanResultsFilePath, ms);
                    }
                    res = atomicWriteSuccess;
                    if (!res)
                    {
                        // Try non atomically
                        res = _filesystemUtils.FileWrite(_environment.LastScanResultsFilePath, json);
                    }
                    LogLevel lg = res ? LogLevel.trace : LogLevel.info;
                    _logger.Log(lg, $"PayloadScheduleResults Save:{res}. AtomicWriteSuccess:{atomicWriteSuccess}");
                }
            }
            catch (Exception e)
            {
                res = false;
                _logger.Log(LogLevel.error, "SavePayloadScheduleResults Save failed. Reason:" + e.Message);
            }
            return res;
        }
        /// <summary>
        /// Discards the previous list and rebuilds it with one entry per payload definition of
        /// every configured policy, so payloads no longer configured drop out, then saves. Returns
        /// the save result, or false if building throws.
        /// </summary>
        public bool UpdateAndSaveResults()
        {
            bool res = false;
            try
            {
                lock (_resultsLock)
                {
                    _results.Clear();
                    foreach (IPolicy policy in _policyConfig.Policies)
                    {
                        foreach (IPayloadDefinition def in policy.PolicyVersion1.Payloads)
                        {
                            PayloadScheduleResult payloadResult = new PayloadScheduleResult
                            {
                                Name = def.PayloadId,
                                Policy = policy.Name ?? "CDC",
                                Hash = def.Hash,
                                LastScanTime = def.LastScanTimeUtc,
                                LastPayloadTime = def.LastPayloadTimeUtc
                            };

                            _results.Add(payloadResult);
                        }
                    }
                    res = SaveResults();
                }

            }
            catch (Exception e)
            {
                res = false;
                _logger.Log(LogLevel.error, "UpdateAndSaveResults failed. Reason:" + e.Message);
            }

            return res;
        }
    }
}
