/*
 * Holds one payload's settings as read from a policy JSON document through Newtonsoft, and is also
 * written back out as JSON for a local cache. Several setters do work while deserialization
 * assigns them: the triggers map rebuilds the list of IPayloadTrigger objects, policy thresholds
 * are filtered for valid value types, and the legacy timeout setting rewrites the timeout
 * threshold. The Thresholds getter merges the built-in defaults with the policy entries.
 * GetHeaderContents expands header templates with runtime values and persisted storage values, and
 * Hash fingerprints the serialized form once. Setters that log use the logger given to the
 * constructor, so they need it in place before any property is assigned.
 */
using Ixbeza.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace pluggableshared
{
    /// <summary>
    /// This class serves 2 roles at the moment...
    /// 1. Can be deserialized from policy
    /// 2. Is serialized writing payload over to local cache, as of now
    /// </summary>
    public class PayloadDefinition : IPayloadDefinition
    {
        /// <summary>
        /// Raw triggers map exactly as assigned through JsonTriggers; each key names a trigger kind
        /// and its value holds that kind's settings. LoadTriggersFromJsonStr reads it to build
        /// _payloadTriggers.
        /// </summary>
        private Dictionary<string, object> _triggers = null;
        /// <summary>
        /// Cache for Hash, filled on the first read and never cleared afterwards.
        /// </summary>
        private string _hash = null;
        /// <summary>
        /// Explicit payload id; while it is null, PayloadId falls back to Name.
        /// </summary>
        private string _payloadId = null;
        /// <summary>
        /// Stagger delay defaults in minutes, 10 for the maximum and 5 for the minimum; they also
        /// seed the two backing fields below.
        /// </summary>
        private const int _defaultMaxStaggerInitialScanDelay = 10;
        private const int _defaultMinStaggerInitialScanDelay = 5;
        private int _maxStaggerInitialScanDelayMinutes = _defaultMaxStaggerInitialScanDelay;
        private int _minStaggerInitialScanDelayMinutes = _defaultMinStaggerInitialScanDelay;
        /// <summary>
        /// Policy thresholds left after the ThresholdsFromPolicy setter removes invalid entries;
        /// null when the policy gives none.
        /// </summary>
        private List<EvaluationThreshold> _thresholdsFromPolicy = null;

        /// <summary>
        /// Tick zero with UTC kind, so any real UTC time stored later compares greater than this
        /// starting value.
        /// </summary>
        [JsonIgnore]
        public DateTime LastScanTimeUtc { get; set; } = new DateTime(0, DateTimeKind.Utc);
        [JsonIgnore]
        public DateTime LastPayloadTimeUtc { get; set; } = new DateTime(0, DateTimeKind.Utc);
        [JsonProperty("evaluationGroup")]
        public string EvaluationGroup { get; set; } = "default";
        [JsonProperty("zippedPayload")]
        public bool ZippedPayload { get; set; } = true;
        
        // Queried/set dynamically/internally, not part of policy
        public DateTime payloadInitialDelayDueTime { get; set; } = DateTime.MinValue;

        // property used for logging trace messages
        [JsonProperty("traceItems")]
        public List<string> TraceItems { get; set; } = new List<string>();

        /// <summary>
        /// Injected dependencies: the logger is used by several setters, the hash helper by Hash,
        /// and the date helper and storage container by GetHeaderContents.
        /// </summary>
        private readonly ILogService _logger;
        private readonly IHashUtils _hashUtils;
        private readonly IDateTimeUtils _datetimeUtils;
        private readonly IPersistedStorageContainer _storageContainer;
        /// <summary>
        /// Triggers built from _triggers; this one list instance is cleared and refilled on each
        /// rebuild and exposed read-only through PayloadTriggers.
        /// </summary>
        private List<IPayloadTrigger> _payloadTriggers = new List<IPayloadTrigger>();

        /// <summary>
        /// Built-in thresholds: a CPU warning above 50 for 50 consecutive intervals, a CPU error
        /// above 75 for 100 consecutive intervals, a timeout error above 60000 and a data size
        /// error above 4096. CPU values are doubles, the other two long literals. The timeout uses
        /// the same scale as RuleEvaluationTimeoutSec, which multiplies seconds by 1000, so 60000
        /// matches a 60 second setting. The Thresholds getter edits this list in place.
        /// </summary>
        public List<EvaluationThreshold> ThresholdsDefault { get; set; } = new List<EvaluationThreshold>()
        {
            new EvaluationThreshold
            {
                Name = "CPU Threshold Warning",
                Type = EvaluationThresholdTypes.Cpu,
                Level = EvalStatus.warning,
                NumIntervals = 50,
                Comparison = ComparisonType.GreaterThan,
                StatusCode = StatusCodes.CpuThreshold,
                ViolateOnConsecutiveIntervals = true,
                Value = 50.0
            },
            new EvaluationThreshold
            {
                Name = "CPU Threshold Error",
                Type = EvaluationThresholdTypes.Cpu,
                Level = EvalStatus.error,
                NumIntervals = 100,
                Comparison = ComparisonType.GreaterThan,
                StatusCode = StatusCodes.CpuThreshold,
                ViolateOnConsecutiveIntervals = true,
                Value = 75.0
            },
            new EvaluationThreshold
            {
                Name = "Default Timeout",
                Type = EvaluationThresholdTypes.Timeout,
                Level = EvalStatus.error,
                NumIntervals = 1,
                Comparison = ComparisonType.GreaterThan,
                StatusCode = StatusCodes.Timeout,
                ViolateOnConsecutiveIntervals = true,
                Value = 60000l
            },
            new EvaluationThreshold
            {
                Name = "Data Item Size",
                Type = EvaluationThresholdTypes.DataSize,
                Level = EvalStatus.error,
                Comparison = ComparisonType.GreaterThan,
                StatusCode = StatusCodes.MaxDataSize,
                Value = 4096l
            }
        };

        /// <summary>
        /// Only stores the dependencies; property initializers already give a new instance the four
        /// default thresholds, an empty trigger list and the default stagger delays.
        /// </summary>
        public PayloadDefinition(ILogService logger, IHashUtils hashUtils, IDateTimeUtils datetimeUtils, IPersistedStorageContainer storageContainer)
        {
            _logger = logger;
            _hashUtils = hashUtils;
            _datetimeUtils = datetimeUtils;
            _storageContainer = storageContainer;
        }

        [JsonIgnore]
        public string Hash
        {
            get
            {
                // On first read the whole object is serialized with default Newtonsoft settings
                // and that JSON is hashed. Every public property without JsonIgnore goes in,
                // including runtime ones such as payloadInitialDelayDueTime and TraceItems, so the
                // hash reflects their values at that moment, and later changes do not alter the
                // cached result.
                if (_hash == null)
                {
                    var json = JsonConvert.SerializeObject(this);
                    _hash = _hashUtils.GetHash(json);
                }

                return _hash;
            }
        }

        [JsonProperty("outputDir")]
        public string OutputDir { get; set; }

        [JsonProperty("payloadPrefix")]
        public string PayloadPrefix { get; set; }

        [JsonProperty("items")]
        public List<dynamic> Items { get; set; }

        [Obsolete("This property is deprecated. Use hdrTemplates instead.")]
        [JsonProperty("hdrtemplate")]
        public string hdrTemplate { get; set; }

        [JsonProperty("hdrtemplates")]
        public List<String> hdrTemplates { get; set; }

        
        [JsonProperty("cooloffPeriodSecs")]
        public int CooloffPeriodSecs { get; set; }

        [JsonProperty("recycleEvalProcess")]
        public bool RecycleEvalProcess { get; set; }

        [JsonIgnore]
        public bool SuspendEventTriggers { get; set; }

        /// <summary>
        /// This is where header contents are processed, including any macros such as <<PayloadId>>
        /// Any new macros need to be specified here
        /// </summary>
        public string GetHeaderContents(DateTime scanAndCheckTimeUtc, string reason, string policyHash)
        {
            // Template choice: the legacy single hdrTemplate is taken first, but a non-null
            // hdrTemplates list replaces it; Constants.DefaultHDRTemplate is used only when both
            // are null.
            string hdrFormatContents = null;

            if (hdrTemplate != null)
            {
                _logger.Log(LogLevel.Trace, $"GetHeaderContents: Using hdrtemplate from policy:'{hdrTemplate}'");
                hdrFormatContents = hdrTemplate;
            }

            if ((hdrFormatContents == null) && (hdrTemplates == null))
            {
                hdrFormatContents = Constants.DefaultHDRTemplate;
                _logger.Log(LogLevel.Trace, $"GetHeaderContents: Using default hdr template:'{hdrFormatContents}'");
            }
            else if (hdrTemplates != null)
            {
                _logger.Log(LogLevel.Trace, $"GetHeaderContents: Using hdrtemplates array from policy.");
                // Items are joined with Environment.NewLine between them and none after the last,
                // e.g. ['A', 'B'] gives A, a newline, then B. An empty list yields an empty
                // string, which skips all macro expansion below and makes the method return empty.
                hdrFormatContents = string.Empty;

                for (int hdrTemplateIndex = 0; hdrTemplateIndex < hdrTemplates.Count; hdrTemplateIndex++)
                {
                    string hdrTemplate = hdrTemplates[hdrTemplateIndex];
                    _logger.Log(LogLevel.Trace, $"GetHeaderContents: Using hdrtemplates array item:{hdrTemplateIndex}:'{hdrTemplate}'");

                    hdrFormatContents += hdrTemplate;

                    if (hdrTemplateIndex < hdrTemplates.Count - 1)
                    {
                        hdrFormatContents += Environment.NewLine;
                    }
                }
            }

            if (!string.IsNullOrEmpty(hdrFormatContents))
            {
                // Matches <<Storage key:name>> where both parts are word characters; group 1 names
                // the storage container and group 2 the value within it. The Storage keyword
                // itself is matched case-sensitively.
                var regex = new Regex(@"<<Storage (\w+):(\w+)>>");

                foreach (Match match in regex.Matches(hdrFormatContents))
                {
                    // Always 3 for a successful match of this pattern: the whole match plus the
                    // two groups.
                    if (match.Groups.Count == 3)
                    {
                        string storageKey = match.Groups[1].Value;
                        string varKey = match.Groups[2].Value;

                        // A missing container or a null stored value both expand to an empty
                        // string, so the macro is removed rather than left in the header.
                        object varValue = "";

                        IPersistedStorage storage = _storageContainer.GetStorage(storageKey);
                        if (storage != null)
                        {
                            varValue = storage.GetValue(varKey);

                            if (varValue == null)
                            {
                                varValue = "";
                            }
                        }
                        else
                        {
                            _logger.Log(LogLevel.Warning, $"GetHeaderContents: cannot find requested storage container '{storageKey}' for header replacement.");
                        }

                        string fillString = $"<<Storage {storageKey}:{varKey}>>";

                        // Replaces every occurrence ignoring case, so a macro repeated in the
                        // template is filled on its first match and later matches of the same text
                        // find nothing left. The match list was taken from the string before any
                        // replacement.
                        hdrFormatContents = hdrFormatContents.Replace(fillString, varValue.ToString(), StringComparison.OrdinalIgnoreCase);
                    }
                }

                // Fixed macros are matched ignoring case; a null replacement, such as a null
                // reason or policy hash, removes the macro text because string.Replace treats a
                // null new value as empty.
                hdrFormatContents = hdrFormatContents.Replace("<<CompletionUtc>>", _datetimeUtils.GetDateTimeIso8601(scanAndCheckTimeUtc), StringComparison.OrdinalIgnoreCase);
                hdrFormatContents = hdrFormatContents.Replace("<<PayloadId>>", this.PayloadId, StringComparison.OrdinalIgnoreCase);
                hdrFormatContents = hdrFormatContents.Replace("<<Reason>>", reason, StringComparison.OrdinalIgnoreCase);
                hdrFormatContents = hdrFormatContents.Replace("<<Version>>", Constants.AssemblyVersion(null), StringComparison.OrdinalIgnoreCase);
                hdrFormatContents = hdrFormatContents.Replace("<<OutputFormat>>", this.OutputFormat.ToString(), StringComparison.OrdinalIgnoreCase);
                hdrFormatContents = hdrFormatContents.Replace("<<PolicyHash>>", policyHash, StringComparison.OrdinalIgnoreCase);


                // Decided at run time; an OS other than macOS, Windows or Linux gives unknown.
                string osPlatform = "unknown";

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    osPlatform = "mac";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    osPlatform = "win";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    osPlatform = "linux";
                }

                // This replacement uses ordinal, case-sensitive matching, unlike the macros above,
                // so only the exact lowercase <<osplatform>> is filled.
                hdrFormatContents = hdrFormatContents.Replace("<<osplatform>>", osPlatform);
            }

            // The method never returns null: a null result becomes an empty string.
            string retString = string.Empty;

            if (hdrFormatContents != null)
            {
                retString = hdrFormatContents;
                _logger.Log(LogLevel.Trace, $"GetHeaderContents: Final hdrContents:'{retString}'");
            }

            return retString;
        }

        [JsonProperty("payloadId")]
        public string PayloadId
        {
            get
            {
                // Falls back to the obsolete Name while no explicit id is set, so policies that
                // only give name still yield an id; assigning null restores the fallback.
                if (_payloadId == null)
                {
                    return Name;
                }
                else
                {
                    return _payloadId;
                }
            }
            set
            {
                _payloadId = value;
            }
        }

        [Obsolete("This has been renamed to payloadId")]
        [JsonProperty("name")]
        public string Name { get; set; }

        [Obsolete("This should be specified in thresholds")]
        [JsonProperty("ruleEvaluationTimeoutSec")]
        public long RuleEvaluationTimeoutSec 
        {
            set
            {
                // Write-only legacy setting turned into a timeout threshold in milliseconds, e.g.
                // 30 becomes Value 30000. It edits the list returned by Thresholds, which is
                // ThresholdsDefault itself, so the built-in 60000 timeout is replaced. Zero or a
                // negative value removes the timeout threshold and adds none. A Timeout entry in
                // ThresholdsFromPolicy still takes precedence when Thresholds is read.
                this.Thresholds.RemoveAll(t => t.Type == EvaluationThresholdTypes.Timeout);

                if (value > 0)
                {
                    this.Thresholds.Add(new EvaluationThreshold
                    {
                        Type = EvaluationThresholdTypes.Timeout,
                        Comparison = ComparisonType.GreaterThan,
                        Level = EvalStatus.error,
                        Name = "Default timeout",
                        NumIntervals = 1,
                        StatusCode = StatusCodes.Timeout,
                        Value = value * 1000
                    });
                }
            }
        }

        public bool ShouldSerializeRuleEvaluationTimeoutSec()
        {
            // Newtonsoft checks a ShouldSerialize method named after the property before writing
            // it; returning false keeps this legacy setting out of the cached JSON and out of
            // Hash.
            return false;
        }

        [JsonProperty("maxStaggerInitialScanDelay_minutes")]
        public int MaxStaggerInitialScanDelayMinutes
        {
            get => _maxStaggerInitialScanDelayMinutes;

            set
            {
                // Zero is accepted; a negative value is logged as an error and leaves the field as
                // it was, which is the default only if no valid value was set before.
                if (value >= 0)
                {
                    _logger.Log(LogLevel.Trace, "MaxStaggerInitialScanDelayMinutes set:{0}", value.ToString());
                    _maxStaggerInitialScanDelayMinutes = value;
                }
                else
                {
                    _logger.Log(LogLevel.Error,
                        "Failed to set MaxStaggerInitialScanDelayMinutes to {0}. Use default value {1}",
                        value, _defaultMaxStaggerInitialScanDelay);
                }
            }
        }

        [JsonProperty("minStaggerInitialScanDelay_minutes")]
        public int MinStaggerInitialScanDelayMinutes
        {
            get => _minStaggerInitialScanDelayMinutes;

            set 
            {
                // Same rule as the maximum: negatives are logged and leave the current value in
                // place. The two limits are checked independently of each other.
                if (value >= 0)
                {
                    _logger.Log(LogLevel.Trace, "MinStaggerInitialScanDelayMinutes set:{0}", value.ToString());
                    _minStaggerInitialScanDelayMinutes = value;
                }
                else
                {
                    _logger.Log(LogLevel.Error,
                        "Failed to set MinStaggerInitialScanDelayMinutes to {0}. Use default value {1}",
                        value, _defaultMinStaggerInitialScanDelay);
                }
            }
        }

        [JsonProperty("triggers")]
        public Dictionary<string, object> JsonTriggers 
        {
            get
            {
                return _triggers;
            }
            set
            {
                _triggers = value;
                // Building triggers inside the setter means the trigger list is current as soon as
                // deserialization assigns this map. A null map leaves the trigger list empty.
                LoadTriggersFromJsonStr();
            }
        }

        [JsonIgnore]
        public IReadOnlyCollection<IPayloadTrigger> PayloadTriggers
        {
            get
            {
                // Read-only view over the same list that LoadTriggersFromJsonStr clears and
                // refills, so a reference held by a caller reflects later rebuilds.
                return _payloadTriggers;
            }
        }

        /// <summary>
        /// Create a IPayloadTrigger for each different supported type
        /// </summary>
        public void LoadTriggersFromJsonStr()
        {
            // Clearing first makes each call a full rebuild, so assigning the triggers map twice
            // does not duplicate triggers; a null map ends with an empty list.
            _payloadTriggers.Clear();

            if (_triggers == null)
            {
                return;
            }

            foreach (var triggerSetting in _triggers)
            {
                string triggerType = triggerSetting.Key;

                // Keys are compared exactly, so a key such as Cron or Events falls to the default
                // case and is only logged.
                switch (triggerType)
                {
                    case "cron":
                        {
                            // Try to create trigger from cron x 5 item string
                            try
                            {
                                var cronStr = triggerSetting.Value as string;
                                if (string.IsNullOrEmpty(cronStr))
                                {
                                    _logger.Log(LogLevel.Error, $"Ignoring cron trigger due to invalid value specified: '{triggerSetting.Value}'");
                                    // continue moves on to the next key of the triggers map; an
                                    // empty or non-string value adds no trigger.
                                    continue; ;
                                }

                                // Any exception from building the trigger is caught below, so one
                                // bad cron value does not stop the other keys from loading.
                                var cronTrigger = new CronTrigger(cronStr, _logger);
                                _payloadTriggers.Add(cronTrigger);
                            }
                            catch (Exception e)
                            {
                                _logger.Log(LogLevel.Error, $"Error adding cron trigger with value '{triggerSetting.Value}': {e.Message}");
                            }

                            break;
                        }
                    case "periodic":
                        {
                            // Add new periodic trigger with specified interval (nb. only 1 can be specified in periodic type)
                            string periodString = Convert.ToString(triggerSetting.Value);
                            // The value is converted to a string whatever its JSON type; the
                            // trigger reports whether it parsed, and an invalid one is logged and
                            // dropped.
                            var periodicTrigger = new PeriodicTrigger(_logger, periodString);
                            if (!periodicTrigger.Valid)
                            {
                                _logger.Log(LogLevel.Warning, $"Payload '{PayloadId}' - ignoring invalid periodic trigger '{periodicTrigger.Name}'");
                            }
                            else
                            {
                                _payloadTriggers.Add(periodicTrigger);
                            }
                            
                            break;
                        }

                    case "events":
                        {
                            // Only a JSON array is accepted; any other value skips the events key
                            // without a log entry.
                            var eventJArray = triggerSetting.Value as JArray;
                            if(eventJArray == null)
                            {
                                continue;
                            }

                            // Add trigger for each specified event
                            foreach(JToken token in eventJArray)
                            {
                                // Each array entry has its own try, so an entry that throws, for
                                // example a null or non-string token, is logged and the remaining
                                // entries still load.
                                try
                                {
                                    string eventText = (string)token;
                                    // The argument is the text between the first and any second
                                    // colon, e.g. dataPoint:cpu:x gives name dataPoint and
                                    // argument cpu.
                                    string[] eventParts = eventText.Split(':');      // We allow for >1 part eg. "dataPoint:<key>"
                                    string eventName = eventParts[0];
                                    string eventArg = String.Empty;

                                    if (eventParts.Length > 1)
                                    {
                                        eventArg = eventParts[1];
                                    }
                                     
                                    // Names are lowercased before matching, so PayloadChange and
                                    // payloadchange both work; a name listed twice adds two
                                    // separate triggers.
                                    switch (eventName.ToLower())
                                    {
                                        case "payloadchange":
                                            _payloadTriggers.Add(new PayloadChangeEventTrigger(_logger));
                                            break;

                                        case "publicipchange":
                                            _payloadTriggers.Add(new PublicIPChangeEventTrigger(_logger));
                                            break;

                                        case "systemrestart":
                                            _payloadTriggers.Add(new SystemRestartEventTrigger(_logger));
                                            break;

                                        case "userlogon":
                                            _payloadTriggers.Add(new UserLogonEventTrigger(_logger));
                                            break;

                                        case "ssidchange":
                                            _payloadTriggers.Add(new SSIDChangeEventTrigger(_logger));
                                            break;

                                        case "monitorpowerstatuschange":
                                            // Added only on Windows; on other platforms the entry
                                            // is logged and skipped.
                                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                                            {
                                                _payloadTriggers.Add(new MonitorPowerStatusChangeEventTrigger(_logger));
                                            } 
                                            else
                                            {
                                                _logger.Log(LogLevel.Warning, "monitorpowerstatuschange event ignored - only available in windows");
                                            }

                                            break;

                                        case "datapoint":
                                            // The datapoint and custom kinds need an argument
                                            // after the colon; without one the entry is logged and
                                            // skipped.
                                            if (string.IsNullOrEmpty(eventArg))
                                            {
                                                _logger.Log(LogLevel.Warning, "Invalid data point trigger " + eventText + ".  Data point triggers must be in format 'datapoint:<key>'");
                                                break;
                                            }

                                            _payloadTriggers.Add(new DataPointEventTrigger(eventArg, _logger));

                                            break;
                                        case "custom":
                                            if (string.IsNullOrEmpty(eventArg))
                                            {
                                                _logger.Log(LogLevel.Warning, "Invalid data point trigger " + eventText + ".  Custom triggers must be in format 'custom:<id>'");
                                                break;
                                            }

                                            _payloadTriggers.Add(new CustomEventTrigger(eventArg, _logger));
                                            break;
                                        default:
                                            _logger.Log(LogLevel.Warning, $"Payload '{PayloadId}' has unknown event trigger type: {token}, skipping.");
                                            break;
                                    }
                                }
                                catch (Exception e)
                                {
                                    _logger.Log(LogLevel.Warning, $"Failed to process event trigger '{token}' from payload '{PayloadId}': {e.Message}");
                                }
                            }
                        }
                        break;
                    default:
                        // Keys other than cron, periodic and events add nothing and are only
                        // logged.
                        _logger.Log(LogLevel.Warning, $"Cannot determine schedule trigger type '{triggerSetting.Key}' in payload '{PayloadId}'");
                        break;
                }
            }
        }
      
        /// <summary>
        /// This and the next two enums are read and written as their names rather than as numbers.
        /// </summary>
        [JsonProperty("outputFormat")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public OutputFormats OutputFormat { get; set; }

        [JsonProperty("traceLevel")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TraceLevels TraceLevel{ get; set; }

        [JsonProperty("impersonation")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ImpersonationLevels Impersonation { get; set; }

        [JsonProperty("thresholds")]
        public List<EvaluationThreshold> ThresholdsFromPolicy
        {
            get { return _thresholdsFromPolicy; }
            set
            {
                // Keeps the deserialized list itself and filters it in place: each entry failing
                // ValidateThresholdValueType is logged, then all such entries are removed, so
                // after assignment the list holds only entries that passed.
                _thresholdsFromPolicy = value;

                if (_thresholdsFromPolicy == null)
                {
                    return;
                }

                // Invalid entries are logged before they are removed from the same list.
                foreach (var invalidThresh in _thresholdsFromPolicy.Where(t => !t.ValidateThresholdValueType()))
                {
                    _logger.Log(LogLevel.Warning, "Skipping threshold " + invalidThresh.Name + " which has invalid value type " + invalidThresh.Value.GetType().ToString());
                }

                _thresholdsFromPolicy.RemoveAll(t => !t.ValidateThresholdValueType());
            }
        }

        [JsonProperty("triggerEventsIndividually")]
        public bool TriggerEventsIndividually { get; set; }

        public List<EvaluationThreshold> Thresholds
        {
            get
            {
                // Returns ThresholdsDefault itself, not a copy, and edits it: for each policy
                // entry, all entries of the same Type are removed, then every policy entry is
                // appended. E.g. the defaults plus one policy Cpu entry gives Timeout, DataSize,
                // then the policy Cpu entry. Repeated reads remove and re-add the policy entries,
                // so the content stays the same.
                var thresholds_ = ThresholdsDefault;

                if (ThresholdsFromPolicy != null)
                {
                    foreach (var threshold in ThresholdsFromPolicy)
                    {
                        thresholds_.RemoveAll(t => t.Type == threshold.Type);
                    }

                    thresholds_.AddRange(ThresholdsFromPolicy);
                }

                return thresholds_;
            }
        }

        public bool ShouldSerializeName()
        { 
            // Name is never written out; its value still reaches the output through PayloadId,
            // whose getter falls back to it.
            return false; 
        }

    }
}
