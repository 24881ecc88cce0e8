using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixbeza.PluginCore
{
    /// <summary>
    /// The lookup caches below are keyed by the exact execution name string, not
    /// case-insensitively. Two spellings that differ only in case each get their own entry, even
    /// though the search behind them ignores case.
    /// </summary>
    public abstract class PluginBase : IPlugin
    {
        /// <summary>
        /// Caches whether or not this is running on Windows OS
        /// </summary>
        private bool? _isWindows = null;

        /// <summary>
        /// Caches whether or not this is running on Mac OS
        /// </summary>
        private bool? _isMac = null;

        /// <summary>
        /// Caches whether or not this is running on Linux OS
        /// </summary>
        private bool? _isLinux = null;

        /// <summary>
        /// Identifies the associated data context when this plugin is executed
        /// <see cref="IDataContext"/>
        /// </summary>
        private IDataContext _lastContext = null;

        /// <summary>
        /// Plugin name displayed in modelling studio
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// <see cref="_executionNameToMethodAttributes"/>
        /// </summary>
		internal Dictionary<string, PluginAttribute> _executionNameToMethodAttributes = new Dictionary<string, PluginAttribute>();

        /// <summary>
        /// <see cref="_executionNameToSupportedOnCurrentOS"/>
        /// </summary>
		internal Dictionary<string, bool> _executionNameToSupportedOnCurrentOS = new Dictionary<string, bool>();

        /// <summary>
        /// <see cref="_executionNameToMethodInfo"/>
        /// </summary>
		internal Dictionary<string, MethodInfo> _executionNameToMethodInfo = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Plugin initialization function used to import dependencies from the root plugin directory of the Studio
        /// </summary>
        /// <param name="componentPath">The parent directory of the modelling studio which includes important tools such as GIS library</param>
        public abstract bool Initialize(string componentPath);

        /// <summary>
        /// Returns true if the current plugin is being loaded on Windows, false if not.
        /// </summary>
        private bool IsWindows
        {
			get
			{
                // The platform is looked up once per instance, and later reads reuse the stored
                // result.
                if (!_isWindows.HasValue)
                {
                    _isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
                }
                return _isWindows.Value;
            }
		}

        /// <summary>
        /// Returns true if the current plugin is being loaded on Linux, false if not.
        /// </summary>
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

        /// <summary>
        /// Returns true if the current plugin is being loaded on Mac, false if not.
        /// </summary>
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
		/// Callers specify this property prior to performing method execution allowing handling of data contextual
		/// symbious with a specific calling context.  This filters environmental if-statement code and permits
		/// concentration on the core function itself.
		/// </summary>
		public IDataContext DataContext { get; set; }

		/// <summary>
		/// Provides an explicit method for determining whether a request to cancel execution is made through
		/// a cancel token.
		/// </summary>
		public CancellationToken CancelToken { get; private set; }

		/// <summary>
		/// Returns true if a cancel request is made through a cancellation token
		/// </summary>
		public bool IsCanceled
        {
			get
			{
				return this.CancelToken.IsCancellationRequested;
			}
        }

		/// <summary>
		/// Returns a collection of 'BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public' MethodInfo objects
		/// For each method on the class 
		/// </summary>
		public ICollection<MethodInfo> MethodInfo
		{
			get
			{
				Type type = GetType();
				// DeclaredOnly means public methods inherited from a base class of the plugin are
				// never listed or callable.
				MethodInfo[] methodDescendantInfoList = type.GetMethods( BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public);
				ICollection<MethodInfo> methodInfoList = new List<MethodInfo>(methodDescendantInfoList);
				return methodInfoList;
			}
		}

		/// <summary>
		/// Returns the full set of execution names from methods on the plugin that have PluginAttributes applied
		/// </summary>
		public HashSet<string> ExecutionNames
		{
			get
			{
				// This set is case-sensitive, so "Run" and "run" both appear even though lookup
				// treats them as one name.
				HashSet<string> executionNames = new HashSet<string>();
				// Iterate over each of the methods and using reflection get the ExecutionName property
				// of the PluginAttribute
				foreach (MethodInfo methodInfo in this.MethodInfo)
				{
					PluginAttribute pa = null;
					try
					{
						// GetCustomAttribute throws when a method carries more than one
						// PluginAttribute; the empty catch skips such a method without reporting
						// it.
						pa = Attribute.GetCustomAttribute(methodInfo, typeof(PluginAttribute)) as PluginAttribute;
						if (pa != null)
						{
							executionNames.Add(pa.ExecutionName);
						}
					}
					catch { }
				}

				return executionNames;
			}
		}

		/// <summary>
		/// Checks if a given method corresponds to a valid method name from this plugin
		/// </summary>
		/// <param name="methodName">name of cpp function</param>
		private List<MethodInfo> GetMethodInfoByMethodName(string methodName)
        {
			// Method names are compared ignoring case, so overloads and case variants are all
			// returned.
			List<MethodInfo> foundMethodInfos = new List<MethodInfo>();
			foreach(MethodInfo methodInfo in this.MethodInfo)
            {
				//returns a positive integer, 0, or a negative integer depending on whether c1 is greater than c2, they are equal, or c1 is less than c2
				if (String.Compare(methodInfo.Name, methodName, true) == 0)
				{
					foundMethodInfos.Add(methodInfo);
                }
            }

			return foundMethodInfos;
        }

		private MethodInfo GetMethodInfoByExecutionName(string executionName)
		{
			MethodInfo methodInfoRet = null;

			// Misses are cached as null, so an unknown name is searched only once and then stays
			// unknown.
			if (!this._executionNameToMethodInfo.TryGetValue(executionName, out methodInfoRet))
			{
				foreach (MethodInfo methodInfo in this.MethodInfo)
				{
					// The first declared method whose execution name matches ignoring case wins,
					// and the search stops there.
					PluginAttribute pa = Attribute.GetCustomAttribute(methodInfo, typeof(PluginAttribute)) as PluginAttribute;

                    if (pa != null)
					{
						if (String.Compare(executionName, pa.ExecutionName, true) == 0)
						{
							methodInfoRet = methodInfo;
							break;
						}
					}
				}

				// The result is cached under the name as passed in, so a different casing does a
				// fresh search.
				this._executionNameToMethodInfo[executionName] = methodInfoRet;
			}
			return methodInfoRet;
		}

		/// <summary>
		/// Verifies that the method provided is an executionName to a defined Method - this also indicates if the method is
		/// supported on the current operating system.  If an execution name of a method exists, it is assumed that it
		/// was appropriately advertised as a supported method for the given operating system
		/// </summary>
		/// <param name="executionName"></param>
		protected bool IsExecutionMethodSupported(string execution_name)
		{
			bool methodFound = false;
			// first find the method info names based on method names with attributes with the given values.
			MethodInfo methodInfo = this.GetMethodInfoByExecutionName(execution_name);

			if (methodInfo != null)
			{
				methodFound = true;
			}

			return methodFound;
		}


		/// <summary>
		/// Helper method for determining the current OS
		/// </summary>
		public string GetOSPlatformName()
		{
			// Mac is checked first; a system matching none of the three returns null.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "osx";
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "windows";
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "linux";
			else return null;
		}

		/// <summary>
		/// Wraps the call of findMethodForExecutionName and then finds the attribute on that 
		/// method.
		/// False will be returned if no attribute is found or if a PluginAttribute is not bound to this method
		/// </summary>
		/// <param name="executionName"></param>
		public bool IsExecutionNameSupportedOnThisOS(string executionName)
		{
			bool isSupportedOnCurrentOS = false;
			// Both the result and the attribute are cached per name, so the platform check runs
			// only once for each name.
			if (!this._executionNameToSupportedOnCurrentOS.TryGetValue(executionName, out isSupportedOnCurrentOS))
			{
				PluginAttribute pa = null;
				if (!this._executionNameToMethodAttributes.TryGetValue(executionName, out pa))
				{
					MethodInfo methodInfo = this.GetMethodInfoByExecutionName(executionName);
					if (methodInfo != null)
					{
						pa = Attribute.GetCustomAttribute(methodInfo, typeof(PluginAttribute)) as PluginAttribute;
						// The attribute is only cached when a method was found, so an unknown name
						// leaves no attribute entry and its error shows "??".
						this._executionNameToMethodAttributes[executionName] = pa;
					}
				}

				if (pa != null)
				{
					// A method is supported when any flag it declares matches the current system;
					// an attribute with no flags is never supported.
					if ((IsWindows && (pa.TargetPlatform & TargetPlatform.Windows) == TargetPlatform.Windows) ||
						(IsMac && (pa.TargetPlatform & TargetPlatform.Mac) == TargetPlatform.Mac) ||
						(IsLinux && (pa.TargetPlatform & TargetPlatform.Linux) == TargetPlatform.Linux))
					{
						isSupportedOnCurrentOS = true;
					}
				}
				this._executionNameToSupportedOnCurrentOS[executionName] = isSupportedOnCurrentOS;
			}

			return isSupportedOnCurrentOS;
		}


		/// <summary>
		/// Verifies that an execution name of a method supports the operating systems by calling 
		/// </summary>
		/// <param name="methodName"></param>
		protected void VerifyExecutionNameRunsOnOperatingSystem(string executionName)
		{
			// Check Attribute
			bool supportedOSforExecutionName = this.IsExecutionNameSupportedOnThisOS(executionName);

			// Throw an exception if the current OS is not supported.
			if (supportedOSforExecutionName == false)
			{
                // "??" stands for the platform list when no attribute was cached for this name.
                string targetPlatformStr = "??";
                PluginAttribute pa = null;
				if (this._executionNameToMethodAttributes.TryGetValue(executionName, out pa))
				{
					if (pa != null)
					{
						targetPlatformStr = pa.TargetPlatformStr;
					}
				}
				
				throw new UnsupportedTargetOperatingSystemException($"Unable to execute method:{executionName} targeting {targetPlatformStr} on operating system:{this.GetOSPlatformName()}");
			}
		}

		/// <param name="methodName"></param>
		/// <param name="parameters"></param>
		public virtual object ExecuteMethod(string methodName, IEvaluationContext engine, System.Collections.Generic.List<object> parameters)
		{
			object retVal = null;
			List<object> arguments = null;
			try
			{
				// An unknown execution name is not an error here: nothing is invoked and null is
				// returned.
				MethodInfo methodInfo = this.GetMethodInfoByExecutionName(methodName);
				
				// Invoke the method with the associated reflection object
				if (methodInfo != null)
				{

					List <object> baseArguments = new List<object>();
					// A null parameters list throws here and is reported as a PluginException with
					// null Parameters.
					for (int i=0; i<parameters.Count; i++)
                    {
						// Each raw value goes through the override hook by position before the
						// engine resolves it.
						baseArguments.Add(this.OnPreResolveArgument( methodName,  i, parameters[i]));
					}
					
					
					// This may result in Mapping TABLE lookups so the same psuedo string constants can be used consistently
					// the legacy code converted simple constants into the base constant value (a string)
					arguments = engine.ResolveArguments( baseArguments);
					
					// The DataContext is allocated immediately upon invocation in the Studio and stored on the IPlugin
					// Invoking code is responsible for pushing current data context as part of the method invocation
					this.VerifyExecutionNameRunsOnOperatingSystem(methodName);
                    this.DataContext = engine.DataContext;
					// A null context from the engine falls back to the last non-null one, so a
					// plugin keeps its previous context.
					if (this.DataContext != null)
					{
						this._lastContext = this.DataContext;
					}
					else
					{
						this.DataContext = this._lastContext;
					}
					this.CancelToken = engine.CancelToken;

					if (arguments == null || arguments.Count == 0)
					{
						retVal = methodInfo.Invoke(this, new object[methodInfo.GetParameters().Length]);
					}
					else
					{
						// If the static type cannot cast to the expected type, but can be converted to the type, 
						// convert it to the expected type.
						ParameterInfo[] parameterInfos = methodInfo.GetParameters();

						// Only positions present in both lists are converted; extras are trimmed
						// and missing ones padded below.
						for (int i = 0, count = Math.Min(parameterInfos.Length, arguments.Count); i < count; i++)
						{
							// IConvertible values such as strings and numbers are changed to the
							// declared parameter type, so "3" becomes 3 for an int parameter. A
							// value that cannot be parsed throws and is reported as a
							// PluginException.
							if ((parameterInfos[i].ParameterType != typeof(object)) && (arguments[i] is IConvertible))
							{
								arguments[i] = Convert.ChangeType(arguments[i], parameterInfos[i].ParameterType);
							}
                            else if(parameterInfos[i].ParameterType == typeof(object[]) && 
							    arguments[i] is Array && arguments[i].GetType() != typeof(object[]))
                            {
								// object[] isn't a supported type - unless we specifically define
								// a different array argument type (like string[] or int[]).
								// anything other than one of the common built in types (like int, string, decimal, etc)
								// needs to be cast into an object (object[]). 
								arguments[i] = ((Array)arguments[i]).Cast<object>().ToArray();
							}
						}

						// Missing trailing arguments are passed as null, which Invoke rejects for
						// value-type parameters.
						while (methodInfo.GetParameters().Count() > arguments.Count)
						{
							arguments.Add(null);
						}

						// Surplus arguments are dropped from the end so the count matches the
						// signature exactly.
						while (arguments.Count > methodInfo.GetParameters().Count())
						{
							arguments.RemoveAt(arguments.Count - 1);
						}

						retVal = methodInfo.Invoke(this, arguments.ToArray());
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
			catch ( EventRaisedException )
            {
				throw;
            }
			catch (Exception ex)
			{
				// Invoke wraps exceptions thrown by the method itself, so these three kinds are
				// unwrapped and rethrown to keep their meaning for the caller.
				if ((ex.InnerException is PluginException) || (ex.InnerException is EvaluationCancelledException) ||
				    (ex.InnerException is EventRaisedException))
				{
					throw ex.InnerException;
				}
				else
				{
					// The inner message is preferred because an exception from Invoke usually only
					// says that the target threw.
					string innerMessage = ex.Message;
					if (ex.InnerException != null)
					{
						innerMessage = ex.InnerException.Message;
					}


					PluginException pluginEx = new PluginException(innerMessage);
					pluginEx.PluginName = Name;
					pluginEx.MethodName = methodName;
					pluginEx.Parameters = arguments;
					throw pluginEx;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Called once per raw argument before engine resolution; argumentIndex is the position in
		/// the caller's list.
		/// </summary>
		public virtual object OnPreResolveArgument(string methodName, int argumentIndex, object value)
        {
			// For most implementations - we don't care and will just return the value provided
			// A plugin can override this method to do special pre-processing to the value (like guard against a null)
			return value;
        }

	}
}
