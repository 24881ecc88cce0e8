namespace SoftwareInventoryLib
{
    /// <summary>
    /// Which services the service scan lists.
    /// </summary>
    public enum IncludeServiceTypes
    {
        AllServices,
        ExcludeDrivers
    }
}
