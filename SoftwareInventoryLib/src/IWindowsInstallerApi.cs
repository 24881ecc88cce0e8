/*
 * Declares wrappers over Windows Installer functions: enumerating components by index, enumerating
 * each component's client products by index, and getting a component's path for a product. The
 * enumerations return MsiError and also report the installed context and SID. The path lookup
 * returns an INSTALLSTATE.
 */
namespace SoftwareInventoryLib
{
    public interface IWindowsInstallerApi
    {
        MsiError MsiEnumComponentsEx(string userSid, MSIINSTALLCONTEXT context, uint index, out string componentCode, out MSIINSTALLCONTEXT installedContext, out string sid);
        MsiError MsiEnumClientsEx(string componentCode, string userSid, MSIINSTALLCONTEXT context, uint productIndex, out string productCode, out MSIINSTALLCONTEXT installedContext, out string sid);
        INSTALLSTATE MsiGetComponentPathEx(string productCode, string componentCode, string userSid, MSIINSTALLCONTEXT context, out string path);
    }
}
