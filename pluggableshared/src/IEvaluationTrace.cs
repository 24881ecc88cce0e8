/*
 * Declares the trace context carried through an evaluation. It collects plain and verbose
 * messages, the last error, status codes and triggered events, and records method nesting as a
 * tree through PushMethod and PopMethod. Step-mode members let a caller pause, advance or abort
 * the run.
 */
using System.Collections.Generic;

namespace pluggableshared
{
    public interface IEvaluationTrace
    {
        bool Verbose { get; set; }
        object DebugContext { get; set; }
        int ErrorCount { get; set; }

        void AddTraceMessage(string message);
        void AddTraceMessage(TraceMessage message);
        void AddVerboseMessage(string message);
        bool IsStepMode { get; }
        void Step();
        void WaitForNextStep(string breakContext);
        void Abort();
        object StartResolveArg(object arg);
        object EndResolveArg(object arg);
        Error LastError { get; set; }
        StatusCodes StatusCode { get; set; }
        EvalStatus EvalStatus { get; set; }
        /// <summary>
        /// Each PushMethod needs a matching PopMethod, or the nesting shown by EvaluationTree stays
        /// one level too deep.
        /// </summary>
        void PushMethod(string methodName);
        void PopMethod();
        TraceMethod EvaluationTree { get; }
        List<TriggeredEvent> TriggeredEvents { get; }
        ICollection<TraceMessage> TraceMessages { get; }
    }
}
