namespace SoftwareInventoryLib
{
    /// <summary>
    /// Windows Installer's MSIINSTALLCONTEXT (msi.h): the installation contexts to enumerate.
    /// </summary>
    public enum MSIINSTALLCONTEXT
    {
        MSIINSTALLCONTEXT_ALL = 7,
    }
}
