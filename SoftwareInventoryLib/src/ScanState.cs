namespace SoftwareInventoryLib
{
    /// <summary>
    /// Scan state kept in the registry as LastScanState; a value that does not parse is Invalid.
    /// </summary>
    public enum ScanState
    {
        Invalid,
        Idle,
        Stopped,
        FullScan,
        ChangeScan
    }
}
