/*
 * Read-only inputs handed to one evaluation: the rule and its identifiers, with cancellation,
 * resource thresholds, tracing and a flag to recycle the evaluation process afterwards.
 */
using Ixbeza.Common;
using JsonLogic.Net;
using System.Collections.Generic;

namespace pluggableshared
{
    public interface IEvaluationParams
    {
        string key { get; }
        object itemRule { get; }
        string groupName { get; }
        ImpersonationLevels impersonation { get; }
        System.Threading.CancellationToken cancellationToken { get; }
        List<IEvaluationThreshold> thresholds { get; }
        IEvaluationTrace evaluationTrace { get; }
        string triggerId { get; }
        bool recycleEvalProc { get; } // should we close the process in the evaluation settings after processing?
    }
}
