using System;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The Windows Installer calls of msi.dll. Belongs to the inventory scans; until that work
    /// fills them, they throw.
    /// </summary>
    public class WindowsInstallerApi : IWindowsInstallerApi
    {
        public MsiError MsiEnumComponentsEx(string userSid, MSIINSTALLCONTEXT context, uint index, out string componentCode, out MSIINSTALLCONTEXT installedContext, out string sid)
        {
            throw new NotImplementedException();
        }

        public MsiError MsiEnumClientsEx(string componentCode, string userSid, MSIINSTALLCONTEXT context, uint productIndex, out string productCode, out MSIINSTALLCONTEXT installedContext, out string sid)
        {
            throw new NotImplementedException();
        }

        public INSTALLSTATE MsiGetComponentPathEx(string productCode, string componentCode, string userSid, MSIINSTALLCONTEXT context, out string path)
        {
            throw new NotImplementedException();
        }
    }
}
