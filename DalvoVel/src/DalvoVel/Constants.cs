/*
 * Holds the repair selection flags and the option names used as dictionary keys; RepairSccmClient
 * looks up the Lanman and SitecodeCheck names in its options and treats an absent name as off.
 */
using System;

namespace DalvoVel
{
    /// <summary>
    /// Each member is its own bit, so choices combine with |; for example Registry | WMI is 0x05,
    /// and None (0) selects nothing.
    /// </summary>
    [Flags]
    public enum RepairOptions
    {
        None = 0x00,
        Registry = 0x01,
        Services = 0x02,
        WMI = 0x04,
        SWInventory = 0x08,
        HWInventory = 0x10,
        AdminShare = 0x20
    };

    public static class Constants
    {
        // Startup Options Are Case Sensitive
        public static class StartupOptions
        {
            public const string Admin = "admin";
            public const string Repair = "repair";
            public const string Reinstall = "reinstall";
            public const string Lanman = "lanman";
            public const string HardwareInventoy = "hwinventory";
            public const string SoftwareInventory = "swinventory";
            public const string DomainCheck = "domain";
            public const string ManagementEndpointCheck = "mgmtendpoint";
            public const string SitecodeCheck = "sitecode";
            public const string SilentMode = "silent";
            public const string DisplayHelp = "help";
        }
    }
}
