namespace SoftwareInventoryLib
{
    /// <summary>
    /// A service's start type, with the service control manager's values (SERVICE_BOOT_START ... SERVICE_DISABLED).
    /// </summary>
    public enum ServiceStartType
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }
}
