/*
 * Contract for the current UTC time, the current local time and the last boot time, and for
 * formatting a DateTime as ISO 8601 text, with an optional culture.
 */
using System;

namespace Ixbeza.Common
{
    public interface IDateTimeUtils
    {
        DateTime CurrentTimeUtc { get; }
        DateTime CurrentTimeLocal { get; }
        DateTime LastSystemBootTimeUtc { get; }
        string GetDateTimeIso8601(DateTime date_time);
        string GetDateTimeIso8601(DateTime date_time, System.Globalization.CultureInfo ci);
    }
}
