using Ixbeza.Common;
using Microsoft.Win32;
using System;
using System.Linq;

namespace SoftwareInventoryLib
{
    public class Utils : IUtils
    {
        private readonly ILogService _logger;
        private readonly ISessionManagement _sessionManagement;
        private readonly IRegistryUtils _registryUtils;

        public Utils(ILogService logger, ISessionManagement sessionManagement, IRegistryUtils registryUtils)
        {
            _logger = logger;
            _sessionManagement = sessionManagement;
            _registryUtils = registryUtils;
        }

        /// <summary>
        /// True when some session is active with a user in it.
        /// </summary>
        public bool IsUserLoggedOn()
        {
            return _sessionManagement.EnumerateSessions().Any(s => s.State == WTS_CONNECTSTATE_CLASS.WTSActive && !String.IsNullOrEmpty(s.Username));
        }

        /// <summary>
        /// True when the product type of the installed Windows is a server or domain controller
        /// ("ServerNT", "LanmanNT"); a workstation says "WinNT".
        /// </summary>
        public bool IsWindowsServer()
        {
            var hklm = _registryUtils.OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X64);
            var productOptions = hklm?.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions", false);
            var productType = productOptions?.GetValueString("ProductType", "") ?? "";
            return productType.Equals("ServerNT", StringComparison.OrdinalIgnoreCase) || productType.Equals("LanmanNT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares two dotted versions part by part: numerically where both parts are numbers
        /// ("10.0" is later than "9.12"), else as text without regard to case. A version that runs
        /// out of parts first is the earlier ("1.2" before "1.2.0"); null counts as empty. Above
        /// zero when version1 is the later.
        /// </summary>
        public int VersionNumberCompare(string version1, string version2)
        {
            string[] parts1 = (version1 ?? "").Trim().Split('.');
            string[] parts2 = (version2 ?? "").Trim().Split('.');
            for (int i = 0; i < parts1.Length && i < parts2.Length; i++)
            {
                int result = long.TryParse(parts1[i], out long number1) && long.TryParse(parts2[i], out long number2)
                    ? number1.CompareTo(number2)
                    : string.Compare(parts1[i], parts2[i], StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                {
                    return result;
                }
            }
            return parts1.Length.CompareTo(parts2.Length);
        }
    }
}
