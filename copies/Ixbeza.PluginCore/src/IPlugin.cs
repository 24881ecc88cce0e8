using System.Collections.Generic;
using System.Reflection;

namespace Ixbeza.PluginCore
{
    // Represents expected return types following the signature validation.
    // Not all values are relevant to this call, but are needed for type from dlllib.
    public enum MethodSignature
    {
        /// <summary>
        /// Invalid is the zero value, so an unset MethodSignature reads as Invalid.
        /// </summary>
        Invalid,
        Valid,
        ParameterNameMismatch,
        ParameterTypeMismatch,
        InvalidNumberOfParams,
        MismatchedReturnType
    }

    /// <summary>
    /// PluginBase runs the platform check only for methods it finds by execution name; an unknown
    /// name returns null and is not reported as an error.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// Name of the plugin (do not include the ".dll" extension)
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Returns the collection of MethodInfo objects from the plugin.
        /// </summary>
        System.Collections.Generic.ICollection<MethodInfo> MethodInfo { get; }

        /// <summary>
        /// Returns the set of available execution names from the plugin - Note that there
        /// could be "duplicates" if someone mistakenly put a dupe on multiple attributes.  It
        /// should be assumed that Execution Names are case INsensitive - even though this collection
        /// will contain dupes based upon case, for simplicity this collection should be treated
        /// as though it has unique case insensitive strings.
        /// </summary>
        HashSet<string> ExecutionNames { get; }

        /// <summary>
        /// Executes the particular logic according to the function name.
        /// </summary>
        /// <param name="executionName">Execution Name corresponding to the method to invoke. The Method name and Execution
        /// may not be the same (such as when using spaces or just to have a human friendly name vs some unique generated GUID name).
        /// </param>
        /// <parameter name="engine">compute evaluation engine</parameter> 
        /// <paramref name="parameters"/> List of object parameters for the target method
        /// <returns>Returns the return object (of some type).  Plugins should try to return strings whenever possible (not raw objects)</returns> 
        object ExecuteMethod(string executionName, IEvaluationContext engine, List<object> parameters);

        /// <summary>
        /// Plugins implement this method to do plugin initialization. The studio will invoke this method once per session upon starting modeling studio.
        /// The caller will parse responses based on an 'ErrorContainer first tag" that wraps the response in a special container
        /// </summary>
        /// <parameter name="componentPath">Path to the modeling studio components, where a plugin can find additional dependencies and run-time environment</parameter>
        /// <returns>true if initialization succeeds, false if plugin initialization unsuccessful</returns>
        bool Initialize(string componentPath);

        /// <summary>
        /// Returns the current OS running the plugin execution.
        /// For Mac: "osx"
        /// For Windows: "windows"
        /// For Linux: "linux"
        /// For Unsupported Platform: null
        /// </summary>
        string GetOSPlatformName();

        /// <summary>
        /// Returns true if a cancel request is made through a cancellation token
        /// </summary>
        bool IsCanceled { get; }
    }
}
