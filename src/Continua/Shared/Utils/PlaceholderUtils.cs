/*
 * Formats a DateTime with the given format and wraps the result as <(T)text>.
 */
using System;

namespace Continua.Shared.Utils
{
    public static class PlaceholderUtils
    {
        public static string GetDateTimePlaceHolder(this DateTime dt, string formatString)
        {
            string d = dt.ToString(formatString);
            return string.Format("<(T){0}>", d);
        }
    }
}
