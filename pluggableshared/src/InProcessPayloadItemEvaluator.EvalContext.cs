using System.Diagnostics;
using Newtonsoft.Json.Linq;
using JsonLogic.Net;
using Ixbeza.Common;
using Ixbeza.PluginCore;

namespace pluggableshared
{
    /// <summary>
    /// Implements a basic evaluation context to pass to plugin inputs that details how to resolve unevaluated jto input arguments using JsonLogic
    /// </summary>
    internal class JsonLogicEvaluationContext : IEvaluationContext
    {
        /// <summary>
        /// Handed to plugin methods so they resolve their own JsonLogic arguments lazily against
        /// the same processor and data.
        /// </summary>
        readonly IProcessJsonLogic _p;
        readonly dynamic _data;
        readonly ILogService _logger;

        internal JsonLogicEvaluationContext(ILogService logger, IProcessJsonLogic p, dynamic data, CancellationToken token)
        {
            _p = p;
            _data = data;
            _logger = logger;
            CancelToken = token;
        }

        /// <summary>
        /// Null when the evaluation data is not an IDataContext.
        /// </summary>
        public IDataContext DataContext { get { return (_data as IDataContext); } }

        public CancellationToken CancelToken { get; private set; }

        public dynamic ResolveArgument(dynamic parameter)
        {
            dynamic ret = null;
            dynamic origParameter = parameter;

            try
            {
                _logger.Log(LogLevel.Debug, $"Starting resolve for arg '{origParameter}'");
                // Only JTokens are evaluated as JsonLogic; already resolved values pass through
                // unchanged.
                if (parameter is JToken)
                    ret = _p.Apply(parameter, _data);
                else
                    ret = parameter;

                _logger.Log(LogLevel.Debug, $"End resolve for arg '{origParameter}' with result '{ret}'");
            }
            catch (PluginException)
            {
                // these exceptions for plugin method input parameters should be traceable - bubble them up to the method that calls
                // ResolveArguments(this method)
                throw;
            }
            catch (EventRaisedException)
            {
                // note that any custom event should be forwarded - this is used for tracking/triggering custom events
                // bubble up any events
                throw;
            }
            catch (EvaluationCancelledException)
            {
                // bubble up cancellations
                throw;
            }
            catch (Exception e)
            {
                // throw input argument resolution errors, to be traced
                throw new Exception($"Failed to resolve input argument '{origParameter}': {e.Message}");
            }

            return ret;
        }

        /// <summary>
        /// Resolves in order and stops at the first argument that throws.
        /// </summary>
        public List<dynamic> ResolveArguments(List<dynamic> arguments)
        {
            List<dynamic> ret = new List<dynamic>();
            foreach (var m in arguments)
            {
                ret.Add(ResolveArgument(m));
            }

            return ret;

        }
    }
}
