using Ixbeza.PluginCore;
using System;

namespace pluggableshared
{
    /// <summary>
    /// Exception thrown when a eval threshold is violated, containing the IEvaluationThreshold that was violated.
    /// </summary>
    public class ThresholdViolationException : Exception
    {
        /// <summary>
        /// Error(Exception) reads Threshold.StatusCode, so threshold should be non-null.
        /// </summary>
        public ThresholdViolationException(IEvaluationThreshold threshold, string message = "") : base(message)
        {
            Threshold = threshold;
        }

        public IEvaluationThreshold Threshold {get;private set;}
    }
}
