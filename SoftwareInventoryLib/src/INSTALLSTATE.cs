namespace SoftwareInventoryLib
{
    /// <summary>
    /// Windows Installer's INSTALLSTATE (msi.h): where a component is installed.
    /// </summary>
    public enum INSTALLSTATE
    {
        INSTALLSTATE_LOCAL = 3,
    }
}
