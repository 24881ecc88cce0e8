/*
 * Describes one payload a policy produces. It carries the payload's identity and hash, its trace
 * and output options, and the items to evaluate. It also holds the triggers and thresholds
 * attached to it, along with settable scheduling state such as last scan and payload times,
 * cooloff, and staggered initial delay bounds.
 */
using System;
using System.Collections.Generic;

namespace pluggableshared
{
    public interface IPayloadDefinition
    {
        string PayloadId { get; }
        string PayloadPrefix { get; }
        string Hash { get; }
        TraceLevels TraceLevel { get; }
        List<string> TraceItems { get; }
        ImpersonationLevels Impersonation { get; }
        string OutputDir { get; }
        string EvaluationGroup { get; }
        bool ZippedPayload { get; }
        List<object> Items { get; }
        /// <summary>
        /// Marked obsolete in favor of hdrTemplates, so new code should read the list instead.
        /// </summary>
        [Obsolete("This property is deprecated. Use hdrTemplates instead.")]
        string hdrTemplate { get; }
        List<string> hdrTemplates { get; }
        int CooloffPeriodSecs { get; }
        bool RecycleEvalProcess { get; }
        bool SuspendEventTriggers { get; set; }
        string GetHeaderContents(DateTime scanAndCheckTimeUtc, string reason, string policyHash);
        DateTime LastScanTimeUtc { get; set; }
        DateTime LastPayloadTimeUtc { get; set; }
        OutputFormats OutputFormat { get; }
        IReadOnlyCollection<IPayloadTrigger> PayloadTriggers { get; }
        List<EvaluationThreshold> Thresholds { get; }
        bool TriggerEventsIndividually { get; set; }
        /// <summary>
        /// The Max and Min values bound a staggered initial scan delay, given in minutes.
        /// </summary>
        int MaxStaggerInitialScanDelayMinutes { get; set; }
        int MinStaggerInitialScanDelayMinutes { get; set; }
        DateTime payloadInitialDelayDueTime { get; set; } 
    } 
}
