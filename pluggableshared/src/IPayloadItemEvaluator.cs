/*
 * Declares the evaluation of one payload item from evaluation params into a name-to-value
 * dictionary, in blocking or cancellable async form, plus turning parameters into strings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace pluggableshared
{
    public interface IPayloadItemEvaluator
    {
       //Used for synchronous execution
       Dictionary<string, object> Evaluate(IEvaluationParams evalParams);
       //Used for asynchronous execution
       Task<Dictionary<string, object>> EvaluateAsync(IEvaluationParams evalParams,
           CancellationToken cancellationToken);
       List<string> FormatParameters(IEnumerable<object> parameters);
    }
}
