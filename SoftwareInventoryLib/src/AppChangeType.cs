namespace SoftwareInventoryLib
{
    /// <summary>
    /// What a policy or version check found; ServiceInit combines two checks by the larger value, so the order matters.
    /// </summary>
    public enum AppChangeType
    {
        None,
        OtherChange,
        ForceFullscanChange
    }
}
