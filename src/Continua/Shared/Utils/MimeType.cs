/*
 * Maps file extensions to MIME type strings from one fixed table. A lookup lower-cases the
 * extension and returns the listed type, or null when the extension is unknown or null.
 */
using System.Collections.Generic;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// The built-in list of MIME types, by file extension.
    /// </summary>
    public static class MimeType
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer and are matched after lower-casing, so
        /// every key must be lower-case and start with a dot; an upper-case key could never be
        /// found.
        /// </summary>
        private static readonly Dictionary<string, string> _types = new Dictionary<string, string>
        {
            { ".txt", "text/plain" },
            { ".log", "text/plain" },
            { ".xml", "text/xml" },
            { ".css", "text/css" },
            { ".htm", "text/html" },
            { ".html", "text/html" },
            { ".xhtml", "application/xhtml+xml" },
            { ".js", "application/javascript" },
            { ".json", "application/json" },
            { ".pdf", "application/pdf" },
            { ".doc", "application/msword" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xls", "application/vnd.ms-excel" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".zip", "application/zip" },
            { ".gz", "application/gzip" },
            { ".7z", "application/x-7z-compressed" },
            { ".exe", "application/octet-stream" },
            { ".dll", "application/octet-stream" },
            { ".png", "image/png" },
            { ".gif", "image/gif" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".bmp", "image/bmp" },
            { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" }
        };

        /// <summary>
        /// The type for an extension such as ".txt" (any case), or null when it is not listed.
        /// </summary>
        public static string GetByExtension(string extension)
        {
            // ToLowerInvariant keeps the result independent of the current culture. Examples:
            // ".PNG" becomes ".png" and gives "image/png"; "png" without a dot gives null; null
            // gives null without throwing.
            return extension != null && _types.TryGetValue(extension.ToLowerInvariant(), out var type) ? type : null;
        }
    }
}
