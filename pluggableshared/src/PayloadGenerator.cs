/*
 * Turns a payload definition's item rules into a key/value payload and writes it, with an optional
 * header, into an outbox directory. CreatePayloadFromDefinition reads each item's key, type and
 * impersonation level from its leading "dataitem" array and hands the item to the injected
 * evaluator. It raises any events the evaluation trace collected on every configured policy, then
 * merges the returned entries so the first item to produce a key keeps it. For the jsonWithTrace
 * format each value is wrapped with status, trace and type, and the result is nested under
 * "payload" with the id and trigger reason. SendPayloadToOutbox serializes that dictionary and
 * rejects it if a data-size threshold matches. It writes the payload, zipped or plain, and the
 * header into the component temp directory, then moves both into the outbox, deleting leftovers on
 * any failure.
 */
using Ixbeza.Common;
using Ixbeza.Common.Interfaces.Serialization;
using Ixbeza.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using JsonLogic.Net;
using Mono.Unix.Native;

namespace pluggableshared
{
    public class PayloadGenerator : IPayloadGenerator
    {
        private readonly ILogService _logger;
        private readonly IPayloadItemEvaluator _payloadItemEvaluator;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly ICompressionUtils _compressionUtils;
        private readonly IObjectSerializer _objectSerializer;
        private readonly IObjectSerializerSettings _objectSerializerSettings;
        private readonly IDateTimeUtils _dateTimeUtils;
        private readonly IEnvironment _environment;
        private readonly IPolicyConfig _policyConfig;

        public PayloadGenerator(
            ILogService logger,
            IPayloadItemEvaluator payloadItemEvaluator,
            IFileSystemUtils fileSystemUtils,
            ICompressionUtils compressionUtils,
            IObjectSerializer objectSerializer,
            IObjectSerializerSettings objectSerializerSettings,
            IDateTimeUtils dateTimeUtils,
            IEnvironment env,
            IPolicyConfig policyConfig)
        {
            _logger = logger;
            _payloadItemEvaluator = payloadItemEvaluator;
            _fileSystemUtils = fileSystemUtils;
            _compressionUtils = compressionUtils;
            _objectSerializer = objectSerializer;
            _objectSerializerSettings = objectSerializerSettings;
            _dateTimeUtils = dateTimeUtils;
            _environment = env;
            _policyConfig = policyConfig;
        }

        /// <summary>
        /// Expects an item rule shaped as a JSON object whose first property is "dataitem" holding
        /// an array. Element 0 gives the key, element 1 the type, and element 4, parsed
        /// case-insensitively as an ImpersonationLevels name, the impersonation. Any shape mismatch
        /// is logged at trace and returns empty strings with ImpersonationLevels.none, so callers
        /// must treat an empty key as unknown. That includes an item that is not a JObject, where
        /// the as-cast yields null and the dereference throws.
        /// </summary>
        private (string, string, ImpersonationLevels) TryGetDataItemKeyAndType(object item)
        {
            string key = string.Empty;
            string type = string.Empty;
            ImpersonationLevels dataItemImpersonation = ImpersonationLevels.none;
            try
            {
                if (!(item as JObject).Children().Any())
                {
                    throw new Exception("no children for json object.");
                }

                if (!((item as JObject).First is JProperty firstProperty))
                {
                    throw new Exception("first child is not a json property");
                }

                if (firstProperty.Name != "dataitem")
                {
                    throw new Exception("first property is not a dataitem");
                }

                if (!(firstProperty.First is JArray dataItemValue))
                {
                    throw new Exception("first child of dataitem is not an array");
                }

                // Missing elements leave the empty defaults; e.g. ["cpu"] gives key "cpu" and an
                // empty type.
                key = dataItemValue.Any() ? dataItemValue[0].ToString() : string.Empty;

                type = dataItemValue.Count > 1 ? dataItemValue[1].ToString() : string.Empty;

                // TryParse sets its out value to the enum default on failure, so the level is
                // forced back to none explicitly; an array of four or fewer elements keeps none.
                if (dataItemValue.Count > 4 && !Enum.TryParse(dataItemValue[(4)].ToString(), true, out dataItemImpersonation))
                {
                    dataItemImpersonation = ImpersonationLevels.none;
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.trace, $"Unable to determine data item key for item rule: {e.Message}");
            }

            return (key, type, dataItemImpersonation);
        }

