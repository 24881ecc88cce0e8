/*
 * Evaluates a payload item rule written as JsonLogic, where each method the plugin manager exposes
 * becomes a custom operator that runs the plugin with a JsonLogicEvaluationContext, so arguments
 * are resolved only when the plugin asks. Evaluate is the synchronous entry: it links a local
 * cancellation source with the environment's token, starts EvaluateAsync and polls it every 500 ms
 * to check timeout thresholds. It cancels the run when an error-level threshold is violated.
 * EvaluateAsync parses the rule, builds the operator set through RegisterPluginOperators and
 * applies the rule on an inner task that can be interrupted on cancellation. Most failures and
 * custom events are recorded on the shared evaluation trace and logged rather than thrown, and
 * only a dictionary result is returned.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JsonLogic.Net;
using Ixbeza.Common;
using Ixbeza.PluginCore;
using Ixbeza.PluginManager;

namespace pluggableshared
{
    public class InProcessPayloadItemEvaluator : IPayloadItemEvaluator
    {
        readonly ILogService _logger;
        readonly IPluginManager _pluginManager;
        readonly IEnvironment _environment;
        readonly IPersistedStorageContainer _storageContainer;

        public InProcessPayloadItemEvaluator(ILogService logger, IPluginManager pluginManager, IEnvironment environment, IPersistedStorageContainer storageContainer)
        {
            _logger = logger;
            _pluginManager = pluginManager;
            _environment = environment;
            _storageContainer = storageContainer;
        }

        /// <summary>
        /// Turns each parameter into a display string for logs and traces: null becomes
        /// &lt;null&gt;, strings are quoted, enumerables are formatted recursively inside brackets,
        /// string-object dictionaries are serialized as JSON and anything else uses ToString. For
        /// example, a list holding "a", 2 and null gives the three strings "\"a\"", "2" and
        /// "&lt;null&gt;". A null input yields an empty list.
        /// </summary>
        public List<string> FormatParameters(IEnumerable<dynamic> parameters)
        {
            var ret = new List<string>();

            if (parameters != null)
            {
                foreach (dynamic p in parameters)
                {
                    if (p == null)
                        ret.Add("<null>");
                    else if (p is string)
                        ret.Add($"\"{p}\"");
                    else if (p is IEnumerable<dynamic>)
                    {
                        // Nested collections recurse, so an inner list of 1 and "x" appears as one
                        // entry [1,"x"] with its string still quoted.
                        ret.Add("[" + String.Join(",", FormatParameters(p)) + "]");
                    }
                    else if (p is Dictionary<string, object>)
                    {
                        ret.Add(JsonConvert.SerializeObject(p as Dictionary<string, object>));
                    }
                    else
                        ret.Add(p.ToString());
                }
            }

            return ret;
        }

        /// <summary>
        /// Checks if for the given evaluation threshold, the evaluation state needs to be changed because the given value has crossed a threshold
        /// </summary>
        /// <param name="threshold">Evaluation threshold configuration object</param>
        /// <param name="val">Value to compare against the threshold</param>
        ///<param name="evalParams">Parameters to this method</param>
        void CheckForThresholdViolation(IEvaluationThreshold threshold, IComparable val, IEvaluationParams evalParams)
        {
            // On a violation the threshold's status code bits are ORed into the trace, so codes
            // set earlier are kept, while EvalStatus is overwritten with this threshold's level.
            if (threshold.ShouldRaiseViolation(val))
            {
                // this threshold has been passed - update the evaluation status
                evalParams.evaluationTrace.StatusCode |= threshold.StatusCode;
                evalParams.evaluationTrace.EvalStatus = threshold.Level;

                // log the threshold message
                string thresholdMessage = $"Rule '{evalParams.key}' exceeded {threshold.Type} {threshold.Level} threshold '{threshold.Name}'.  {val} {threshold.Comparison} {threshold.Value}.";
                // Only thresholds whose level has the error flag throw; Evaluate catches that
                // exception and cancels the running rule, while lower levels just update the trace
                // and log.
                _logger.Log((LogLevel)threshold.Level, thresholdMessage);

                // if a threshold is of error type - exception must be thrown to abort evaluate operator
                if (threshold.Level.HasFlag(EvalStatus.error))
                    throw new ThresholdViolationException(threshold, thresholdMessage);
            }
        }

        /// <summary>
        /// Parameters are checked before any task starts, so these errors reach the caller
        /// directly; the result stays null unless the rule yields a Dictionary&lt;string,
        /// dynamic&gt;.
        /// </summary>
        public async Task<Dictionary<string, object>> EvaluateAsync(IEvaluationParams evalParams, CancellationToken cancellationToken)
        {
            if (evalParams.itemRule == null)
                throw new InvalidOperationException("EvaluateAsync unable to evaluate due to null item rule");

            if (evalParams.evaluationTrace == null)
                throw new InvalidOperationException("EvaluateAsync unable to evaluate due to null evaluation trace");

            dynamic untypedResult = null;
            Dictionary<string, dynamic> result = null;

            await Task.Run(() =>
             {
                 // A token that is already cancelled stops the work here, before the rule is
                 // parsed.
                 cancellationToken.ThrowIfCancellationRequested();

                 try
                 {
                     JObject rule = null;

                     // deserialize the payload item rule json into a logic evaluator
                     if (evalParams.itemRule is string)
                     {
                         // MaxDepth null removes the serializer's nesting limit, so deeply nested
                         // rules still parse.
                         rule = JsonConvert.DeserializeObject<JObject>((string)evalParams.itemRule,
                                                                        new JsonSerializerSettings
                                                                        {
                                                                            MaxDepth = null
                                                                        });  // No maximum depth

                         _logger.Log(LogLevel.Verbose, "JSONLogic item evaluator evaluating rule: " + (string)evalParams.itemRule);
                     }
                     else
                         rule = evalParams.itemRule as JObject;

                     // Reached when itemRule is neither a string nor a JObject, or its text does
                     // not parse to an object; the outer catch logs this and the method returns
                     // null.
                     if (rule == null)
                         throw new Exception("JsonLogic payload item evaluator expected json object but received " + evalParams.itemRule.ToString());


                     if (evalParams.evaluationTrace != null)
                     {
                         evalParams.evaluationTrace.AddTraceMessage("Starting rule evaluation...");
                     }

                     // A new DataContext per evaluation, backed by the persisted storage container
                     // and tagged with the trigger id, is the data that JsonLogic passes to every
                     // operator.
                     DataContext dataContext = new DataContext(_storageContainer);
                     // The operator set is rebuilt on every call, so each plugin operator captures
                     // this call's trace and cancellation token.
                     dataContext.triggerId = evalParams.triggerId;

                     // build an evaluation context to run the rule agains
                     var evaluator = new PluggableJsonLogicEvaluator(RegisterPluginOperators(evalParams.evaluationTrace, cancellationToken),
                                                                     evalParams.evaluationTrace);

                     // The stopwatch covers the apply and the wait on the inner task. That wait
                     // takes the token, so it ends early with OperationCanceledException when
                     // cancellation is requested, even while Apply is still running.
                     Stopwatch w = new Stopwatch();
                     w.Start();

                     // evaluate the item rule in a seperate task
                     Task.Run(() =>
                      {
                          cancellationToken.ThrowIfCancellationRequested();

                          try
                          {
                              // The registration makes cancellation interrupt the applying thread,
                              // raising ThreadInterruptedException if it waits, sleeps or joins;
                              // that exception reaches the general catch below. Disposing the
                              // registration when Apply returns stops later cancellations from
                              // targeting this pool thread.
                              using (var registration = cancellationToken.Register(Thread.CurrentThread.Interrupt))
                                  untypedResult = evaluator.Apply(rule, dataContext);
                          }
                          catch (PluginException pluginException)
                          {
                              // Parameters are replaced by their formatted strings so the log line
                              // is readable; the exception is consumed here, so the failure shows
                              // only in the trace and untypedResult stays null.
                              pluginException.Parameters = FormatParameters(pluginException.Parameters).Select(s => (dynamic)s).ToList();

                              // trace the error
                              evalParams.evaluationTrace.ErrorCount++;
                              evalParams.evaluationTrace.AddTraceMessage($"Evaluate for method '{pluginException.MethodName}' failed with error: \n\n{pluginException.Message}");
                              evalParams.evaluationTrace.LastError = new Error(pluginException);
                              // LastError.Type holds the failing method name, which the general
                              // catch below does not set.
                              evalParams.evaluationTrace.LastError.Type = pluginException.MethodName;

                              // log the error also
                              _logger.Log(LogLevel.Error,
                                          $"Rule '{evalParams.key}' Plugin '{pluginException.PluginName}' method '{pluginException.MethodName}' with input params [{String.Join(",", pluginException.Parameters)}] failed data item rule evaluation: {pluginException.Message}");
                          }
                          catch (EvaluationCancelledException cancellationException)
                          {
                              // Cancellation raised from inside the rule is traced and logged at
                              // information level and does not increase ErrorCount.
                              string warningMsg = $"Evaluation for rule '{evalParams.key}' was cancelled: {cancellationException.Message}.";
                              evalParams.evaluationTrace.AddTraceMessage($"Evaluation was cancelled: {cancellationException.Message}.");
                              evalParams.evaluationTrace.LastError = new Error(cancellationException);

                              // log the error also
                              _logger.Log(LogLevel.Information, warningMsg);
                          }
                          catch (EventRaisedException eventException)
                          {
                              // A custom event that reaches this point ends the evaluation, but it
                              // is recorded as a triggered event on the trace instead of as an
                              // error.
                              string eventMessage = $"Custom event was raised: {eventException.Id}({eventException.Arg}).";

                              evalParams.evaluationTrace.AddTraceMessage(eventMessage);
                              _logger.Log(LogLevel.Information, eventMessage);

                              evalParams.evaluationTrace.TriggeredEvents.Add(new TriggeredEvent
                              {
                                  Id = eventException.Id,
                                  Arg = eventException.Arg
                              });
                          }
                          catch (Exception e)
                          {
                              // trace the error
                              evalParams.evaluationTrace.ErrorCount++;
                              // The whole rule is serialized into the trace message, because the
                              // error may come from any part of it.
                              evalParams.evaluationTrace.AddTraceMessage($"Evaluate for rule '{JsonConvert.SerializeObject(rule)}' failed with error: \n\n{e.Message}");
                              evalParams.evaluationTrace.LastError = new Error(e);
                              // log the error also
                              _logger.Log(LogLevel.Error, "Evaluation for rule '" + evalParams.key + "' failed with error: " + e.Message);
                          }
                          finally
                          {
                              // clear any interrupt still pending on this pool thread
                              try { Thread.Sleep(0); } catch (ThreadInterruptedException) { }
                          }
                      }, cancellationToken).Wait(cancellationToken);   // wait until the above action finishes, respecting cancellation

                     // anything above can throw this
                     if (cancellationToken.IsCancellationRequested)
                     {
                         // Reached when cancellation was requested while the inner task ran; the
                         // trace gets a note and the cancellation is thrown again, which the
                         // filtered catch below passes on.
                         evalParams.evaluationTrace?.AddTraceMessage("Rule evaluation was cancelled.");
                         cancellationToken.ThrowIfCancellationRequested();
                     }

                     w.Stop();

                     // Indented text with no depth limit is built only for the log and trace
                     // message; the result value itself is left as it is.
                     var resultSerializable = JsonConvert.SerializeObject(untypedResult,
                                                                        new JsonSerializerSettings
                                                                        {
                                                                            Formatting = Formatting.Indented,
                                                                            MaxDepth = null
                                                                        });


                     string resultString = $"Finished rule evaluation in {w.ElapsedMilliseconds} ms with result: \n\n{resultSerializable}";
                     _logger.Log(LogLevel.Verbose, resultString);
                     evalParams.evaluationTrace.AddTraceMessage(resultString);

                     // A non-dictionary result, such as a number or a list, becomes null here, and
                     // the warning below records that.
                     result = untypedResult as Dictionary<string, dynamic>;

                     // log to the warning to the evaluation trace is a non-dictionary result is returned 
                     if ((untypedResult != null) && (result == null))
                         _logger.Log(LogLevel.Warning, "Rule evaluation for rule '" + evalParams.key + "' did not result in a valid dictionary.  Result will be 'null' in payload.");
                 }
                 catch (Exception) when (cancellationToken.IsCancellationRequested)
                 {
                     // Any exception after cancellation was requested, including the one from the
                     // inner wait, is turned into a plain cancellation, so the returned task ends
                     // cancelled instead of logging an error.
                     cancellationToken.ThrowIfCancellationRequested();
                 }
                 catch (PluginException pluginException)
                 {
                     // log the error also
                     _logger.Log(LogLevel.Error,
                                 $"Rule '{evalParams.key}' Plugin '{pluginException.PluginName}' method '{pluginException.MethodName}' with input params [{String.Join(",", FormatParameters(pluginException.Parameters))}] failed data item rule evaluation: {pluginException.Message}");
                 }
                 catch (Exception e)
                 {
                     // log the error
                     _logger.Log(LogLevel.Error, "Unable to resolve data item rule '" + evalParams.key + "' : " + e.Message);
                 }
             }, cancellationToken).ConfigureAwait(false);

            // Null when the rule failed, returned a non-dictionary or returned null.
            return result;
        }

        /// <summary>
        /// Synchronous wrapper that adds timeout thresholds on top of EvaluateAsync; logged-in-user
        /// impersonation is not supported here and is only reported as a warning.
        /// </summary>
        public Dictionary<string, dynamic> Evaluate(IEvaluationParams evalParams)
        {
            if (evalParams.itemRule == null)
                throw new InvalidOperationException("Evaluate unable to evaluate due to null item rule");

            if (evalParams.evaluationTrace == null)
                throw new InvalidOperationException("Evaluate unable to evaluate due to null evaluation trace");

            if (evalParams.impersonation == ImpersonationLevels.loggedinuser)
            {
                _logger.Log(LogLevel.Warning, "Cannot impersonate using in-process evaluation engine, impersonation parameter will be ignored.");
            }

            using CancellationTokenSource cts = new CancellationTokenSource();
            // Linking lets either a timeout violation (through cts) or the environment's token
            // cancel the evaluation.
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(new CancellationToken[] { cts.Token, _environment.CancellationToken });


            Dictionary<string, dynamic> result = null;
            try
            {
                var task = EvaluateAsync(evalParams, combined.Token);

                // check thresholds until finished
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // Wakes every 500 ms to test timeout thresholds against the elapsed milliseconds,
                // so a timeout is noticed up to about half a second late. A violating threshold
                // without the error level is reported again on every later poll. Wait also throws
                // once the task has faulted or been cancelled.
                while (!task.Wait(500))
                {
                    // check the timeout threshold
                    foreach (var t in evalParams.thresholds.Where(t => t.Type == EvaluationThresholdTypes.Timeout))
                        CheckForThresholdViolation(t, sw.ElapsedMilliseconds, evalParams);
                }

                // Does not block: the loop exits only after a successful completion, since Wait
                // throws for a faulted or cancelled task.
                result = task.Result;

                if (result == null)
                    _logger.Log(LogLevel.Information, "Rule did not evaluate to a dictionary");
            }
            catch (ThresholdViolationException e)
            {
                // Cancelling cts cancels the linked token, which interrupts the applying thread
                // and ends the inner wait; the violation is then recorded on the trace as an
                // error.
                cts.Cancel();   // cancel any payload evaluator tasks
                evalParams.evaluationTrace.ErrorCount++;
                evalParams.evaluationTrace.AddTraceMessage(e.Message);
                evalParams.evaluationTrace.LastError = new Error(e);
                evalParams.evaluationTrace.StatusCode |= e.Threshold.StatusCode;
            }
            catch (Exception e)
            {
                // Catches cancellation and faults that surface from the task, as well as a null
                // thresholds collection; in all these cases the result stays null.
                string errorMsg = "Failed to evaluate rule '" + evalParams.key + "': " + e.Message;
                evalParams.evaluationTrace.ErrorCount++;
                evalParams.evaluationTrace?.AddTraceMessage(errorMsg);

                _logger.Log(LogLevel.Error, errorMsg);
            }

            return result;
        }

  

        
        /// <summary>
        /// Called to register plugins as JsonLogic handlers
        /// </summary>
        /// <returns> A JsonLogic <see cref="JsonLogic.Net.IManageOperators"/> object </returns>
        IManageOperators RegisterPluginOperators(IEvaluationTrace tracer, CancellationToken token)
        {
            // Each method name known to the plugin manager becomes a JsonLogic operator added to
            // the built-in set, and each operator closes over this evaluation's trace and token.
            var builtinOperators = new BuiltinOperators(_logger, tracer);

            foreach (var pluginMethod in _pluginManager.ExecutionMethodToPlugin)
            {
                // Arguments are handed over unevaluated as JTokens; the plugin resolves the ones
                // it needs through the context, which applies JsonLogic to them against the same
                // data.
                builtinOperators.AddOperator(pluginMethod.Key , (IProcessJsonLogic p, JToken[] args, dynamic data) => {

                    dynamic ret = null;

                    try
                    {
                        // PushMethod here is paired with PopMethod in finally, so the trace's
                        // method stack stays balanced even when the plugin throws.
                        tracer.PushMethod(pluginMethod.Key);
                        JsonLogicEvaluationContext context = new JsonLogicEvaluationContext(_logger, p, data, token);
                        List<dynamic> arguments = new List<dynamic>();

                        foreach (JToken n in args)
                        {
                            arguments.Add(n);
                        }

                        Stopwatch w = new Stopwatch();
                        _logger.Log(LogLevel.Debug, "Evaluating plugin method " + pluginMethod.Key);

                        if (tracer != null)
                            tracer.AddVerboseMessage($"Evaluating method '{pluginMethod.Key}' with {args.Length} input arguments");

                        // evalauate the plugin method's receiving DataContext, and a list of argument JTokens awaiting resolution
                        w.Start();
                        // Dispatches to the plugin registered under the operator name, passing the
                        // name so one plugin can serve several methods.
                        ret = _pluginManager.ExecutionMethodToPlugin[pluginMethod.Key].ExecuteMethod(pluginMethod.Key, context, arguments);
                        w.Stop();

                        var traceMsg = $"Evaluate for method '{pluginMethod.Key}' completed in {w.ElapsedMilliseconds} ms with result: \n\n{JsonConvert.SerializeObject(ret, Formatting.Indented)}";
                        if (tracer != null)
                            tracer.AddVerboseMessage(traceMsg);
                        _logger.Log(LogLevel.Debug, traceMsg);
                    }
                    catch (EventRaisedException eventException)
                    {
                        // trace the entry
                        string eventMessage = $"Custom event was raised: {eventException.Id}({eventException.Arg}).";
                        // A custom event raised by the plugin is traced and recorded, and the
                        // operator returns null so the rest of the rule keeps evaluating; any
                        // other exception goes on to EvaluateAsync.
                        tracer.AddTraceMessage(eventMessage);

                        // log the error also
                        _logger.Log(LogLevel.Information, eventMessage);

                        tracer.TriggeredEvents.Add(new TriggeredEvent
                        {
                            Id = eventException.Id,
                            Arg = eventException.Arg
                        });
                    }
                    finally
                    {
                        tracer.PopMethod();
                    }
                
                    return ret;
                });
            }

            return builtinOperators;
        }
    }
}
