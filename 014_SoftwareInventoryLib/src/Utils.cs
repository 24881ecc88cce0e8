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
        /// Belongs to the inventory scans; until that work fills it, it throws.
        /// </summary>
        public int VersionNumberCompare(string version1, string version2)
        {
            throw new NotImplementedException();
        }
    }
}
