/*
 * Declares scanning Windows Installer data into a payload, passing a SignInfo cache by reference.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IWindowsInstallerScanner
    {
        bool ScanWindowsInstaller(IApplicationPayload payload, ref Dictionary<string, SignInfo> cache);
    }
}
