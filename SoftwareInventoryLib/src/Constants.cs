using System;
using System.IO;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The service's version and its folder layout under the machine-wide application data folder.
    /// </summary>
    public static class Constants
    {
        private static readonly string _sngpath = @"CTES\Components\SNG\";

        private static string _componentPath = String.Empty;

        /// <summary>
        /// Version of the entry assembly, e.g. "1.2.3.4"; falls back to the calling assembly when
        /// there is no entry assembly.
        /// </summary>
        public static string AssemblyVersion
        {
            get
            {
                var asm = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetCallingAssembly();
                return asm.GetName().Version.ToString();
            }
        }

        public static string ComponentPath
        {
            get
            {
                // Resolved on first use and cached.
                if (String.IsNullOrEmpty(_componentPath))
                {
                    _componentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _sngpath);
                }
                return _componentPath;
            }
        }

        public static string ComponentPolicyPath
        {
            get { return Path.Combine(ComponentPath, "policy_configuration.json"); }
        }

        public static string TempPath
        {
            get { return Path.Combine(ComponentPath, "Temp"); }
        }

        public static string OutboxPath
        {
            get { return Path.Combine(ComponentPath, "Outbox"); }
        }

        /// <summary>
        /// The 64-bit Program Files folder, also from a 32-bit process.
        /// </summary>
        public static string GetProgramFilesPath()
        {
            return Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        public static string GetProgramFilesPathx86()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        }

        /// <summary>
        /// The machine-wide application data folder (ProgramData).
        /// </summary>
        public static string GetAppdataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }
    }
}
