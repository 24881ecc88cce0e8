namespace CtesUsgSvc
{
    /// <summary>
    /// The minutes of use in one hour of the report's day.
    /// </summary>
    public class UsageEntry
    {
        public int hour { get; set; }
        public int minutesInUse { get; set; }
        public UsageEvent lastEvent { get; set; }
    }
}
