/*
 * Carries the inputs and options of one rule evaluation as settable properties. thresholds starts
 * as an empty list, groupName defaults to "default", and cancellationToken defaults to
 * CancellationToken.None. evaluationTrace and triggerId stay null unless they are set.
 */
using JsonLogic.Net;
using System.Collections.Generic;

namespace pluggableshared
{
    public class EvaluationParams : IEvaluationParams
    {
        public string key { get; set; }
        public object itemRule { get; set; }
        public List<IEvaluationThreshold> thresholds { get; set; } = new List<IEvaluationThreshold>();
        public string groupName { get; set; } = "default";
        public ImpersonationLevels impersonation { get; set; }
        public System.Threading.CancellationToken cancellationToken { get; set; }
        public IEvaluationTrace evaluationTrace { get; set; }
        public string triggerId { get; set; }
        public bool recycleEvalProc { get; set; }  // recycle eval process when complete
    }
}
