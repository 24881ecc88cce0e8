using System;
using System.Text;

namespace Ixbeza.PluginCore
{
	/// <summary>
	/// method attribute for indicating execution name of function
	/// and method is a plugin method support for simulations, asset management, and visualisation
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
	public class PluginAttribute : Attribute
	{
		/// <summary>
		/// Modelling studio calls methods with this name instead of method's name using reflection
		/// </summary>
		public string ExecutionName { get; set; }

		/// <summary>
		/// Defines valid operating systems that the plugin must be run on. 
		/// Defaults to Windows, Mac, Linux
		/// </summary>
		public TargetPlatform TargetPlatform { get; set; }

		/// <summary>
		/// Gets the string representation of the Target Platform enum
		/// </summary>
		public string TargetPlatformStr
		{
			// Names are listed in a fixed order with ", " between them, so Windows | Linux gives
			// "Windows, Linux" and zero gives an empty string.
			get
			{
				StringBuilder sb = new StringBuilder();
				if ((this.TargetPlatform & TargetPlatform.Windows) == TargetPlatform.Windows)
				{
					sb.Append("Windows");
				}
				if ((this.TargetPlatform & TargetPlatform.Mac) == TargetPlatform.Mac)
				{
					if (sb.Length > 0) { sb.Append(", "); }
					// The Mac flag is written as "OSX", which matches what GetOSPlatformName
					// returns for that system.
					sb.Append("OSX");
				}
				if ((this.TargetPlatform & TargetPlatform.Linux) == TargetPlatform.Linux)
				{
					if (sb.Length > 0) { sb.Append(", "); }
					sb.Append("Linux");
				}
				return sb.ToString();
			}
		}


		/// <summary>
		/// defines the name that the modelling studio uses to execute this method
		/// </summary>
		public PluginAttribute(string executionName, TargetPlatform targetPlatform = TargetPlatform.Windows | TargetPlatform.Mac | TargetPlatform.Linux)
        {
			// No check is made here, so a null or duplicate execution name is stored as given.
			this.ExecutionName = executionName;
			// Leaving out the platform argument means all three systems are supported.
			this.TargetPlatform = targetPlatform;
		}

	}
}
