namespace SoftwareInventoryLib
{
    /// <summary>
    /// The session changes OnSessionChange hands to the usage monitor.
    /// </summary>
    public enum AppUsageEvent
    {
        SessionLogon,
        SessionLogoff,
        SessionRemoteConnect,
        SessionRemoteDisconnect,
        SessionLocked,
        SessionUnlocked
    }
}
