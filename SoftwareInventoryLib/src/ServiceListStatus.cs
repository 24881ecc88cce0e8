namespace SoftwareInventoryLib
{
    /// <summary>
    /// Whether the cached service list is filled.
    /// </summary>
    public enum ServiceListStatus
    {
        Clear,
        Complete
    }
}
