/*
 * Declares a named threshold that is given IComparable values through ShouldRaiseViolation and
 * exposes its limit, comparison, interval count, consecutive-interval option, violation state and
 * a Reset call.
 */
using System;
namespace pluggableshared
{
    public interface IEvaluationThreshold
    {
        string Name { get; }
        EvaluationThresholdTypes Type { get; }
        StatusCodes StatusCode { get; }
        bool IsViolated { get; }
        EvalStatus Level { get; }
        IComparable Value { get; }
        ComparisonType Comparison { get; }
        int NumIntervals { get; }
        bool ViolateOnConsecutiveIntervals { get; }

        bool ShouldRaiseViolation(IComparable value);
        void Reset();
    }
}
