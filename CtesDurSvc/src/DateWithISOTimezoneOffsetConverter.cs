using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CtesDurSvc
{
    /// <summary>
    /// DateTimeOffset to Json conversion
    /// </summary>
    public class DateWithISOTimezoneOffsetConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {

            string date = "";
            // Only a DateTimeOffset or a DateTime yields a date; any other value writes an empty
            // string.
            var nullible = value as DateTimeOffset?;
            if (!nullible.HasValue && value is DateTime)
            {
                nullible = new DateTimeOffset((DateTime)value);
            }
            if (nullible.HasValue)
            {
                // Fixed culture keeps the digits and separators identical on every machine's
                // locale.
                date = nullible.Value.ToString(Constants.DUR_REPORT_DATE_FORMAT, System.Globalization.CultureInfo.GetCultureInfo("en-us"));
            }

            writer.WriteValue(date);
        }

        /// <summary>
        /// need to return date back in original format to maintain backwards compatibility
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Any token that is neither a string nor a date, or a string that fails to parse,
            // returns the current time instead of throwing.
            var result = DateTimeOffset.Now;

            var readValue = JToken.Load(reader);
            if (readValue.Type == JTokenType.String)
            {
                var date = readValue.ToObject<string>();
                if (!string.IsNullOrEmpty(date))
                {
                    // On parse failure TryParse sets result to its default value, not the current
                    // time.
                    DateTimeOffset.TryParse(date, out result);
                }
            }
            else if (readValue.Type == JTokenType.Date)
            {
                result = readValue.ToObject<DateTimeOffset>();
            }

            return objectType == typeof(DateTime) ? (object)result.DateTime : result;
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }
        
        public override bool CanWrite 
        {
            get
            {
                return true;
            }
        }

        public override bool CanConvert(Type objectType)
        {
            // DateTime is claimed too, and ReadJson returns a DateTime for it.
            return (objectType == typeof(DateTimeOffset)) || (objectType == typeof(DateTime));
        }
    }
}
