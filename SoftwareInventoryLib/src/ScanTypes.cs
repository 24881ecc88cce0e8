namespace SoftwareInventoryLib
{
    /// <summary>
    /// The scan that is due, or None.
    /// </summary>
    public enum ScanTypes
    {
        None,
        Full,
        Change
    }
}
