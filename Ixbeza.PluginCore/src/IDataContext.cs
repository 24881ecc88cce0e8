/*
 * Declares the contract between a plugin host and its plugins. A plugin lists its callable
 * execution names and runs one by name. For each call it receives an evaluation context, which
 * resolves raw arguments and supplies a named data store and a cancellation token. The enums
 * record which operating systems a method targets and name outcomes of a signature comparison.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Ixbeza.PluginCore
{
    public interface IDataContext
    {
        object get(string name, string storeName = "");
        void set(string name, object value, string storeName = "");
        string triggerId { get; }
    }

    public interface IEvaluationContext
    {
        object ResolveArgument(object parameter);
        List<object> ResolveArguments(List<object> arguments);

        IDataContext DataContext { get; }
        CancellationToken CancelToken { get; }
    }

    public interface IPlugin
    {
        string Name { get; }
        ICollection<MethodInfo> MethodInfo { get; }
        HashSet<string> ExecutionNames { get; }
        /// <summary>
        /// PluginBase resolves parameters through engine before invoking, so callers pass them
        /// unresolved.
        /// </summary>
        object ExecuteMethod(string executionName, IEvaluationContext engine, List<object> parameters);
        bool Initialize(string componentPath);
        string GetOSPlatformName();
        bool IsCanceled { get; }
    }

    /// <summary>
    /// Flags, so values combine; each single-system member must stay a distinct power of two for
    /// the mask tests in PluginAttribute and PluginBase. CrossPlatform names all three.
    /// </summary>
    [Flags]
    public enum TargetPlatform
    {
        Windows = 1,
        Mac = 2,
        Linux = 4,
        CrossPlatform = Windows | Mac | Linux
    }
    public enum MethodSignature
    {
        Invalid,
        Valid,
        ParameterNameMismatch,
        ParameterTypeMismatch,
        InvalidNumberOfParams,
        MismatchedReturnType,
    }
}
