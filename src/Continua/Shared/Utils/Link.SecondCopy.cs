/*
 * Builds "@link(type, id)[text]" markup strings, writing the id in hyphenated "D" form and
 * formatting under the current culture.
 */
using System;
using System.Globalization;

namespace Continua.Shared.Utils
{
    public static class Link
    {
        public static string Tag(int entityType, Guid entityId, string text)
        {
            return String.Format(CultureInfo.CurrentCulture, "@link({0}, {1:D})[{2}]", entityType, entityId, text);
        }

        /// <summary>
        /// The text is itself used as a composite format string for args, so literal braces in it
        /// must be doubled.
        /// </summary>
        public static string Tag(int entityType, Guid entityId, string text, params object[] args)
        {
            return String.Format(CultureInfo.CurrentCulture, "@link({0}, {1:D})[{2}]", entityType, entityId, String.Format(CultureInfo.CurrentCulture, text, args));
        }
    }
}
