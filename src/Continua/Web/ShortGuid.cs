using System;

namespace Continua.Web
{
    /// <summary>
    /// Reads back a Guid written by GuidExtensions.ToShortString: 22 URL-safe base64 characters
    /// ('-' and '_' for '+' and '/', no padding).
    /// </summary>
    public static class ShortGuid
    {
        public static Guid Decode(string value)
        {
            return new Guid(Convert.FromBase64String(value.Replace('_', '/').Replace('-', '+') + "=="));
        }
    }
}
