/*
 * Strips characters that XML does not allow from a string in place, returning true only when
 * something was removed.
 */
using System.Xml;

namespace Continua.Shared.Utils
{
    public class XMLUtils
    {
        public static bool CheckForAndRemoveInvalidXmlChars(ref string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            var len = text?.Length;
            var sb = default(System.Text.StringBuilder);

            for (var i = 0; i < len; i++)
            {
                var ch = text[i];

                if (XmlConvert.IsXmlChar(ch))
                {
                    sb?.Append(ch);
                    continue;
                }

                // IsXmlSurrogatePair takes the low half first, so text[i+1] is the low half. A
                // valid pair is kept and both chars are consumed, while a lone surrogate falls
                // through and is dropped.
                if ((i + 1) < len && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
                {
                    sb?.Append(text[i]);
                    sb?.Append(text[i + 1]);
                    i++;
                    continue;
                }

                // The builder is created only at the first invalid char and copies the prefix
                // before it, so "a", U+0001, "b" becomes "ab".
                if (sb == null)
                {
                    sb = new System.Text.StringBuilder(len ?? 0);
                    sb.Append(text, 0, i);
                }
            }

            if (sb == null)
                return false;

            text = sb.ToString();
            return true;
        }
    }
}
