using System;

namespace Continua.Shared.Extensions
{
    public static class GuidExtensions
    {
        public static bool IsEmpty(this Guid value)
        {
            return value == Guid.Empty;
        }

        public static bool IsNullOrEmpty(this Guid? value)
        {
            return !value.HasValue || value.Value == Guid.Empty;
        }

        /// <summary>
        /// The whole id in 22 characters: URL-safe base64 ('-' and '_' for '+' and '/') with no
        /// padding, safe in tag, file and URL names.
        /// </summary>
        public static string ToShortString(this Guid value)
        {
            return Convert.ToBase64String(value.ToByteArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        /// <summary>
        /// A quarter of the 32 hex digits (the first 8), for short folder and file names.
        /// </summary>
        public static string ToQuarterString(this Guid value)
        {
            return value.ToString("N").Substring(0, 8);
        }
    }
}
