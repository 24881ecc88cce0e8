/*
 * Models one CDF as a name/value pair serialized to JSON as "name" and "value". CDFType picks the
 * check: text passes through unchanged, and dates are validated and rewritten. A CDF that fails
 * keeps a null Name, which is how CDFCollection drops it.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Ixbeza.CDFClientLibrary
{
    /// <summary>
    /// Represents CDF Types
    /// </summary>
    public enum CDFType
    {
        /// <summary>
        /// Unknown type (will be rejected)
        /// </summary>
        Unknown,
        /// <summary>
        /// Text type
        /// </summary>
        Text,
        /// <summary>
        /// Date type
        /// </summary>
        Date
    }

    [DataContract]
    internal class CDF
    {
        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "value")]
        public string Value { get; private set; }

        private readonly string[] ALLOWED_DATE_FORMATS = { "M/d/yyyy", "MM/dd/yyyy", "M-d-yyyy", "MM-dd-yyyy" };

        public CDF(string name, string value, CDFType type)
        {
            if (CDFType.Unknown == type)
                return;

            string cdfValue = value;

            if (CDFType.Date == type)
            {
                cdfValue = ValidateDateFormat(value);

                if (cdfValue.IsNullOrWhiteSpace())
                    return;
            }

            Name = name;
            Value = cdfValue;
        }

        private string ValidateDateFormat(string value)
        {
            DateTime parsedDate;

            // The invariant culture makes the patterns culture-independent. An input like 3-7-yyyy
            // matches M-d-yyyy and is returned as 03/07/yyyy, while any other layout returns an
            // empty string, which the constructor treats as rejection. Quoting the slash in the
            // output format keeps a literal slash even where the current culture uses another
            // separator.
            if (!DateTime.TryParseExact(value, ALLOWED_DATE_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                return string.Empty;

            // Formats date to MM/dd/yyyy
            return parsedDate.ToString("MM'/'dd'/'yyyy");
        }
    }
}
