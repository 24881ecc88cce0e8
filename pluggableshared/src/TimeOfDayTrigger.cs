/*
 * Declares a named time-of-day trigger as an interface with a plain settable implementation.
 */
using System;

namespace pluggableshared
{
    public interface ITimeOfDayTrigger
    {
        string Name { get; set; }
        DateTime TimeOfDay { get; set; }
    }

    public class TimeOfDayTrigger : ITimeOfDayTrigger
    {
        public string Name { get; set; }
        public DateTime TimeOfDay { get; set; }
    }
}
