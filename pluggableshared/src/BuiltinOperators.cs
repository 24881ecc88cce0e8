/*
 * Builds a name-to-function registry of JsonLogic operators. The constructor wraps each name in
 * _supportedOperators around the library's default implementation, adding trace push and pop,
 * timing, TRACE logging, and conversion of failures into PluginException. It then adds extension
 * operators: a try/fallback, filtering and mapping over key/value pairs with accessors for the
 * current pair, an operator-existence check, last-error retrieval and, when a tracer is given, a
 * step-debug hook. All operators share the optional tracer: each pushes its name on entry and pops
 * it in finally, and try records LastError, which lasterror reads back.
 */
using Ixbeza.Common;
using Ixbeza.PluginCore;
using JsonLogic.Net;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace pluggableshared
{
    public class BuiltinOperators : IManageOperators
    {
        /// <summary>
        /// GetOperator and hasfunc both read this map. Writing the same name twice keeps only the
        /// later function, and GetOperator throws KeyNotFoundException for a name that was never
        /// added.
        /// </summary>
        private Dictionary<string, Func<IProcessJsonLogic, JToken[], object, object>> operators = new Dictionary<string, Func<IProcessJsonLogic, JToken[], object, object>>();
        /// <summary>
        /// Every wrapped builtin delegates to this set, looking the name up each time the operator
        /// runs.
        /// </summary>
        private EvaluateOperators _defaultOperators = EvaluateOperators.Default;
        private readonly IEvaluationTrace _tracer;
        private readonly ILogService _logger;
        /// <summary>
        /// These names are forwarded to the library defaults through RegisterDefaultOperator, so
        /// each one must also exist in EvaluateOperators.Default.
        /// </summary>
        readonly string[] _supportedOperators = new string[]{
                "=="
                , "==="
                , "!="
                , "!=="
                , "+"
                , "-"
                , "/"
                , "*"
                , "%"
                , "max"
                , "min"
                , "<"
                , "<="
                , ">"
                , ">="
                , "var"
                , "and"
                , "or"
                , "!!"
                , "!"
                , "not"
                , "if"
                , "?:"
                , "missing"
                , "missing_some"
                , "map"
                , "filter"
                , "reduce"
                , "all"
                , "none"
                , "some"
                , "merge"
                , "in"
                , "cat"
                , "substr"
                , "within"
    };

        /// <summary>
        /// The tracer may be null, so its uses are guarded and the debug operator is not registered
        /// without it. The logger has no such guard and must be non-null, because AddOperator logs
        /// through it.
        /// </summary>
        public BuiltinOperators(ILogService logger, IEvaluationTrace tracer)
        {
            _tracer = tracer;
            _logger = logger;
            // Builtins are registered first, so any extension operator below with the same name
            // would replace the builtin.
            foreach (string op_name in _supportedOperators)
            {
                RegisterDefaultOperator(op_name);
            }

            // try
            AddOperator("try", (p, args, data) =>
            {
                // try evaluates args[0] and returns its value. If that throws, try records the
                // error on the tracer and returns the value of args[1] instead. args[1] is read
                // only on failure.
                Stopwatch timer = new Stopwatch();
                object obj = null;
                try
                {
                    _tracer?.PushMethod("try");
                    _logger.Log(LogLevel.TRACE, $"Evaluating method 'try'");
                    _tracer?.AddVerboseMessage($"Evaluating method 'try' with {args.Length} input arguments");
                    timer.Start();
                    obj = p.Apply(args[0], data);
                    timer.Stop();
                    string msg = $"Evaluate for method 'try' completed in {timer.ElapsedMilliseconds} ms with result: '{Newtonsoft.Json.JsonConvert.SerializeObject(obj)}'";
                    _tracer?.AddVerboseMessage(msg);
                    _logger.Log(LogLevel.TRACE, msg);
                    return obj;
                }
                catch (Exception ex)
                {
                    if (_tracer != null)
                    {
                        // For a PluginException, the failing operator's name becomes the Type that
                        // lasterror reports. Other exceptions keep whatever Type the Error
                        // constructor gives them.
                        _tracer.LastError = new Error(ex);
                        if (ex is PluginException)
                        {
                            _tracer.LastError.Type = ((PluginException)ex).MethodName;
                        }
                    }
                    timer.Start();
                    // The fallback runs inside the catch block, so an exception from args[1]
                    // reaches the caller after finally has popped the 'try' frame.
                    obj = p.Apply(args[1], data);
                    timer.Stop();
                    return obj;
                }
                finally
                {
                    _tracer?.PopMethod();
                }

            });

            // filterobj
            AddOperator("filterobj", (p, args, data) =>
            {
                try
                {
                    _tracer?.PushMethod("filterobj");
                    // args[0] must evaluate to key/value pairs. Each pair is then passed as the
                    // data of predicate args[1], which is how objkey and objvalue inside the
                    // predicate see it.
                    var obj = p.Apply(args[0], data);
                    if (obj == null)
                    {
                        // A null source gives an empty array, not an empty dictionary.
                        return new object[] { };
                    }
                    var array = obj as IEnumerable<KeyValuePair<string, object>>;
                    var result = new Dictionary<string, object>();
                    // Example: for the source {a:1,b:5} and a predicate testing objvalue > 2, only
                    // b passes and the result is {b:5}.
                    foreach (var item in array.Where(item => p.Apply(args[1], item).IsTruthy()))
                    {
                        result[item.Key] = item.Value;
                    }
                    return result;
                }
                finally
                {
                    if (_tracer != null)
                    {
                        _tracer.PopMethod();
                    }
                }
            });

            // mapobj
            AddOperator("mapobject", (p, args, data) =>
            {
                try
                {
                    _tracer?.PushMethod("mapobject");
                    var obj = p.Apply(args[0], data);
                    if (obj == null)
                    {
                        return new object[] { };
                    }
                    var array = obj as IEnumerable<KeyValuePair<string, object>>;
                    var result = new Dictionary<string, object>();

                    // Each pair is evaluated through args[1], whose result must be a
                    // Dictionary<string, object>. Only that dictionary's first entry is kept, so a
                    // mapping can rename keys, and when two pairs map to the same key the later
                    // one wins.
                    foreach (var item in array.Select(item => p.Apply(args[1], item)))
                    {
                        KeyValuePair<string, object> kvp = ((Dictionary<string, object>)item).First();
                        result[kvp.Key] = kvp.Value;
                    }
                    return result;
                }
                finally
                {
                    if (_tracer != null)
                    {
                        _tracer.PopMethod();
                    }
                }
            });

            // tuple key
            AddOperator("objkey", (p, args, data) =>
            {
                try
                {
                    _tracer?.PushMethod("objkey");
                    // This has meaning only inside filterobj or mapobject, where data is the
                    // current pair. Elsewhere it returns null, and args are ignored.
                    if (data is KeyValuePair<string, object> kvp)
                        return kvp.Key;
                    return null;
                }
                finally
                {
                    if (_tracer != null)
                    {
                        _tracer.PopMethod();
                    }
                }
            });

            // tuple value
            AddOperator("objvalue", (p, args, data) =>
            {
                try
                {
                    _tracer?.PushMethod("objvalue");
                    if (data is KeyValuePair<string, object> kvp)
                        return kvp.Value;
                    return null;
                }
                finally
                {
                    if (_tracer != null)
                    {
                        _tracer.PopMethod();
                    }
                }
            });

            // hasfunc
            AddOperator("hasfunc", (p, args, data) =>
            {
                try
                {
                    _tracer?.PushMethod("hasfunc");
                    // The check covers this instance's registry, including operators added through
                    // AddOperator after construction. A name that does not evaluate to a string
                    // gives false.
                    string funcName = p.Apply(args[0], data) as string;
                    if (funcName == null)
                    {
                        return false;
                    }
                    return operators.ContainsKey(funcName);
                }
                finally
                {
                    if (_tracer != null)
                    {
                        _tracer.PopMethod();
                    }
                }
            });

            // lasterror
            AddOperator("lasterror", (p, args, data) =>
            {
                try
                {
                    _tracer?.PushMethod("lasterror");
                    // Returns {type, message} for the most recent failure caught by try. It
                    // returns null when nothing has failed or there is no tracer.
                    if (_tracer != null && _tracer.LastError != null)
                    {
                        return new Dictionary<string, object>() { ["type"] = _tracer.LastError.Type, ["message"] = _tracer.LastError.Message };
                    }
                    return null;
                }
                finally
                {
                    if (_tracer != null)
                    {
                        _tracer.PopMethod();
                    }
                }
            });

            // debug
            if (tracer != null)  // add debug hook only if the tracer is specified.
            {
                // args[0] is a context label and args[1] the expression. Before evaluation, debug
                // sets DebugContext and blocks in WaitForNextStep with a description; for example,
                // the expression {"var":"x"} is described as "method 'var' (pre-eval)".
                AddOperator("debug", (p, args, data) =>
                {
                    JToken debugContext = args[0];
                    JToken exp = args[1];
                    if (tracer != null)
                    {
                        tracer.DebugContext = debugContext.Value<string>();

                        // before 
                        string opDetail = "";
                        if (exp is JValue)
                            opDetail = $"{exp.Type} with value '{(exp as JValue).Value}'";
                        else if (exp is JArray)
                            opDetail = "array constant";
                        else if (exp is JObject)
                            opDetail = $"method '{((exp as JObject).First as JProperty).Name}' (pre-eval)";

                        tracer.WaitForNextStep(opDetail);
                        tracer.PushMethod("debug");
                    }

                    object result = p.Apply(exp, data);

                    if (tracer != null)
                    {
                        // after - only write this if this operator has context
                        if (tracer?.DebugContext as string != debugContext.Value<string>())
                        {
                            string opDetail = "";
                            tracer.DebugContext = debugContext.Value<string>();
                            if (exp is JObject)
                                opDetail = $"method '{((exp as JObject).First as JProperty).Name}' (post-eval)";
                        
                            tracer.WaitForNextStep(opDetail);
                        }
                    }
                    tracer.PopMethod();

                    return result;
                });
            }
        }

        /// <summary>
        /// An existing entry with the same name is replaced; the call is logged at TRACE.
        /// </summary>
        public void AddOperator(string name, Func<IProcessJsonLogic, JToken[], object, object> operation)
        {
            _logger.Log(LogLevel.TRACE, "Adding operator " + name);
            operators[name] = operation;
        }

        public void DeleteOperator(string name)
        {
            operators.Remove(name);
        }

        public Func<IProcessJsonLogic, JToken[], object, object>GetOperator(string name)
        {
            return operators[name];
        }

        /// <summary>
        /// The wrapper takes op_name by closure. The stopwatch and tracer frame are per call, and
        /// the name is resolved against the defaults only when the operator runs.
        /// </summary>
        private void RegisterDefaultOperator(string op_name)
        {
            AddOperator(op_name, (p, args, data) =>
            {
                Stopwatch timer = new Stopwatch();
                object obj = null;
                try
                {
                    _tracer?.PushMethod(op_name);
                    _logger.Log(LogLevel.TRACE, $"Evaluating method '{op_name}'");
                    _tracer?.AddVerboseMessage($"Evaluating method '{op_name}' with {args.Length} input arguments");
                    timer.Start();
                    obj = _defaultOperators.GetOperator(op_name)(p, args, data);
                    timer.Stop();
                    string msg = $"Evaluate for method '{op_name}' completed in {timer.ElapsedMilliseconds} ms with result: '{Newtonsoft.Json.JsonConvert.SerializeObject(obj)}'";
                    _tracer?.AddVerboseMessage(msg);
                    _logger.Log(LogLevel.TRACE, msg);
                    return obj;
                }
                catch (PluginException)
                {
                    // PluginException and cancellation are rethrown unchanged, so an inner
                    // operator's context is not wrapped again by each enclosing operator.
                    throw;
                }
                catch (Ixbeza.PluginCore.EvaluationCancelledException)
                {
                    throw;
                }
                catch (EventRaisedException ex)
                {
                    // unwind the exception from a nested rule into a record of which event
                    // id was raised
                    _tracer?.TriggeredEvents.Add(new TriggeredEvent() { Timestamp = DateTime.UtcNow, Id = ex.Id, Arg = ex.Arg });
                }
                catch (Exception ex)
                {
                    // wrap in pluginexception with execution context
                    var e = new PluginException("Jsonlogic operator '" + op_name + "' failed rule evaluation: " + ex.Message)
                    {
                        MethodName = op_name,
                        PluginName = "jsonlogic",
                    };

                    try
                    {
                        // To report the failure, the arguments are evaluated a second time, which
                        // repeats their work and any side effects. If that evaluation also throws,
                        // a placeholder list is used instead.
                        e.Parameters = args.Select(a => p.Apply(a, data)).ToList();
                    }
                    catch (Exception)
                    {
                        e.Parameters = new List<object>() { "<unable to resolve params>" };
                    }
                    throw e;
                }
                finally
                {
                    _tracer?.PopMethod();
                }
                // This line is reached only after an EventRaisedException, which is recorded
                // rather than rethrown. obj is still null at that point, so the operator evaluates
                // to null.
                return obj;
            });
        }

    }
}
