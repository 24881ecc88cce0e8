using System;
using Ixbeza.PluginCore;
using Newtonsoft.Json;

namespace pluggableshared
{
    public class EvaluationThreshold : IEvaluationThreshold
    {
        private int _numIntervalsExceeded = 0;

        public string Name { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public EvaluationThresholdTypes Type { get; set; }

        /// <summary>
        /// Defines the set of statuses will be returned if the eval status for a data item or category is not OK. 
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public StatusCodes StatusCode { get; set; }

        public bool IsViolated { get; set; } = false;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public EvalStatus Level {get;set;}

        /// <summary>
        /// violate if the value evaluates true of the Comparison Operand to this value. Supported value types are number
        /// </summary>
        public IComparable Value {get;set;}
        /// <summary>
        /// The type of comparison to perform when evaluating the associated metric against the threshold.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ComparisonType Comparison {get;set;} = ComparisonType.GreaterThan;

        public int NumIntervals {get;set;} = 1;

        public bool ViolateOnConsecutiveIntervals { get; set; } = false;

        public bool ShouldRaiseViolation(IComparable value)
        {
            bool raiseViolation = false;
            // Once violated, every call returns false until Reset. A violation is raised only once
            // per episode.
            if(this.IsViolated == false)
            {
                // Matches only when CompareTo returns exactly the integer value of Comparison.
                // Value and the argument must be the same boxed numeric type, since the built-in
                // numeric CompareTo(object) throws on a different type.
                if(value.CompareTo(this.Value) == (int)this.Comparison)
                {
                    _numIntervalsExceeded++;
                    // Without ViolateOnConsecutiveIntervals, intervals that are not exceeded do
                    // not clear the count. With NumIntervals = 3, the sequence exceed, ok, exceed,
                    // exceed raises on the fourth call.
                    if(_numIntervalsExceeded >= this.NumIntervals)
                    {
                        this.IsViolated = true;
                        raiseViolation = true;
                    }
                }
                else
                {
                    // threshold has not been exceeded. set intervals exceeded to 0 if consecutive is true
                    if(this.ViolateOnConsecutiveIntervals)
                    {
                        _numIntervalsExceeded = 0;
                    } 
                }
            }
            return raiseViolation;
        }

        /// <summary>
        /// Checks only the boxed runtime type of Value, not its range. A double Value fails for
        /// Memory, Timeout and DataSize, and an int fails for every other type.
        /// </summary>
        public bool ValidateThresholdValueType()
        {
            bool validated = false;
            switch(Type)
            {
                // Whole numbers for the types measured in bytes or milliseconds, as in
                // PayloadDefinition.ThresholdsDefault; Cpu percentages are fractional.
                case EvaluationThresholdTypes.Memory:
                case EvaluationThresholdTypes.Timeout:
                case EvaluationThresholdTypes.DataSize:
                    validated = this.Value is int || this.Value is long;
                    break;
                default:
                    validated = this.Value is float || this.Value is double;
                    break;
            }
            return validated;
        }

        /// <summary>
        /// Clears both the violated flag and the exceeded count, so counting starts from zero
        /// again.
        /// </summary>
        public void Reset()
        {
            IsViolated = false;
            _numIntervalsExceeded = 0;
        }
    }
}
