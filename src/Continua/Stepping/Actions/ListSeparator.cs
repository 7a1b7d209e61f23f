/*
 * Separators placed between list items; the descriptions tell the LF and CRLF newlines apart.
 */
using System.ComponentModel;

namespace Continua.Stepping.Actions
{
    public enum ListSeparator
    {
        Comma,

        [Description("Newline (LF)")]
        Linefeed,

        [Description("Newline (CRLF)")]
        Newline,

        Tab,
        Custom
    }
}
