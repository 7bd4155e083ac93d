using System;
using System.Globalization;

namespace MqCenCore
{
    /// <summary>
    /// Null-safe conversions and small helpers.
    /// </summary>
    public static class MqCenUtils
    {
        /// <summary>
        /// "" for null or DBNull, else the value's text.
        /// </summary>
        public static string IfNull(this object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            return value.ToString();
        }

        /// <summary>
        /// The value as an int; 0 for null or text that is not an integer.
        /// </summary>
        public static int IfNullL(this object value)
        {
            int result;
            int.TryParse(IfNull(value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
            return result;
        }

        /// <summary>
        /// The value as a DateTime; DateTime.MinValue for null or text that is not a date.
        /// </summary>
        public static DateTime IfNullDate(object value)
        {
            if (value is DateTime date)
            {
                return date;
            }
            DateTime result;
            if (DateTime.TryParse(IfNull(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            return DateTime.MinValue;
        }

        public static bool IsNumeric(string value)
        {
            double result;
            return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// True when the recordset has a field of that name (ignoring case).
        /// </summary>
        public static bool FieldExistsInRec(ADODB.Recordset rs, string fieldName)
        {
            foreach (ADODB.Field field in rs.Fields)
            {
                if (string.Equals(field.Name, fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static string URLEncode(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }
    }
}
