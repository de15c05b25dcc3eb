/*
 * Stateless helpers for loosely typed payload values that arrive as object. Bad or missing input
 * gives null rather than an exception, except for the time-zone lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuantEngine.Application.Services
{
    public static class DataNormalizationHelper
    {
        /// <summary>
        /// Safely converts a raw value to a double (decimal), handling commas and percentage signs.
        /// </summary>
        public static double? CoerceFloat(object value)
        {
            if (value == null || string.IsNullOrEmpty(value.ToString()))
                return null;

            try
            {
                // Removes commas and percent signs, so "1,234.5" gives 1234.5 and "12.5%" gives
                // 12.5. The percentage is not divided by 100.
                var strVal = value.ToString()?.Replace(",", "").Replace("%", "").Trim() ?? "";
                if (string.IsNullOrEmpty(strVal))
                    return null;

                // The invariant culture makes "." the decimal separator whatever the machine's
                // locale. Text such as "abc" fails here and the catch returns null.
                return double.Parse(strVal, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Recursively searches a dictionary for the first non-empty value matching one of the keys.
        /// </summary>
        public static object FindFirstValue(Dictionary<string, object> payload, params string[] keys)
        {
            if (payload == null)
                return null;

            // Searches depth-first with an explicit stack. Each dictionary's keys are tried in the
            // order given before its children are queued. Only Dictionary<string, object> and
            // List<object> are descended into, so a match inside any other collection type is
            // never found.
            var stack = new Stack<object>();
            stack.Push(payload);

            while (stack.Count > 0)
            {
                var current = stack.Pop();

                if (current is Dictionary<string, object> dict)
                {
                    foreach (var key in keys)
                    {
                        // A value whose ToString is empty, such as "", counts as not found, and
                        // the search goes on.
                        if (dict.TryGetValue(key, out var val) && val != null && !string.IsNullOrEmpty(val.ToString()))
                            return val;
                    }

                    foreach (var val in dict.Values)
                    {
                        if (val != null)
                            stack.Push(val);
                    }
                }
                else if (current is List<object> list)
                {
                    foreach (var item in list)
                    {
                        if (item != null)
                            stack.Push(item);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the current time in KST (Asia/Seoul) as an ISO format string.
        /// </summary>
        public static string KstNowIso()
        {
            var kst = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");
            // ConvertTime on a DateTime returns an unspecified-kind value, so the "o" string
            // carries no UTC offset suffix.
            return TimeZoneInfo.ConvertTime(DateTime.Now, kst).ToString("o");
        }
    }
}
