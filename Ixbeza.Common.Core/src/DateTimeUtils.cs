using Ixbeza.Common;
using System;
using System.Globalization;

namespace Ixbeza.Common
{
    /// <summary>
    /// This class holds methods that manage date and time.
    /// </summary>
    public class DateTimeUtils : IDateTimeUtils
    {
        /// <summary>
        /// Gets the global time in UTC.
        /// Example of general time stamp to log: 2013-01-27T01:10:21.9559149Z.
        /// </summary>
        public DateTime CurrentTimeUtc
        {
            get
            {
                // Kind is Utc, which matches the trailing Z in the stamp format.
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Gets the local time.
        /// </summary>
        public DateTime CurrentTimeLocal
        {
            get
            {
                // Kind is Local; formatting this value still yields a trailing Z.
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Useful static string for date time format using ISO8601.
        /// </summary>
        public static String _timeformatString = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff'Z'";

        /// <summary>
        /// Gets the date time iso 8601 in format: YYYY-MM-DDTHH:mm:ss.fffffffZ
        /// </summary>
        /// <param name="date_time">The date time to format.</param>
        /// <returns></returns>
        public string GetDateTimeIso8601(DateTime date_time)
        {
            // The en-us culture is looked up on each call and keeps the Gregorian calendar, so
            // digits and year do not shift with the thread culture.
            return this.GetDateTimeIso8601(date_time, CultureInfo.GetCultureInfo("en-us"));
        }

        /// <summary>
        /// Gets the date time iso 8601 in format: YYYY-MM-DDTHH:mm:ss.fffffffZ
        /// </summary>
        /// <param name="date_time">The date time to format.</param>
        /// <param name="ci">The culture information necessary to do the formatting</param>
        /// <returns></returns>
        public string GetDateTimeIso8601(DateTime date_time, System.Globalization.CultureInfo ci)
        {
            // The 'Z' is a quoted literal, so it is appended whatever the Kind of date_time; a
            // local or unspecified value is printed unchanged and still ends in Z. The quoted
            // separators stay fixed for any culture.
            return date_time.ToString(_timeformatString, ci);
        }
    }
}
