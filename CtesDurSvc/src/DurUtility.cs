/*
 * Rewrites timestamps whose UTC offset has no colon, such as +0530, into the colon form that ISO
 * 8601 parsers accept. Both methods take the leading date, or date and time, with a regex and
 * treat the rest of the string as the offset. They then insert a colon after the offset's two hour
 * digits. Neither method throws: any exception, including on null input, and any remainder that
 * matches no case yield an empty string.
 */
using System;
using System.Text.RegularExpressions;

namespace CtesDurSvc
{
    public class DurUtility
    {
        /// <summary>
        /// Converts a custom date time string in the proper DateTime format.
        /// (ex: converts "2016-07-27T14:50:48-0000" to "2016-07-27T14:50:48+00:00" or
        /// (ex: converts "2016-07-27T14:50:48-0100" to "2016-07-27T14:50:48-01:00"). 
        /// </summary>
        public static string ConvertFromCustomDateTime(string customDateTime)
        {
            var convertedDateTime = "";

            try
            {
                // day portion
                Regex p = new Regex(@"(\d+-\d+-\d+T\d{2}:\d{2}:\d{2})");
                // Substring below removes dayPortion.Length characters from the start of the
                // input, so when nothing matches, Value is empty and the whole input is treated as
                // the offset.
                string dayPortion = p.Match(customDateTime).Value;

                // time portion
                var timePortion = customDateTime.Substring(dayPortion.Length);
                // Example: "2016-07-27T14:50:48+0530" gives the remainder "+0530", then "0530",
                // then "05:30", and returns "2016-07-27T14:50:48+05:30".
                if (timePortion.StartsWith("+"))
                {
                    timePortion = timePortion.Substring(1).Replace("+", "");
                    // Insert at index 2 throws when fewer than two characters remain, as with
                    // "+5", and the catch then returns an empty string.
                    timePortion = timePortion.Insert(2, ":");

                    convertedDateTime = dayPortion + "+" + timePortion;
                }
                else if (timePortion.StartsWith("-"))
                {
                    timePortion = timePortion.Substring(1).Replace("-", "");
                    timePortion = timePortion.Insert(2, ":");

                    convertedDateTime = dayPortion + "-" + timePortion;
                }
                else if (timePortion.StartsWith("0000"))
                {
                    // An unsigned offset such as "2016-07-27T14:50:480000" becomes +00:00; a Z
                    // suffix or a bare date-time matches no case and returns an empty string.
                    convertedDateTime = dayPortion + "+00:00";
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return convertedDateTime;
        }

        /// <summary>
        /// Converts a custom date string in the proper Date format.
        /// (ex: converts "2016-08-05+0000" to "2016-08-05+00:00").
        /// </summary>
        public static string ConvertFromCustomDate(string customDate)
        {
            var convertedDateTime = "";

            try
            {
                // day portion
                Regex p = new Regex(@"(\d+-\d+-\d{2})");
                Match match = p.Match(customDate);
                // Unlike the date-time version, a failed match returns early instead of treating
                // the whole input as the offset.
                if (!match.Success)
                {
                    return "";
                }
                string dayPortion = match.Value;

                // time portion
                var timePortion = customDate.Substring(dayPortion.Length);
                // Example: "2016-08-05-0300" splits into "2016-08-05" and "-0300" and becomes
                // "2016-08-05-03:00".
                if (timePortion.StartsWith("+"))
                {
                    timePortion = timePortion.Substring(1).Replace("+", "");
                    timePortion = timePortion.Insert(2, ":");

                    convertedDateTime = dayPortion + "+" + timePortion;
                }
                else if (timePortion.StartsWith("-"))
                {
                    timePortion = timePortion.Substring(1).Replace("-", "");
                    timePortion = timePortion.Insert(2, ":");

                    convertedDateTime = dayPortion + "-" + timePortion;
                }
                else if (timePortion.StartsWith("0000"))
                {
                    convertedDateTime = dayPortion + "+00:00";
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return convertedDateTime;
        }
    }
}
