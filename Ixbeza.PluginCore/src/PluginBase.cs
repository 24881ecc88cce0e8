/*
 * Turns a call by execution name into a reflection call on one of the subclass's public methods.
 * ExecuteMethod finds the method whose PluginAttribute matches the name, lets the subclass
 * pre-process each raw argument, and has the engine resolve them. It then checks the attribute's
 * platform flags against the running OS, stores the engine's data context and cancel token on the
 * instance, and coerces, pads or trims the arguments before invoking. Lookups and OS answers are
 * cached in per-instance dictionaries that are never cleared, and the context fields are rewritten
 * on each call, so an instance carries state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixbeza.PluginCore
{
    public abstract class PluginBase : IPlugin
    {
        /// <summary>
        /// Cache for Distro: null means not yet computed, and an empty string means no ID was found
        /// or the OS is not Linux.
        /// </summary>
        private string _distro;
        private string _osId;

        public abstract string Name { get; }
        public abstract bool Initialize(string componentPath);

        /// <summary>
        /// Takes the first line starting with "ID=" and strips whitespace and surrounding quote
        /// characters, so ID="ubuntu" gives ubuntu; VERSION_ID lines do not match that prefix. If
        /// the file or the line is missing, _osId stays null.
        /// </summary>
        private void LoadLinuxOsRelease()
        {
            if (!this.IsLinux)
            {
                return;
            }
            if (!string.IsNullOrEmpty(_osId))
            {
                return;
            }

            if (!File.Exists("/etc/os-release"))
            {
                return;
            }

            // ID may look like ID="ubuntu"
            foreach (var line in File.ReadAllLines("/etc/os-release"))
            {
                if (line.StartsWith("ID="))
                {
                    var os = line.Substring(3).Trim().Trim('"', '\'');
                    _osId = os;
                    return;
                }
            }
        }

        /// <summary>
        /// Computed once: after the first read _distro is non-null, even when it is empty, so
        /// /etc/os-release is not read again.
        /// </summary>
        public string Distro
        {
            get
            {
                if (_distro != null)
                {
                    return _distro;
                }

                this.LoadLinuxOsRelease();

                var distro = _osId?.ToLowerInvariant() ?? ""; // Forces selector not to match any case.

                _distro = distro;
                return distro;
            }
        }

        /// <summary>
        /// Each OS flag is queried once through RuntimeInformation and then served from its
        /// nullable cache.
        /// </summary>
        private bool? _isWindows = null;
        private bool IsWindows
        {
            get
            {
                if (!_isWindows.HasValue)
                {
                    _isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
                }
                return _isWindows.Value;
            }
        }

        private bool? _isMac = null;

        // Detect target operating system.
        private bool? _isLinux = null;
        private bool IsLinux
        {
            get
            {
                if (!_isLinux.HasValue)
                {
                    _isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                }
                return _isLinux.Value;
            }
        }
        public bool IsMac
        {
            get
            {
                if (!_isMac.HasValue)
                {
                    _isMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
                }
                return _isMac.Value;
            }
        }

        /// <summary>
        /// Keys are the execution names exactly as callers pass them, with case-sensitive keys,
        /// while matching against attributes ignores case, so "Foo" and "foo" get separate entries
        /// for the same method. Misses are cached too: as null in the method map and as false in
        /// the OS map.
        /// </summary>
        internal Dictionary<string, PluginAttribute> _executionNameToMethodAttributes = new Dictionary<string, PluginAttribute>();
        internal Dictionary<string, bool> _executionNameToSupportedOnCurrentOS = new Dictionary<string, bool>();
        internal Dictionary<string, MethodInfo> _executionNameToMethodInfo = new Dictionary<string, MethodInfo>();

        public IDataContext DataContext { get; set; }
        public CancellationToken CancelToken { get; private set; }
        public bool IsCanceled { get { return CancelToken.IsCancellationRequested; } }

        /// <summary>
        /// Rebuilt by reflection on every access. DeclaredOnly limits it to public instance methods
        /// declared on the concrete subclass, so methods inherited from any base class, including
        /// PluginBase's own, are never candidates.
        /// </summary>
        public ICollection<MethodInfo> MethodInfo => new List<MethodInfo>(
            GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));

        /// <summary>
        /// Rebuilt on each access. A method whose attribute read throws is skipped silently, and
        /// names repeated across methods appear once, compared case-sensitively.
        /// </summary>
        public HashSet<string> ExecutionNames
        {
            get
            {
                HashSet<string> names = new HashSet<string>();

                foreach (var info in this.MethodInfo)
                {
                    PluginAttribute attribute = null;
                    try
                    {
                        attribute = Attribute.GetCustomAttribute(info, typeof(PluginAttribute)) as PluginAttribute;
                        if (attribute != null)
                        {
                            names.Add(attribute.ExecutionName);
                        }
                    }
                    catch { }
                }
                return names;
            }
        }

        /// <summary>
        /// Returns every overload whose C# name matches regardless of case, in reflection order, or
        /// an empty list.
        /// </summary>
        private List<MethodInfo> GetMethodInfoByMethodName(string methodName)
        {
            List<MethodInfo> matchesForParameterCountAndTypes = new List<MethodInfo>();

            foreach (var info in this.MethodInfo)
            {
                // Ensure a case-insensitive match.
                if (String.Compare(info.Name, methodName, true) == 0)
                {
                    matchesForParameterCountAndTypes.Add(info);
                }
            }
            return matchesForParameterCountAndTypes;
        }

        /// <summary>
        /// The first method in reflection order whose attribute name matches case-insensitively
        /// wins. A miss stores null, so later calls with the same name return null without
        /// rescanning.
        /// </summary>
        private MethodInfo GetMethodInfoByExecutionName(string executionName)
        {
            MethodInfo info = null;

            if (!_executionNameToMethodInfo.TryGetValue(executionName, out info))
            {
                foreach (var i in this.MethodInfo)
                {
                    PluginAttribute attribute = Attribute.GetCustomAttribute(i, typeof(PluginAttribute)) as PluginAttribute;

                    if ((attribute != null) &&
                        String.Compare(executionName, attribute.ExecutionName, true) == 0)
                    {
                        info = i;
                        break;
                    }
                }

                _executionNameToMethodInfo[executionName] = info;
            }

            return info;
        }

        protected bool IsExecutionMethodSupported(string execution_name)
        {
            bool result = false;

            // Iterate through all methods, check for
            // a method having a PluginAttribute with
            // the property executionName set to the
            // argument execution_name, indicating the
            // the method is supported on this plugin.
            if (GetMethodInfoByExecutionName(execution_name) != null)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// OSX is tested first. Any OS outside these three returns null, which then appears in the
        /// unsupported-OS message. These lower-case names differ from the TargetPlatformStr text.
        /// </summary>
        public string GetOSPlatformName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "osx";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "windows";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "linux";
            }

            return null;
        }

        /// <summary>
        /// The answer for each name is cached, including false for names with no method. For
        /// example, a method marked Mac|Linux asked about on Windows has no Windows bit, so the
        /// result is false.
        /// </summary>
        public bool IsExecutionNameSupportedOnThisOS(string executionName)
        {
            bool result = false;

            if (!_executionNameToSupportedOnCurrentOS.TryGetValue(executionName, out result))
            {
                PluginAttribute attribute = null;

                // The attribute cache is filled only when a method exists, which is why
                // VerifyExecutionNameRunsOnOperatingSystem falls back to "??" for unknown names.
                if (!_executionNameToMethodAttributes.TryGetValue(executionName, out attribute))
                {
                    var methodInfo = GetMethodInfoByExecutionName(executionName);
                    if (methodInfo != null)
                    {
                        attribute = Attribute.GetCustomAttribute(methodInfo, typeof(PluginAttribute)) as PluginAttribute;
                        _executionNameToMethodAttributes[executionName] = attribute;
                    }
                }

                if (attribute != null)
                {
                    // We have an underlying attribute, determine if supported on this OS.
                    if (IsWindows && (attribute.TargetPlatform & TargetPlatform.Windows) == TargetPlatform.Windows ||
                        IsMac && (attribute.TargetPlatform & TargetPlatform.Mac) == TargetPlatform.Mac ||
                        IsLinux && (attribute.TargetPlatform & TargetPlatform.Linux) == TargetPlatform.Linux)
                    {
                        result = true;
                    }
                }

                _executionNameToSupportedOnCurrentOS[executionName] = result;
            }

            return result;
        }

        /// <summary>
        /// For example, a Linux-only method called on Windows throws "Unable to execute method:x
        /// targeting Linux on operating system:windows". ExecuteMethod rewraps this as a
        /// PluginException.
        /// </summary>
        protected void VerifyExecutionNameRunsOnOperatingSystem(string executionName)
        {
            if (!IsExecutionNameSupportedOnThisOS(executionName))
            {
                string supportedTargets = "??";
                PluginAttribute attribute = null;
                if (_executionNameToMethodAttributes.TryGetValue(executionName, out attribute))
                {
                    if (attribute != null)
                    {
                        supportedTargets = attribute.TargetPlatformStr;
                    }
                }
                throw new UnsupportedTargetOperatingSystemException(
                    $"Unable to execute method:{executionName} targeting {supportedTargets} on operating system:{GetOSPlatformName()}");
            }
        }

        /// <summary>
        /// Remembers the last non-null data context, so a call whose engine supplies none reuses
        /// the previous one.
        /// </summary>
        private IDataContext _lastContext;
        /// <summary>
        /// An unknown execution name returns null without running anything. Any failure not listed
        /// in the catches becomes a PluginException, including a null parameters list, which fails
        /// at Count.
        /// </summary>
        public virtual object ExecuteMethod(string methodName, IEvaluationContext engine, List<object> parameters)
        {
            object result = null;
            List<object> resolvedParameters = null;

            try
            {
                var methodInfo = GetMethodInfoByExecutionName(methodName);

                if (methodInfo != null)
                {
                    List<object> preResolveList = new List<object>();
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        preResolveList.Add(this.OnPreResolveArgument(methodName, i, parameters[i]));
                    }

                    // Arguments are resolved before the OS check, so resolution still runs for a
                    // method that is then rejected.
                    resolvedParameters = engine.ResolveArguments(preResolveList);
                    VerifyExecutionNameRunsOnOperatingSystem(methodName);

                    this.DataContext = engine.DataContext;
                    if (this.DataContext != null)
                    {
                        this._lastContext = this.DataContext;
                    }
                    else
                    {
                        this.DataContext = this._lastContext;
                    }
                    // The token is stored before invoking, so the plugin method can poll
                    // IsCanceled during the call.
                    this.CancelToken = engine.CancelToken;

                    if (resolvedParameters == null || resolvedParameters.Count == 0)
                    {
                        // With no arguments, a null is passed for every declared parameter, so a
                        // method with two parameters receives two nulls.
                        result = methodInfo.Invoke(this, new object[methodInfo.GetParameters().Length]);
                    }
                    else
                    {
                        //
                        // Ensure passed parameter type matches unspecified parameter type of ParameterInfo.
                        //
                        var paramInfos = methodInfo.GetParameters();
                        // Coercion covers only positions that have both a parameter and an
                        // argument. IConvertible values are converted to a non-object parameter
                        // type, so a double 3.0 for an int parameter becomes 3. A value that
                        // cannot convert throws, and the exception is wrapped below.
                        for (int i = 0, mi = Math.Min(paramInfos.Length, resolvedParameters.Count); i < mi; ++i)
                        {
                            if (paramInfos[i].ParameterType != typeof(object) && resolvedParameters[i] is IConvertible)
                            {
                                resolvedParameters[i] = Convert.ChangeType(resolvedParameters[i], paramInfos[i].ParameterType);
                            }
                            else if (paramInfos[i].ParameterType == typeof(object[]))
                            {
                                // Convert typed arrays to object[].
                                if (resolvedParameters[i] is Array && resolvedParameters[i].GetType() != typeof(object[]))
                                {
                                    resolvedParameters[i] = ((Array)resolvedParameters[i]).Cast<object>().ToArray();
                                }
                            }
                        }

                        // Somewhat of a hack. There are functions that are void return and/or have only optional parameters.
                        // This is needed to prevent an exception being thrown by .NET Invoke.
                        for (int i = resolvedParameters.Count; i < methodInfo.GetParameters().Count(); ++i)
                        {
                            resolvedParameters.Add(null);
                        }

                        // Extra arguments are dropped from the end, so four arguments to a
                        // two-parameter method keep only the first two.
                        while (resolvedParameters.Count > methodInfo.GetParameters().Count())
                        {
                            resolvedParameters.RemoveAt(resolvedParameters.Count - 1);
                        }

                        // Reflection wraps exceptions thrown by the method in
                        // TargetInvocationException, which is why the final catch inspects
                        // InnerException.
                        result = methodInfo.Invoke(this, resolvedParameters.ToArray());
                    }
                }
            }
            catch (PluginException)
            {
                throw;
            }
            catch (EvaluationCancelledException)
            {
                throw;
            }
            catch (EventRaisedException)
            {
                throw;
            }
            catch (Exception e)
            {
                // A reflection wrapper around one of the three pass-through types is removed, so
                // the caller sees the original exception.
                if (e.InnerException != null &&
                    (e.InnerException is PluginException || e.InnerException is EvaluationCancelledException || e.InnerException is EventRaisedException))
                {
                    throw e.InnerException;
                }

                // The inner message is preferred because it holds the method's own error rather
                // than the reflection wrapper's text.
                string message = e.Message;
                if (e.InnerException != null)
                {
                    message = e.InnerException.Message;
                }

                // Parameters is null when the failure happened before argument resolution
                // finished.
                throw new PluginException(message)
                {
                    PluginName = this.Name,
                    MethodName = methodName,
                    Parameters = resolvedParameters
                };
            }
            return result;
        }

        /// <summary>
        /// Runs once per raw argument, in index order, before the engine resolves the list. The
        /// default returns the value unchanged; subclasses override it to replace an argument by
        /// its method name and index.
        /// </summary>
        public virtual object OnPreResolveArgument(string methodName, int argumentIndex, object value)
        {
            return value;
        }
    }
}
