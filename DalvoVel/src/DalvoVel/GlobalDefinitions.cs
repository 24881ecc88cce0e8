namespace DalvoVel
{
    /// <summary>
    /// What a run may repair, set from the startup options.
    /// </summary>
    public static class GlobalDefinitions
    {
        public static RepairOptions repair = RepairOptions.None;
        public static bool HWInventoryEnabled;
        public static bool SWInventoryEnabled;
    }
}
