/*
 * Caps the length of strings written to JSON through Newtonsoft.Json. MaxStringLengthConverter
 * cuts a single string at the right, at the left or in the middle, and
 * MaxStringLengthListConverter applies it to each element of a List<string>. Reading returns
 * strings uncut. The global using static lets TruncateType be written unqualified across the
 * project, as in the attribute arguments of AVProduct.
 */
global using static SoftwareInventoryLib.MaxStringLengthConverter;
using System;
using System.Collections.Generic;
using Ixbeza.Common;
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    public class MaxStringLengthListConverter : JsonConverter
    {
        private readonly MaxStringLengthConverter _innerConverter;

        public MaxStringLengthListConverter(int maxLength, TruncateType truncate = TruncateType.Right)
        {
            _innerConverter = new MaxStringLengthConverter(maxLength, truncate);
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(List<string>).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var values = value as List<string>;
            writer.WriteStartArray();

            // A null list is written as an empty array rather than null; a null item is written as
            // JSON null by the inner converter.
            if (values != null)
            {
                foreach (var item in values)
                {
                    _innerConverter.WriteJson(writer, item, serializer);
                }
            }

            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            var list = new List<string>();

            // Any token other than an array start, including null, yields an empty list, never
            // null.
            if (reader.TokenType != JsonToken.StartArray)
            {
                return list;
            }

            reader.Read();

            while (reader.TokenType != JsonToken.EndArray)
            {
                // The inner converter returns the token's value as a string, so a non-string
                // element becomes null.
                var str = _innerConverter.ReadJson(reader, typeof(string), null, serializer) as string;
                list.Add(str);
                reader.Read();
            }

            return list;
        }
    }

    public class MaxStringLengthConverter : JsonConverter
    {
        /// <summary>
        /// Which end of an over-long string is cut: Right keeps the start, Left keeps the end,
        /// Middle keeps both ends around a marker.
        /// </summary>
        public enum TruncateType
        {
            Right,
            Left,
            Middle
        }

        private const string MidTruncateTrunc = "///";

        private readonly int _maxLength;
        private readonly TruncateType _truncateType;
        private readonly int _midTruncateTail;

        /// <summary>
        /// Shared by all instances and by the static Truncate. When it is unset, truncation happens
        /// without logging.
        /// </summary>
        public static ILogService Logger { get; set; }

        /// <summary>
        /// Arguments are checked when the converter is built, so bad attribute values fail then and
        /// not at write time. Middle needs more than 503 characters: 500 from the start, 3 for the
        /// marker and at least one from the end.
        /// </summary>
        public MaxStringLengthConverter(int maxLength, TruncateType truncate = TruncateType.Right)
        {
            if (maxLength < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxLength), "maxLength must be non-negative.");
            } else if (truncate == TruncateType.Middle && maxLength <= 500 + MidTruncateTrunc.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(maxLength), "maxLength must be greater than 503 characters");
            }

            _maxLength = maxLength;
            _truncateType = truncate;
            _midTruncateTail = maxLength - MidTruncateTrunc.Length - 500; //get the number of leftmost characters available
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        /// <summary>
        /// Returns the input unchanged, null included, when it fits. Otherwise Right keeps the
        /// first maxLength characters, and Left keeps the last maxLength. Middle keeps the first
        /// 500, then ///, then the last maxLength - 503, so the result is exactly maxLength long.
        /// Each cut is logged with fieldName and the kept text.
        /// </summary>
        public static string Truncate(string input, int maxLength, TruncateType truncateType, string fieldName = "")
        {
            var inputLength = input?.Length ?? 0;
            if (inputLength <= maxLength)
            {
                return input;
            }

            // Checked again because this static method can be called directly, without going
            // through the constructor.
            if (truncateType == TruncateType.Middle && maxLength <= 500 + MidTruncateTrunc.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(maxLength), "maxLength must be greater than 503 characters");
            }

            switch (truncateType)
            {
                case TruncateType.Right: //right
                    string rightTruncatedString = input.Substring(0, maxLength);
                    Logger?.Log(LogLevel.Warning, "Truncated rightmost. fieldName: " + fieldName + " value: " + rightTruncatedString);
                    return rightTruncatedString;
                case TruncateType.Left: //left
                    string leftTruncatedString = input.Substring(inputLength - maxLength);
                    Logger?.Log(LogLevel.Warning, "Truncated leftmost. fieldName: " + fieldName + " value: " + leftTruncatedString);
                    return leftTruncatedString;
                case TruncateType.Middle: //middle
                    // Example: with maxLength 1024 and a 2000-character input, rightEnd is 521.
                    // Characters 0-499, then ///, then the last 521 characters (from index 1479)
                    // make 1024.
                    int rightEnd = maxLength - 3 - 500; //index position of right bookend
                    string middleTruncatedString = input.Substring(0, 500) + MidTruncateTrunc + input.Substring(inputLength - rightEnd);
                    Logger?.Log(LogLevel.Warning, "Truncated middle. fieldName: " + fieldName + " value: " + middleTruncatedString);
                    return middleTruncatedString;
                default:
                    return input;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var str = value as string;
            if (str != null)
            {
                // writer.Path names the JSON property, so the truncation log shows which field was
                // cut.
                str = Truncate(str, _maxLength, _truncateType, writer?.Path);
                writer.WriteValue(str);
            }
            else
            {
                writer.WriteNull();
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            return reader.Value as string;
        }
    }
}
