/*
 * Records the result of one payload evaluation: timestamped trace messages, an error count, the
 * last error, combined status codes and an evaluation status that can only move to lower values,
 * with selected members serialized through Newtonsoft. When Verbose is on, argument resolution is
 * logged and PushMethod and PopMethod build a tree of TraceMethod nodes exposed through
 * EvaluationTree. Step-debugging members do nothing here.
 */
using Ixbeza.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace pluggableshared
{
    public class PayloadEvaluationTrace : IEvaluationTrace
    {
        /// <summary>
        /// Starts at success; the EvalStatus setter only lets it change to values lower than the
        /// current one.
        /// </summary>
        private EvalStatus _evalStatus = EvalStatus.success;
        
        // JSON annotations to control serialization.
        [JsonProperty("traceMessages")]
        public ICollection<TraceMessage> TraceMessages { get; private set; } = new List<TraceMessage>();

        public List<TriggeredEvent> TriggeredEvents { get; private set; } = new List<TriggeredEvent>();

        [JsonIgnore]
        public object DebugContext { get; set; }

        private Error _lastError = null;
        private int _errorCount = 0;

        [JsonProperty("errorCount")]
        public int ErrorCount 
        { 
            get
            {
                return _errorCount;
            }
            set 
            { 
                _errorCount = value;
                
                // A positive count requests the error status; setting the count back to zero
                // leaves the status unchanged.
                if (_errorCount > 0)
                {
                    EvalStatus = EvalStatus.error;
                }
            }
        }

        [JsonIgnore]
        public bool Verbose { get; set; }
        
        [JsonIgnore]
        public bool AppendTimestamp { get; set; }

        [JsonProperty("lastError")]
        public Error LastError
        {
            get
            {
                return _lastError;
            }
            set
            {
                _lastError = value;

                if (_lastError != null)
                {
                    // Error codes are OR-ed in, so StatusCode collects the flags of every error
                    // assigned; setting LastError to null leaves them set.
                    StatusCode |= _lastError.ErrorCode;
                }
            }
        }

        public bool ShouldSerializeLastError()
        {
            return _lastError != null;
        }

        [JsonIgnore]
        public StatusCodes StatusCode { get; set; }

        [JsonIgnore]
        public EvalStatus EvalStatus 
        { 
            get 
            { 
                return _evalStatus; 
            }

            set
            {
                // Stores a value only when it is less than the current one; assignments that
                // compare higher are dropped without notice.
                if (value < _evalStatus) 
                { 
                    _evalStatus = value;
                }
            }
        }

        [JsonIgnore]
        public bool IsStepMode => false;

        public void Abort()
        {
            // Nothing
        }

        public void AddTraceMessage(string message)
        {
            TraceMessages.Add(new TraceMessage { Message = message, Timestamp = DateTime.Now });
        }

        public void AddTraceMessage(TraceMessage message)
        {
            TraceMessages.Add(message);
        }

        public void AddVerboseMessage(string message)
        {
            // Recorded only when Verbose is on, stamped with local time; the TraceMessage overload
            // below adds its message without this check.
            if (Verbose) { TraceMessages.Add(new TraceMessage { Message = message, Timestamp = DateTime.Now }); }
        }

        public void AddVerboseMessage(TraceMessage message)
        {
            TraceMessages.Add(message);
        }

        public object EndResolveArg(object arg)
        {
            if (Verbose)
            {
                // Serializes the argument compactly for the log and returns it unchanged, so the
                // call can wrap the value being resolved.
                var serialized = arg != null ? JsonConvert.SerializeObject(arg, Formatting.None) : "null";
                AddVerboseMessage("Argument resolved to: " + serialized);

                // Attaches the serialized argument to the method currently on the stack, if there
                // is one.
                _currentMethod?.Args.Add(serialized);

            }

            return arg;
        }
        

        public object StartResolveArg(object arg)
        {
            if (Verbose)
            {
                var serialized = arg != null ? JsonConvert.SerializeObject(arg, Formatting.None) : "null";
                AddVerboseMessage("Resolving input argument: " + serialized);
            }

            return arg;
        }

        public void Step()
        {
            // Nothing, not supported
        }

        public void WaitForNextStep(string breakContext)
        {
            // Nothing, not supported
        }

        private TraceMethod _currentMethod = null;
        private TraceMethod _rootMethod = null;

        public void PushMethod(string methodName)
        {
            if (Verbose)
            {
                // The new node takes the current method as its parent. Only the first node ever
                // pushed becomes the root; _rootMethod is set once and never replaced.
                var newMethod = new TraceMethod(methodName, _currentMethod);
                _currentMethod = newMethod;

                if (_rootMethod == null)
                {
                    _rootMethod = _currentMethod;
                }
            }            
        }

        public void PopMethod()
        {
            // Does nothing when Verbose is off or nothing is pushed, so extra pops have no effect.
            if (Verbose && _currentMethod != null)
            {
                _currentMethod.Stop();
                _currentMethod = _currentMethod.Parent;
            }
        }

        [JsonIgnore]
        public TraceMethod EvaluationTree { get { return _rootMethod; } }
    }
}