        /// <summary>
        /// Evaluates the definition's items in order and returns the merged payload. A null or
        /// failing item is logged and skipped so the rest still contribute, but an
        /// InvalidEvaluationException stops the whole definition and reaches the caller.
        /// </summary>
        public Dictionary<string, object> CreatePayloadFromDefinition(IPayloadDefinition payloadDef, string triggerId)
        {
            Dictionary<string, object> payloadDict = new Dictionary<string, object>();

            foreach (object item in payloadDef.Items)
            {
                PayloadEvaluationTrace evaluationTrace = null;
                try
                {
                    if (item != null)
                    {
                        // A fresh trace per item collects status, error count, status code,
                        // messages and triggered events for that item alone; timestamps are not
                        // appended and verbose mode follows the definition's trace level.
                        evaluationTrace = new PayloadEvaluationTrace
                        {
                            AppendTimestamp = false,
                            Verbose = payloadDef.TraceLevel == TraceLevels.verbose
                        };
                       
                        (string, string, ImpersonationLevels) itemKeyAndType = TryGetDataItemKeyAndType(item);
                        if (!string.IsNullOrEmpty(itemKeyAndType.Item1)) { _logger.Log(LogLevel.debug, $"Evaluating dataitem '{itemKeyAndType.Item1}'"); }

                        // The thresholds belong to the definition and are shared by all its items,
                        // so they are reset before each item so that every evaluation starts from
                        // their reset state.
                        if (payloadDef.Thresholds != null)
                        {
                            payloadDef.Thresholds.ForEach(t => { t.Reset(); });
                        }
                        // A definition-level loggedinuser impersonation overrides the item's own
                        // level; any other definition setting defers to the item's fifth dataitem
                        // element. An empty key reaches the evaluator as "<unknown key>".
                        EvaluationParams prms = new EvaluationParams()
                        {
                            key = !string.IsNullOrEmpty(itemKeyAndType.Item1) ? itemKeyAndType.Item1 : "<unknown key>",
                            itemRule = item,
                            evaluationTrace = evaluationTrace,
                            impersonation = payloadDef.Impersonation == ImpersonationLevels.loggedinuser ? payloadDef.Impersonation : itemKeyAndType.Item3,
                            groupName = payloadDef.EvaluationGroup,
                            thresholds = payloadDef.Thresholds != null ? payloadDef.Thresholds.Select(a => (IEvaluationThreshold)a).ToList() : new List<IEvaluationThreshold>(),
                            triggerId = triggerId,
                            recycleEvalProc = payloadDef.RecycleEvalProcess
                        };
                        // The evaluator fills evaluationTrace as a side effect; everything below
                        // reads its TriggeredEvents, EvalStatus, ErrorCount and StatusCode after
                        // this call returns.
                        Dictionary<string, object> ruleDict = _payloadItemEvaluator
                            .Evaluate(prms);
                        // Raise event trigger for the component and event-id in case the trace warrants an action
                        foreach (var evt in evaluationTrace.TriggeredEvents)
                        {
                            // We iterate all the policies here to search for any policy that has the event trigger we're looking for.
                            foreach (IPolicy policy in _policyConfig.Policies)
                            {
                                // Each triggered event is passed to every policy, not only the one
                                // owning this definition, as a Custom event trigger with its id
                                // and argument.
                                policy.PolicyVersion1.RaisePayloadEventTrigger(EventTriggerTypes.Custom, evt.Id, evt.Arg);
                            }
                        }
                        if (!string.IsNullOrEmpty(itemKeyAndType.Item1))
                        {
                            _logger.Log(LogLevel.debug, $"Dataitem '{itemKeyAndType.Item1}' eval result status: {prms.evaluationTrace.EvalStatus}");
                        }
                        // Entries are merged by placing the existing payload before the new ones
                        // and keeping the first value per key, so an earlier item's value wins a
                        // key clash; e.g. {a:1} merged with {a:2, b:3} gives {a:1, b:3}.
                        if (ruleDict != null)
                        {
                            // Keys are copied to a list first because the loop body assigns into
                            // ruleDict while walking them.
                            ruleDict.Keys.ToList().ForEach(k =>
                            {
                                // A clash is only logged here; the merge below drops the newer
                                // value.
                                if (payloadDict.Keys.Contains(k)) { _logger.Log(LogLevel.info, $"Duplicate key generated for payload definition '{payloadDef.PayloadId}' for key '{k}' generated for item: '{JsonConvert.SerializeObject(item)}'"); }
                                // Which object to send in json payload
                                if (payloadDef.OutputFormat == OutputFormats.jsonWithTrace)
                                {
                                    // Val is withheld whenever the trace counted any error, and
                                    // the full trace is attached only for an error status or when
                                    // the key is listed in TraceItems.
                                    JsonWithTraceOutput objForJsonPayload = new JsonWithTraceOutput
                                    {
                                        Status = evaluationTrace.EvalStatus,
                                        Trace = evaluationTrace.EvalStatus == EvalStatus.error ||
                                                (payloadDef.TraceItems != null && payloadDef.TraceItems.Contains(k))
                                            ? evaluationTrace
                                            : null,
                                        Val = evaluationTrace.ErrorCount == 0 ? ruleDict[k] : null,
                                        Type = itemKeyAndType.Item2,
                                        StatusCode = evaluationTrace.StatusCode
                                    };
                                    // Replacing the raw value in place means the merged payload
                                    // carries this wrapper rather than the evaluated value.
                                    ruleDict[k] = objForJsonPayload;
                                }
                            });

                            // https://docs.microsoft.com/en-us/archive/msdn-magazine/2014/october/csharp-merging-linq-query-results-to-create-combined-views
                            payloadDict = payloadDict.Concat(ruleDict).ToLookup(
                                  x => x.Key,
                                  x => x.Value).ToDictionary(
                                  x => x.Key,
                                  g => g.First());
                        }
                        else
                        {
                            // A null result with no counted errors adds nothing and logs nothing
                            // for this item.
                            if (evaluationTrace.ErrorCount > 0)
                            {
                                // Dump as JsonWithTraceOutputs with no payload items if there was a command line error 
                                bool addedCmdLineErr = false;
                                if (payloadDef.OutputFormat == OutputFormats.jsonWithTrace)
                                {
                                    // The key is read straight from the item's dataitem array, so
                                    // an error entry can still be emitted when the evaluator
                                    // returned no dictionary; it carries the full trace and a null
                                    // value and is merged with the same first-wins rule.
                                    if ((item as JObject)?["dataitem"] is JToken arr && arr.Count() > 0)
                                    {
                                        string key = arr[0].ToString();
                                        if (!string.IsNullOrEmpty(key))
                                        {
                                            addedCmdLineErr = true;
                                            JsonWithTraceOutput objForJsonPayload = new JsonWithTraceOutput
                                            {
                                                Status = evaluationTrace.EvalStatus,
                                                Trace = evaluationTrace,
                                                Val = null,
                                                StatusCode = evaluationTrace.StatusCode
                                            };
                                            Dictionary<string, object> errDict = new Dictionary<string, object>();
                                            errDict[key] = objForJsonPayload;
                                            payloadDict = payloadDict.Concat(errDict).ToLookup(
                                                                              x => x.Key,
                                                                              x => x.Value).ToDictionary(
                                                                              x => x.Key,
                                                                              g => g.First());
                                        }
                                    }
                                }

                                // Every other null-with-errors case, including formats other than
                                // jsonWithTrace, only writes the trace messages to the log with a
                                // running index.
                                if (!addedCmdLineErr)
                                {
                                    _logger.Log(LogLevel.info, $"Payload definition '{payloadDef.PayloadId}' item evaluation resulted in null value for: '{JsonConvert.SerializeObject(item)}' and could not determine key.  Dumping trace to log");
                                    if (evaluationTrace != null)
                                    {
                                        if (evaluationTrace.TraceMessages.Count > 0)
                                        {
                                            int count = 0;
                                            foreach (TraceMessage tm in evaluationTrace.TraceMessages)
                                            {
                                                _logger.Log(LogLevel.info, $"Trace {count}: {tm}");
                                                count++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.Log(LogLevel.info, $"Skipping null item for payload definition '{payloadDef.PayloadId}' (check json de-serialization)");
                    }
                }
                catch (InvalidEvaluationException)
                {
                    // Re-throw
                    throw;
                }
                catch (Exception e)
                {
                    // Catching per item keeps one faulty rule from dropping the rest of the
                    // payload; the item is serialized into the message to identify it.
                    _logger.Log(LogLevel.error, $"Payload definition '{payloadDef.PayloadId}' exception occurred evaluating item '{JsonConvert.SerializeObject(item)}': {e.Message}");
                }
            }

            // Only a non-empty jsonWithTrace payload is wrapped under "payload" with the
            // definition id and the trigger id as "reason"; an empty result is returned as the
            // bare empty dictionary.
            if (payloadDef.OutputFormat == OutputFormats.jsonWithTrace && payloadDict.Count > 0)
            {
                Dictionary<string, object> txPayloadWtParams = new Dictionary<string, object>()
                    {
                      { "payload", payloadDict },
                      { "payloadId", payloadDef.PayloadId},
                      { "reason", triggerId},
                    };
                payloadDict = txPayloadWtParams;
            }

            // Checked first so the indented serialization of the whole payload happens only when
            // trace output will be logged.
            if (_logger.GetCurrentLogLevel() >= (int)LogLevel.trace)
            {
                _logger.Log(LogLevel.trace, $"Generated output payload in payload format '{payloadDef.OutputFormat}':\n\n{JsonConvert.SerializeObject(payloadDict, Formatting.Indented)}");
            }
            return payloadDict;
        }

        /// <summary>
        /// Writes the payload and optional header to the component temp directory, then moves them
        /// into the outbox for the definition's OutputDir. Returns true only when both have landed.
        /// False means a size threshold matched, or some step failed and the catch block cleaned
        /// up.
        /// </summary>
        public bool SendPayloadToOutbox(Dictionary<string, object> payload, string hdrContent, IPayloadDefinition payloadDefinition)
        {
            bool res = false;
            string payloadTempFilePath = string.Empty;
            string payloadTempHdrFilePath = string.Empty;
            string payloadOutboxFilePath = string.Empty;
            string payloadOutboxHdrFilePath = string.Empty;

            try
            {
                // The base file name is the current UTC time as a Windows file time
                // (100-nanosecond ticks since 1601), optionally prefixed, so payload and header
                // share one name and differ only in extension.
                long t = this._dateTimeUtils.CurrentTimeUtc.ToFileTimeUtc();
                string payloadFileBase = $"{t}";
                if (!string.IsNullOrEmpty(payloadDefinition.PayloadPrefix)) { payloadFileBase = $"{payloadDefinition.PayloadPrefix}{payloadFileBase}"; }
                string payloadFileExt = payloadDefinition.ZippedPayload ? "zip" : "json";
                payloadTempFilePath = Path.Combine(_environment.ComponentTempPath, $"{payloadFileBase}.{payloadFileExt}");
                payloadTempHdrFilePath = Path.Combine(_environment.ComponentTempPath, $"{payloadFileBase}.hdr");
                payloadOutboxFilePath = Path.Combine(_environment.ComponentOutboxPath(payloadDefinition.OutputDir), $"{payloadFileBase}.{payloadFileExt}");
                payloadOutboxHdrFilePath = Path.Combine(_environment.ComponentOutboxPath(payloadDefinition.OutputDir), $"{payloadFileBase}.hdr");

                // Serialize payload object to string
                var dictAsJsonStr = _objectSerializer.SerializeObject(payload, _objectSerializerSettings);

                // The <<PayloadHash>> placeholder is replaced by the definition's hash, matched
                // case-insensitively, before the header is written.
                if (!string.IsNullOrEmpty(hdrContent) && hdrContent.Contains("<<PayloadHash>>", StringComparison.OrdinalIgnoreCase)) {
                   hdrContent = hdrContent.Replace("<<PayloadHash>>", payloadDefinition.Hash, StringComparison.OrdinalIgnoreCase);
                }
                if (string.IsNullOrEmpty(dictAsJsonStr))
                {
                    throw new Exception("failed to serialize payload object to string");
                }

                // Thresholds are measured against the UTF-8 byte count of the serialized JSON
                // before any compression, so a zipped payload is judged by its uncompressed size.
                long payloadJsonByteCount = Encoding.UTF8.GetByteCount(dictAsJsonStr);

                // Pre-write check
                IEnumerable<EvaluationThreshold> thresholds = payloadDefinition.Thresholds;
                // Only DataSize thresholds apply here, and a null threshold list means no check.
                foreach (EvaluationThreshold th in thresholds?.Where(t => t.Type == EvaluationThresholdTypes.DataSize) ?? Enumerable.Empty<EvaluationThreshold>())
                {
                    // (x > y) | (x >= y) | (x == y) | (x != y) | (x < y) | (x <= y)
                    if (payloadJsonByteCount.CompareTo(th.Value) == (int)th.Comparison)
                    {
                        // A threshold matches when the result of comparing the byte count with
                        // th.Value equals the integer value of th.Comparison; the match is logged
                        // at the threshold's level cast to LogLevel.
                        string log = $"Payload '{payloadDefinition.PayloadId}' exceeded {th.Type} {th.Level} threshold '{th.Name}'.  {payloadJsonByteCount} {th.Comparison} {th.Value}.";
                        _logger.Log((LogLevel)th.Level, log);
                        // Returning here bypasses the catch-block cleanup, which is not needed
                        // because nothing has been written yet.
                        return false;
                    }
                }

                // Ensure temp dirs are there
                if (!_fileSystemUtils.DirectoryExists(_environment.ComponentTempPath))
                {
                    _fileSystemUtils.DirectoryCreate(_environment.ComponentTempPath);
                    // Permissions are narrowed to owner read, write and execute only when this
                    // call creates the directory on Linux; an existing directory keeps its mode.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        Syscall.chmod(_environment.ComponentTempPath, FilePermissions.S_IRWXU); // the component reads and writes payloads and header files on linux.
                    }
                }

                // Write zipped temp payload file
                if (payloadDefinition.ZippedPayload)
                {
                    // The JSON is compressed under an inner .json name into the .zip temp path; a
                    // false result or a zero-length archive aborts.
                    string innerPayloadFilePath = Path.Combine(_environment.ComponentTempPath, $"{payloadFileBase}.json");
                    bool compressResult = _compressionUtils.CompressStringToFile(dictAsJsonStr, innerPayloadFilePath, payloadTempFilePath);
                    if (!compressResult)
                    {
                        throw new Exception($"failed to compress payload");
                    }
                    if (_fileSystemUtils.FileLength(payloadTempFilePath) == 0)
                    {
                        throw new Exception($"Empty compressed payload created \"{payloadTempFilePath}\"");
                    }
                }
                else // Write uncompressed temp payload file
                {
                    MemoryStream ms = new MemoryStream();
                    using (StreamWriter sw = new StreamWriter(ms))
                    {
                        sw.Write(dictAsJsonStr);
                        sw.Flush();
                        // The writer leaves the memory stream positioned at its end, so it is
                        // rewound for the file write to start from the first byte.
                        ms.Seek(0, SeekOrigin.Begin);
                        if (!_fileSystemUtils.FileWriteAtomic(payloadTempFilePath, ms))
                        {
                            throw new Exception($"failed to create temp payload content file \"{payloadTempFilePath}\"");
                        }
                        // A zero-length file counts as failure even after a successful write call.
                        if (_fileSystemUtils.FileLength(payloadTempFilePath) == 0)
                        {
                            throw new Exception($"Empty temp payload created \"{payloadTempFilePath}\"");
                        }
                    }
                }

                // Write temp header file
                if (!string.IsNullOrEmpty(hdrContent))
                {
                    // The header takes the same memory-stream and atomic-write path; an empty
                    // hdrContent means no header file at all.
                    MemoryStream ms = new MemoryStream();
                    using (StreamWriter sw = new StreamWriter(ms))
                    {
                        sw.Write(hdrContent);
                        sw.Flush();
                        ms.Seek(0, SeekOrigin.Begin);
                        if (!_fileSystemUtils.FileWriteAtomic(payloadTempHdrFilePath, ms)) { throw new Exception($"failed to create payload header file \"{payloadTempHdrFilePath}\""); }
                        if (_fileSystemUtils.FileLength(payloadTempHdrFilePath) == 0) { throw new Exception($"failed to write payload header file \"{payloadTempHdrFilePath}\""); }
                    }
                }

                // Ensure outbox dir is there
                if (!_fileSystemUtils.DirectoryExists(_environment.ComponentOutboxPath(payloadDefinition.OutputDir)))
                {
                    _fileSystemUtils.DirectoryCreate(_environment.ComponentOutboxPath(payloadDefinition.OutputDir));
                }

                // Move header, then payload to outbox (so header is always guaranteed to be there if payload is, and never the other way around)
                if (!string.IsNullOrEmpty(hdrContent) && !_fileSystemUtils.FileMove(payloadTempHdrFilePath, payloadOutboxHdrFilePath, true))
                {
                    throw new Exception($"failed to move header file {payloadTempHdrFilePath} to outbox path {payloadOutboxHdrFilePath}");
                }

                // Both moves overwrite any existing file of the same name in the outbox.
                if (!_fileSystemUtils.FileMove(payloadTempFilePath, payloadOutboxFilePath, true))
                {
                    throw new Exception($"failed to move payload file {payloadTempFilePath} to outbox path {payloadOutboxFilePath}");
                }

                // The header path is logged even when no header was written.
                _logger.Log(LogLevel.debug, $"Successfully sent payload to outbox. payload:{payloadOutboxFilePath} header:{payloadOutboxHdrFilePath}");
                res = true;
            }
            catch (Exception e)
            {
                // Cleanup removes whatever exists at both temp paths and both outbox paths, so a
                // header already moved ahead of a failed payload move is taken back out of the
                // outbox.
                _logger.Log(LogLevel.error, $"SendPayloadToOutbox - Failed to create payload: {e.Message}");
                // Clean up temp dir
                if (_fileSystemUtils.FileExists(payloadTempFilePath)) _fileSystemUtils.FileDelete(payloadTempFilePath);
                if (_fileSystemUtils.FileExists(payloadTempHdrFilePath)) _fileSystemUtils.FileDelete(payloadTempHdrFilePath);

                // If we moved temp files to outbox, fail
                if (_fileSystemUtils.FileExists(payloadOutboxFilePath)) _fileSystemUtils.FileDelete(payloadOutboxFilePath);
                if (_fileSystemUtils.FileExists(payloadOutboxHdrFilePath)) _fileSystemUtils.FileDelete(payloadOutboxHdrFilePath);
            }

            return res;
        }

    }
}
