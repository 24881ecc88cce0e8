using System;
using System.Collections.Generic;

namespace Ixbeza.PluginCore
{
    /// <summary>
    /// Plugin, method and argument details are set after construction, so any of them can be null
    /// when this is caught.
    /// </summary>
    public class PluginException : Exception
	{
		public PluginException(string message) : base(message)
		{
		}

		/// <summary>
		/// ExecuteMethod fills in these properties before throwing the exception.
		/// </summary>
		public string PluginName { get; set; }
		public string MethodName { get; set; }
		/// <summary>
		/// This holds the resolved and converted arguments; it is null when the failure happens
		/// before argument resolution finishes.
		/// </summary>
		public List<object> Parameters { get; set; }
	}

	/// <summary>
	/// Thrown when a plugin cancels the evaluation, preventing the Studio from throwing an example
	/// </summary>
	public class EvaluationCancelledException : Exception
	{
		/// <summary>
		/// ExecuteMethod rethrows this exception unchanged rather than wrapping it in a
		/// PluginException.
		/// </summary>
		public EvaluationCancelledException(string message ) : base( message)
		{

		}
	}

	

	/// <summary>
	/// Exception is thrown so the calling code can handle how the event should be invoked from existing systems.
	/// Since the callback method cannot be invoked from a plugin execution thread, this method will "fail" returning
	/// id and arg so the calling code can queue the request to the main thread and have the method called from the main thread
	/// </summary>
	public class EventRaisedException : Exception
    {
		public string Id { get; set; }
		public string Arg { get; set; }
		/// <summary>
		/// Message is left at the default; the caller reads Id and Arg to queue the call again on
		/// the main thread.
		/// </summary>
		public EventRaisedException(string id, string arg)
        {
			this.Id = id;
			this.Arg = arg;
        }
    }

    /// <summary>
    /// Thrown when a plugin method is executed whose declared target platforms do not include
    /// the current running operating system.
    /// </summary>
    public class UnsupportedTargetOperatingSystemException : Exception
    {
        /// <summary>
        /// The message names the execution name, the declared platforms and the current system
        /// name.
        /// </summary>
        public UnsupportedTargetOperatingSystemException(string message) : base(message)
        {
        }
    }
}
