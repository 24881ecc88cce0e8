/*
 * Evaluates a JsonLogic rule tree recursively. Literals and arrays are resolved here, and each
 * object node is sent to the operator registered under its key. The evaluation trace is called on
 * entry to and exit from every node, and it can replace either the rule or the result.
 */
using JsonLogic.Net;
using Newtonsoft.Json.Linq;
using System;
using System.CodeDom;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace pluggableshared
{
    public class PluggableJsonLogicEvaluator : IProcessJsonLogic
    {
        private IManageOperators _operations;
        private IEvaluationTrace _evaluationTrace;

        public PluggableJsonLogicEvaluator(IManageOperators defaultOperators, IEvaluationTrace evalTrace)
        {
            _operations = defaultOperators;
            _evaluationTrace = evalTrace;
        }

        public object Apply(JToken rule, object data)
        {
            object result = null;

            // The trace may return a replacement token; any return that is not a JToken leaves the
            // rule unchanged.
            var replacedValue = _evaluationTrace.StartResolveArg(rule);
            if (replacedValue is JToken)
                rule = replacedValue as JToken;

            if (rule is null)
                result = null;
            else if (rule is JValue)
                result = AdjustType((rule as JValue).Value);
            else if (rule is JArray)
                result = (rule as JArray).Select(r => Apply(r, data)).ToArray();
            else
            {
                // Only the first property is read, so {"+":[1,2]} gives op "+" and arg holding the
                // two unevaluated tokens, while a non-array value such as {"var":"x"} becomes a
                // one-element array.
                var operation = (rule as JObject).Properties().First();
                var op = operation.Name;
                var arg = operation.Value is JArray
                    ? (operation.Value as JArray).ToArray()
                    : new[] { operation.Value };

                // The operator receives this evaluator, so it decides when and whether to evaluate
                // its args.
                result = _operations.GetOperator(op)(this, arg, data);
            }
            return _evaluationTrace.EndResolveArg(result);
        }

        private object AdjustType(object value)
        {
            // Values that IsNumeric accepts become doubles, so operators get the same type for
            // integer and floating literals.
            if (value.IsNumeric()) return Convert.ToDouble(value);
            return value;
        }

    }
}
