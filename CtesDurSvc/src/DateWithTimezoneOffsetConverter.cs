using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CtesDurSvc
{
    /// <summary>
    /// DateTime to Json conversion
    /// </summary>
    /// <remarks>
    /// Ugh, DaylightTime.Start and End are pretty useless.  (They don't tell you when daylight savings time starts this year, just in a year generic way.)
    /// So this will return the offset based on the DST "Rule" in the user's DaylightTimeTransition objects.
    /// These rules are valid for the rest of the time.
    /// </remarks>
    public class DateWithTimezoneOffsetConverter : JsonConverter
    {
        public override bool CanWrite
        {
            // Serialization never calls WriteJson, so DateTime values are written by the default
            // serializer.
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {

            string date = "";
            var nullible = value as DateTime?;
            if (nullible.HasValue)
            {
                // this attempts to cache objects to get DaylightTimeTransition objects.
                // if we don't clear the cached data, we end up forcing this mismatched timezone offset
                // because of screwed up cached data.
                TimeZoneInfo.ClearCachedData();

                // The base offset alone ignores daylight time, so one hour is added when the date
                // falls in it.
                int offsetHours = TimeZoneInfo.Local.BaseUtcOffset.Hours;
                if (TimeZoneInfo.Local.IsDaylightSavingTime(nullible.Value))
                {
                    offsetHours++;
                }
                // For a +05:30 zone, hours 5 and minutes 30 give "2024-03-05+05+30".
                int offsetMinutes = TimeZoneInfo.Local.BaseUtcOffset.Minutes;

                date = string.Format("{0}{1}{2}{3}{4}",
                    nullible.Value.ToString("yyyy-MM-dd"),
                    (offsetHours > 0) ? "+" : "",
                    offsetHours.ToString("00"),
                    (offsetMinutes > 0) ? "+" : "",
                    offsetMinutes.ToString("00"));
            }

            writer.WriteValue(date);
        }

        /// <summary>
        /// need to return date back in original format to maintain backwards compatibility
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var result = DateTimeOffset.Now;
            var readValue = JToken.Load(reader);
            if (readValue.Type == JTokenType.String)
            {
                var date = readValue.ToObject<string>();
                if (!string.IsNullOrEmpty(date))
                {
                    // Reshapes the custom written form into one TryParse accepts before parsing.
                    date = DurUtility.ConvertFromCustomDate(date);
                    DateTimeOffset.TryParse(date, out result);
                }
            }
            else if (readValue.Type == JTokenType.Date)
            {
                // A DateTime is implicitly converted to DateTimeOffset using its Kind to pick the
                // offset.
                result = readValue.ToObject<DateTime>();
            }

            return result.DateTime;
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(DateTime));
        }
    }
}
