/*
 * Defines three format values; PLAIN is 0, so it is the enum's default.
 */
using Continua.Common.Notifications;

namespace Continua.Common.Notifications
{
    public enum TemplateFormat
    {
        PLAIN = 0,
        /// <summary>
        /// HTML is implicitly 1 and SIMPLE is 2, so reordering changes their numbers.
        /// </summary>
        HTML,
        SIMPLE
    }
}
