using Ixbeza.Common;
using JsonLogic.Net;
using Newtonsoft.Json.Linq;
using System;

namespace pluggableshared
{
    /// <summary>
    /// Values follow the sign of a CompareTo result: positive for greater, negative for less, zero
    /// for equal.
    /// </summary>
    public enum ComparisonType
    {
        GreaterThan = 1,
        LessThan = -1,
        EqualTo = 0
    };

    /// <summary>
    /// Status to be added to EvaluationResult, not to be confused with EvaluationStatus, that's
    /// for status of active,inactive,pending, etc for the status of the evaluation itself.
    /// </summary>
    public enum EvalStatus
    {
        /// <summary>
        /// Numbers are explicit. Keep them when adding or reordering members.
        /// </summary>
        success = 6,
        warning = 4,
        error = 3
    }

    public enum EvaluationThresholdTypes
    {
        Cpu,
        Memory,
        Timeout,
        DataSize
    }
}
