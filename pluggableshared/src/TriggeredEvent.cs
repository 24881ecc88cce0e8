/*
 * A record of a fired trigger, holding its Id, its argument text and the UTC time the object was
 * created.
 */
using System;

namespace pluggableshared
{
    public class TriggeredEvent
    {
        public TriggeredEvent()
        {
            this.Timestamp = DateTime.UtcNow;
        }

        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Trigger Id
        /// </summary>
        public string Id { get; set; }

        public string Arg { get; set; }
    }
}
