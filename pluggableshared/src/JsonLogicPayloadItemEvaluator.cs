/*
 * Evaluates a JsonLogic rule, given as JSON text or a JObject, into a dictionary, with each
 * registered plugin method available to the rule as an operator. The synchronous Evaluate links
 * its own cancellation source with an optional environment token, starts EvaluateAsync, waits up
 * to the timeout and cancels on expiry. EvaluateAsync parses the rule, builds operators with
 * RegisterPluginOperators, and applies the rule on an inner task whose thread is interrupted when
 * cancellation fires. Failures are logged and traced rather than thrown to the caller, and a null
 * result signals them. FormatParameters renders plugin arguments for those error messages.
 */
using Ixbeza.Common;
using Ixbeza.PluginCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace pluggableshared
{
    public class JsonLogicPayloadItemEvaluator : IPayloadItemEvaluator
    {
        Ixbeza.Common.ILogService _logger = null;
        /// <summary>
        /// Its ExecutionMethodToPlugin map, from method name to plugin, decides which operators
        /// RegisterPluginOperators adds.
        /// </summary>
        Ixbeza.PluginManager.IPluginManager _pluginManager = null;
		/// <summary>
		/// Supplies the optional process-wide cancellation token that Evaluate links in.
		/// </summary>
		private readonly IEnvironment _environment;

		public JsonLogicPayloadItemEvaluator(Ixbeza.Common.ILogService logger,
            Ixbeza.PluginManager.IPluginManager pluginManager,
			IEnvironment environment)
        {
            _logger = logger;
            _pluginManager = pluginManager;
			_environment = environment;
        }

        /// <summary>
        /// Renders each parameter as text for error logs, recursing into nested sequences; a null
        /// sequence gives an empty list. Example: a list holding "a", null, 3 and a list holding
        /// "b" becomes "a" in quotes, &lt;null&gt;, 3, and ["b"].
        /// </summary>
        public List<string> FormatParameters(IEnumerable<object> parameters)
        {
            List<string> formattedParameters = new List<string>();
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    if (parameter == null)
                    {
                        formattedParameters.Add("<null>");
                    }
                    else if (parameter is string)
                    {
                        // Quotes keep string values apart from the ToString output of other
                        // values.
                        formattedParameters.Add(string.Format("\"{0}\"", parameter as string));
                    }
                    else if (parameter is IEnumerable<object>)
                    {
                        // Nested sequences recurse, and their parts are joined with commas inside
                        // brackets.
                        formattedParameters.Add("[" + string.Join(",", FormatParameters(parameter as IEnumerable<object>)) + "]");
                    }
                    else if (parameter is Dictionary<string, object>)
                    {
                        formattedParameters.Add(JsonConvert.SerializeObject(parameter as Dictionary<string, object>));
                    }
                    else
                    {
                        formattedParameters.Add(parameter.ToString());
                    }
                }
            }
            return formattedParameters;
        }

		// item should be a JSON string or JObject
		public async Task<Dictionary<string, object>> EvaluateAsync(object item, IEvaluationTrace evaluationTrace, CancellationToken cancellationToken)
        {
            // Shared with the lambda below: the inner task writes untypedResult, and result is
            // read only after the outer task completes, staying null after any caught failure.
            object untypedResult = null;
            Dictionary<string, object> result = null;
            // The outer task is awaited with ConfigureAwait(false) so its continuation needs no
            // captured context; this matters because Evaluate blocks on the task with Wait.
            await Task.Run(() =>
            {
				// Cancellation at this point is outside the try, so the outer task ends as
				// cancelled instead of being logged here.
				cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    JObject expression = null;
                    // Invalid JSON, or JSON that is not an object, makes JObject.Parse throw; the
                    // general catch below logs it. Any other item type goes through the as cast,
                    // which yields null for anything not a JObject.
                    if (item is string)
                    {
                        expression = JObject.Parse(item as string);
                        _logger.Log(LogLevel.Verbose, "JSONLogic item evaluator evaluating rule: " + (item as string));
                    }
                    else
                    {
                        expression = item as JObject;
                    }

                    if (expression == null)
                    {
                        throw new Exception("JsonLogic payload item evaluator expected json object but received " + item.ToString());
                    }

                    if (evaluationTrace != null)
                    {
                        evaluationTrace.AddTraceMessage("Starting rule evaluation...");
                    }

                    var dataContext = new DataContext();
                    // Operators are rebuilt on every call so that each closure captures this
                    // call's trace and token.
                    var evaluator = new JsonLogic.Net.JsonLogicEvaluator(RegisterPluginOperators(evaluationTrace, cancellationToken));

                    var sw = new Stopwatch();
                    sw.Start();
					// Apply runs on an inner task so that cancellation can interrupt its thread.
					// Wait(cancellationToken) gives up early with OperationCanceledException,
					// which the general catch logs.
					Task.Run(() =>
					{
						cancellationToken.ThrowIfCancellationRequested();
						// Cancellation interrupts this thread, which raises
						// ThreadInterruptedException if plugin code is blocked in a wait, sleep or
						// join.
						var registration = cancellationToken.Register(Thread.CurrentThread.Interrupt);

						try
						{
							untypedResult = evaluator.Apply(expression, dataContext);
						}
						finally
						{
							// The registration is disposed before the interrupt is cleared, so no
							// new interrupt can be queued after the clear and reach the pooled
							// thread's next user.
							registration.Dispose();
							// Clears an interrupt that arrived without a blocking call to consume it.
							try { Thread.Sleep(0); } catch (ThreadInterruptedException) { }
						}
					}, cancellationToken).Wait(cancellationToken);

					// Covers cancellation that lands just after Wait returns: the message is
					// traced, then the throw goes to the general catch and result stays null.
					if (cancellationToken.IsCancellationRequested)
					{
						evaluationTrace?.AddTraceMessage("Rule evaluation was cancelled.");
						cancellationToken.ThrowIfCancellationRequested();
					}

					sw.Stop();

                    // A result that is not a dictionary becomes null. Example: the rule
                    // {"+":[1,2]} yields the number 3, so result is null and the warning below is
                    // logged.
                    result = untypedResult as Dictionary<string, object>;

                    var evaluationResultMessage = string.Format("Finished rule evaluation in {0} ms with result: \n\n{1}", sw.ElapsedMilliseconds, JsonConvert.SerializeObject(untypedResult, Formatting.Indented));
                    _logger.Log(LogLevel.Verbose, evaluationResultMessage);
                    if (evaluationTrace != null)
                    {
                        evaluationTrace.AddTraceMessage(evaluationResultMessage);
                    }

                    if (untypedResult != null && result == null)
                    {
                        _logger.Log(LogLevel.Warning, "Rule evaluation did not result in a valid dictionary.  Result will be 'null' in payload.");
                    }
				}
				catch (Ixbeza.PluginCore.PluginException ex)
                {
                    // PluginException carries the plugin name, the method and the parameters, and
                    // FormatParameters renders those parameters.
                    _logger.Log(LogLevel.Error, "Plugin '" + ex.PluginName + "' method '" + ex.MethodName + "' with input params [" + string.Join(",", FormatParameters(ex.Parameters)) + "] failed data item rule evaluation: " + ex.Message);
                }
                catch (Exception ex)
                {
                    // Parse errors, a non-object item and cancellation from inside the try all end
                    // here, and result stays null.
                    _logger.Log(LogLevel.Error, "Unable to resolve data item rule: {0}", ex.Message );
                }
			}, cancellationToken).ConfigureAwait(false);

            return result;
        }

		// item should be a JSON string or JObject
		public Dictionary<string, object> Evaluate(object item, int timeoutMs = -1)
        {
            // Forwards without a trace. A timeout of -1 waits with no limit.
            return Evaluate(item, null, timeoutMs);
		}

		// item should be a JSON string or JObject
		public Dictionary<string, object> Evaluate(object item, IEvaluationTrace evaluationTrace = null, int timeoutMs = -1)
		{
			// This source is cancelled only on timeout. Linking it with the environment token lets
			// either one stop the evaluation; the using declarations dispose both sources when the
			// method returns.
			using var synchronizedCancellationTokenSource = new CancellationTokenSource();

			var combinedTokens = new List<CancellationToken> { synchronizedCancellationTokenSource .Token};
			var environmentToken = _environment.GetCancellationToken();
			if (environmentToken != null)
            {
				combinedTokens.Add(environmentToken.Value);
            }
			using CancellationTokenSource timeoutTokenSource = CancellationTokenSource.CreateLinkedTokenSource(combinedTokens.ToArray());

			Dictionary<string, object> result = null;
            try
            {
				// start the task...
				var evaluationAsync = EvaluateAsync(item, evaluationTrace, timeoutTokenSource.Token);

				// Wait returns false on timeout. If the task faulted or was cancelled, Wait throws
				// AggregateException, which the catch below logs.
				if (evaluationAsync.Wait(timeoutMs))
                {
                    result = evaluationAsync.Result;
                    // Null covers both caught failures and results that are not dictionaries, so
                    // both are reported as one error.
                    if (result == null)
                    {
						throw new Exception("rule did not evaluate to a dictionary");
                    }
                }
                else
                {
					// Cancelling interrupts the evaluation that is still running. Example: with
					// timeoutMs 500 and a rule needing 2 s, Wait returns false after 500 ms,
					// "exceeded timeout of 500" is logged and null is returned.
					synchronizedCancellationTokenSource.Cancel();
					throw new Exception(string.Format("exceeded timeout of {0}", timeoutMs));
                }
            }
            catch (Exception ex)
            {
				// Nothing is rethrown. ErrorCount rises once per failed Evaluate, in addition to
				// any errors counted inside operators.
				var msg = "Failed to evaluate rule: " + ex.Message;
				if (evaluationTrace != null)
				{
					evaluationTrace.ErrorCount++;
					evaluationTrace?.AddTraceMessage(msg);
				}
                _logger.Log(LogLevel.Error, msg);
            }

            return result;
        }

        /// <summary>
        /// Starts from BuiltinOperators and adds one operator per ExecutionMethodToPlugin entry,
        /// keyed by method name; each operator hands its arguments to that plugin's ExecuteMethod.
        /// </summary>
        private JsonLogic.Net.IManageOperators RegisterPluginOperators(IEvaluationTrace tracer, CancellationToken token)
        {
            var operatorManager = new BuiltinOperators(_logger, tracer);

            foreach (var pluginMethod in _pluginManager.ExecutionMethodToPlugin)
            {
                operatorManager.AddOperator(pluginMethod.Key, new Func<JsonLogic.Net.IProcessJsonLogic, JToken[], object, object>((p, args, data) =>
                {
                    // A new context per operator call carries the logger, the processor p, the
                    // trace, the rule data and the cancellation token to the plugin.
                    JsonLogicEvaluationContext context = new JsonLogicEvaluationContext(_logger, p, tracer, data, token);

                    // Arguments pass as raw JToken objects without being evaluated here; the
                    // plugin receives the processor through the context.
                    List<object> untypedParameters = new List<object>();
                    foreach (var jToken in args)
                    {
                        untypedParameters.Add(jToken);
                    }

                    Stopwatch sw = new Stopwatch();
                    try
                    {
                        _logger.Log(LogLevel.VeryVerbose, "Evaluating plugin method " + pluginMethod.Key);
                        if (tracer != null)
                        {
                            tracer.AddVerboseMessage( string.Format("Evaluating method '{0}' with {1} input arguments", pluginMethod.Key, args.Length));
                        }

                        sw.Start();
                        object opResult = _pluginManager.ExecutionMethodToPlugin[pluginMethod.Key].ExecuteMethod(pluginMethod.Key, context, untypedParameters);
                        sw.Stop();

                        var evaluationResultMessage = string.Format("Evaluate for method '{0}' completed in {1} ms with result: \n\n{2}", pluginMethod.Key, sw.ElapsedMilliseconds, JsonConvert.SerializeObject(opResult, Formatting.Indented));
                        if (tracer != null)
                        {
							tracer.AddVerboseMessage(evaluationResultMessage);
                        }

                        _logger.Log(LogLevel.VeryVerbose, evaluationResultMessage);
                        return opResult;

                    }
                    catch (Ixbeza.PluginCore.PluginException ex)
                    {
                        // Plugin errors are counted, traced and logged but not rethrown, so the
                        // operator yields null to the rule and evaluation carries on.
                        if (tracer != null)
                        {
                            tracer.ErrorCount++;
                            tracer.AddTraceMessage("Evaluate for method '" + pluginMethod.Key + "' failed with error: \n\n" + ex.Message);
                        }
                        _logger.Log(LogLevel.Error, "Plugin '" + ex.PluginName + "' method '" + ex.MethodName + "' with input params [" + string.Join(",", FormatParameters(ex.Parameters)) + "] failed data item rule evaluation: " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        if (tracer != null)
                        {
                            tracer.ErrorCount++;
                            tracer.AddTraceMessage("Evaluate for method '" + pluginMethod.Key + "' failed with error: \n\n" + ex.Message);
                        }
                        _logger.Log(LogLevel.Error, "Plugin method '" + pluginMethod.Key + "' with input params [" + string.Join(",", FormatParameters(untypedParameters)) + "] failed data item rule evaluation: " + ex.Message);
                    }
                    // Reached only after one of the catches above.
                    return null;
                }));
            }

            return operatorManager;
        }
    }
}
