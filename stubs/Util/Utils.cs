// Stand-in for the platform utility classes (Kingdee.BOS.Util, Kingdee.BOS.KDSReportCommon.Util)
// and the report platform's CommonHelper and named-slot manager (Kingdee.BOS.KDSReportCommon).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon.Enums;

namespace Kingdee.BOS.Util
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HotUpdateAttribute : Attribute
    {
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNumeric(string value)
        {
            decimal number;
            return !string.IsNullOrWhiteSpace(value) && decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out number);
        }

        public static string ReplaceFirst(string text, string oldValue, string newValue)
        {
            int index = text.IndexOf(oldValue, StringComparison.Ordinal);
            return index < 0 ? text : text.Substring(0, index) + newValue + text.Substring(index + oldValue.Length);
        }

        /// <summary>
        /// XML-escaped characters as the Oracle form of a formula holds them, turned back.
        /// </summary>
        public static string FixedOrcalXMLString(string text)
        {
            if (text == null)
            {
                return null;
            }
            return text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        public static JSONObject ToJSONObject(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? new JSONObject() : JSONObject.Parse(json);
        }

        /// <summary>
        /// The table expression, with one column FID, that SQL joins to a table-valued parameter:
        /// kind 1 holds integers, kind 2 text. The parameter (an array in a udt_inttable or
        /// udt_varchartable SqlParam) reaches SQLite as JSON text, which json_each reads as rows.
        /// The count only sized the plan on the original database and is not needed here.
        /// </summary>
        public static string GetSqlWithCardinality(int count, string paramName, int kind, bool distinct)
        {
            string name = paramName.StartsWith("@") ? paramName : "@" + paramName;
            return string.Format("(SELECT {0}CAST(value AS {1}) AS FID FROM json_each({2}))", distinct ? "DISTINCT " : "", kind == 2 ? "TEXT" : "INTEGER", name);
        }
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            return value == null || value is DBNull || string.IsNullOrWhiteSpace(value.ToString());
        }

        public static string GetString(object value)
        {
            return value == null || value is DBNull ? string.Empty : value.ToString();
        }

        /// <summary>
        /// A deep copy made by serialising the object.
        /// </summary>
        public static object CreateCopy(object value)
        {
            if (value == null)
            {
                return null;
            }
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }
    }

    public static class CharCheckUtil
    {
        public static string HtmlDecode(string text)
        {
            return System.Net.WebUtility.HtmlDecode(text);
        }
    }

    public static class ObjectExtensions
    {
        public static bool IsNullOrEmptyOrWhiteSpace(this object value)
        {
            return ObjectUtils.IsNullOrEmptyOrWhiteSpace(value);
        }

        public static bool IsNumeric(this string value)
        {
            return StringUtils.IsNumeric(value);
        }

        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return StringUtils.EqualsIgnoreCase(value, other);
        }

        public static bool In<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        /// <summary>
        /// A year of four digits from 1900 on.
        /// </summary>
        public static bool IsValidYear(this object value)
        {
            int year;
            return value != null && int.TryParse(value.ToString(), out year) && year >= 1900 && year <= 9999;
        }

        public static string TrimDecimalZero(this decimal value)
        {
            string text = value.ToString(CultureInfo.InvariantCulture);
            return text.Contains(".") ? text.TrimEnd('0').TrimEnd('.') : text;
        }

        public static string[] ConvertToStringArgs(this object[] args)
        {
            return args == null ? new string[0] : args.Select(p => p == null ? string.Empty : Convert.ToString(p, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}

namespace Kingdee.BOS.KDSReportCommon.Util
{
    public static class ObjectUtils
    {
        public static string[] ArrayAppendEelement(string[] array, string element)
        {
            List<string> list = new List<string>(array ?? new string[0]);
            list.Add(element);
            return list.ToArray();
        }
    }

    public static class Tools
    {
        /// <summary>
        /// The column letters of a zero-based column index: 0 is A, 26 is AA.
        /// </summary>
        public static string ConvertFrom26(int column)
        {
            StringBuilder letters = new StringBuilder();
            int value = column + 1;
            while (value > 0)
            {
                int rest = (value - 1) % 26;
                letters.Insert(0, (char)('A' + rest));
                value = (value - 1) / 26;
            }
            return letters.ToString();
        }

        public static bool IsValidAboveZeroInteger(string text)
        {
            int value;
            return int.TryParse(text, out value) && value > 0;
        }
    }

    public enum RoundMode
    {
        MidpointRounding, Truncate
    }

    public static class MathUtil
    {
        public static decimal Round(decimal value, int decimals, RoundMode mode)
        {
            return mode == RoundMode.Truncate ? Math.Truncate(value * (decimal)Math.Pow(10, decimals)) / (decimal)Math.Pow(10, decimals) : Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }
    }
}

namespace Kingdee.BOS.KDSReportCommon
{
    public static class CommonHelper
    {
        /// <summary>
        /// Whether the sheet locks of a report type are honoured when it is recalculated.
        /// </summary>
        public static bool SheetLockStatu(KDSEnums.enuReportType reportType)
        {
            return reportType != KDSEnums.enuReportType.Template;
        }

        /// <summary>
        /// The first and last accounting period that a report of the given cycle and period covers:
        /// a quarter covers three periods, a half year six, a year twelve, other cycles their period.
        /// </summary>
        public static Tuple<int, int> GetReportGLPeriodByCycle(int cycle, int period)
        {
            switch ((KDSEnums.enuCycle)cycle)
            {
                case KDSEnums.enuCycle.QUARTER:
                    return new Tuple<int, int>(period * 3 - 2, period * 3);
                case KDSEnums.enuCycle.HYEAR:
                    return new Tuple<int, int>(period * 6 - 5, period * 6);
                case KDSEnums.enuCycle.YEAR:
                    return new Tuple<int, int>(1, 12);
                default:
                    return new Tuple<int, int>(period, period);
            }
        }
    }

    /// <summary>
    /// Values shared by one calculation, kept in the thread's named data slots, the same slots the
    /// function classes read with Thread.GetNamedDataSlot.
    /// </summary>
    public static class KdsCalcCacheMananger
    {
        public static void SetNamedSlotData(string name, object value)
        {
            Thread.SetData(Thread.GetNamedDataSlot(name), value);
        }

        public static object GetNamedSlotData(string name)
        {
            return Thread.GetData(Thread.GetNamedDataSlot(name));
        }
    }
}
