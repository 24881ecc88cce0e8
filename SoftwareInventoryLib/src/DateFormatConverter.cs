/*
 * Configures the Json.NET ISO date converter to read and write dates with the given format string
 * and the en-US culture.
 */
using Newtonsoft.Json.Converters;
using System;
using System.Globalization;

namespace SoftwareInventoryLib
{
    public class DateFormatConverter : IsoDateTimeConverter
    {
        public DateFormatConverter(String format)
        {
            base.Culture = CultureInfo.GetCultureInfo("en-us");
            base.DateTimeFormat = format;
        }
    }
}
