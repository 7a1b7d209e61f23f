using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Continua.Web.Utils
{
    /// <summary>
    /// Shows the UTC times the server writes into messages as "&lt;(T)value&gt;" placeholders
    /// (PlaceholderUtils.GetDateTimePlaceHolder) in the user's time.
    /// </summary>
    public static class DatePickerUtils
    {
        private static readonly Regex _placeholderRegex = new Regex(@"<\(T\)([^>]*)>", RegexOptions.Compiled);

        /// <summary>
        /// A placeholder whose value is not a date is left as it is.
        /// </summary>
        public static string FormatStringWithDate(TimeZoneOffsetInfo timeZoneOffsetInfo, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return _placeholderRegex.Replace(text, match =>
            {
                if (!DateTime.TryParse(match.Groups[1].Value, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
                {
                    return match.Value;
                }

                return timeZoneOffsetInfo.ToClientTime(utc).ToString(CultureInfo.CurrentCulture);
            });
        }
    }
}
