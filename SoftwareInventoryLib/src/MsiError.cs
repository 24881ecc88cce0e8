namespace SoftwareInventoryLib
{
    /// <summary>
    /// Win32 error codes the Windows Installer enumeration functions return.
    /// </summary>
    public enum MsiError
    {
        ERROR_SUCCESS = 0,
        ERROR_MORE_DATA = 234,
    }
}
