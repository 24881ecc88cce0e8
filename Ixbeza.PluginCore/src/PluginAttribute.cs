/*
 * Marks a plugin method as callable under an execution name and records the operating systems it
 * may run on. PluginBase reads these attributes by reflection to map execution names to methods,
 * to check the running OS, and to build its error message.
 */
using System;
using System.Text;
using System.Linq;

namespace Ixbeza.PluginCore
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class PluginAttribute : Attribute
    {
        public string ExecutionName { get; set; }
        public TargetPlatform TargetPlatform { get; set; }

        /// <summary>
        /// Lists the set flags in the fixed order Windows, OSX, Linux. For example, Windows|Linux
        /// gives "Windows, Linux", CrossPlatform gives all three, and a value with no flags gives
        /// an empty string.
        /// </summary>
        public string TargetPlatformStr
        {
            get
            {
                StringBuilder builder = new StringBuilder();

                if ((this.TargetPlatform & TargetPlatform.Windows) == TargetPlatform.Windows)
                {
                    builder.Append("Windows");
                }

                if ((this.TargetPlatform & TargetPlatform.Mac) == TargetPlatform.Mac)
                {
                    // A separator is added only when an earlier platform was written, so the text
                    // never starts with a comma.
                    if (builder.Length > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append("OSX");
                }

                if ((this.TargetPlatform & TargetPlatform.Linux) == TargetPlatform.Linux)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append("Linux");
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// The default equals CrossPlatform, so naming no platform allows the method on every OS.
        /// </summary>
        public PluginAttribute(
            string executionName,
            TargetPlatform targetPlatform =
                TargetPlatform.Windows |
                TargetPlatform.Mac |
                TargetPlatform.Linux)
        {
            ExecutionName = executionName;
            TargetPlatform = targetPlatform;
        }
    }
}
