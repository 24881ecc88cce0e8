using System;

namespace SoftwareInventoryLib
{
    public class OperatingSystemUtils : IOperatingSystemUtils
    {
        /// <summary>
        /// True for a 32-bit process on a 64-bit system.
        /// </summary>
        public bool IsWow64()
        {
            return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
        }
    }
}
