/*
 * Converts field values to and from record text, so a value written by SerializeObject reads back
 * through DeserializeObject given its type.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Library.DataProxy.Helpers
{
    /// <summary>
    /// Field values as text: text as it is, numbers, flags and times in the invariant culture
    /// (times as ISO 8601), any other value as JSON.
    /// </summary>
    public class SerializeHelper : ISerializeHelper
    {
        public string SerializeObject(object value)
        {
            if (value == null || value is string)
                return (string)value;
            // The round-trip "o" format keeps the DateTime Kind, which DeserializeObject restores
            // with RoundtripKind.
            if (value is DateTime time)
                return time.ToString("o", CultureInfo.InvariantCulture);
            // Decimal is IConvertible but not primitive, so it falls through to JSON.
            if (value is IConvertible convertible && value.GetType().IsPrimitive)
                return convertible.ToString(CultureInfo.InvariantCulture);
            return JsonConvert.SerializeObject(value);
        }

        public object DeserializeObject(string text, Type type)
        {
            // A nullable target parses as its underlying type, so "5" for int? returns 5.
            Type valueType = Nullable.GetUnderlyingType(type) ?? type;
            // An object target cannot be parsed into anything specific, so it receives the raw
            // text.
            if (valueType == typeof(string) || valueType == typeof(object))
                return text;
            if (valueType == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (valueType.IsPrimitive)
                return Convert.ChangeType(text, valueType, CultureInfo.InvariantCulture);
            return JsonConvert.DeserializeObject(text, type);
        }
    }
}
