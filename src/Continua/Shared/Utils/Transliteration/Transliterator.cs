/*
 * Walks the text one code point at a time, appending the first replacement from
 * TransliterationTable.CharacterMapping or else the original characters. Null and empty strings
 * are returned as given.
 */
using System.Text;

namespace Continua.Shared.Utils.Transliteration
{
    /// <summary>
    /// Replaces each character listed in TransliterationTable with its first replacement; other
    /// characters are kept.
    /// </summary>
    public static class Transliterator
    {
        public static string Transliterate(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var sb = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                // A surrogate pair is read as one code point, so characters outside the basic
                // plane can be matched; a lone surrogate is handled as one char.
                var length = char.IsSurrogatePair(text, i) ? 2 : 1;
                var codePoint = length == 2 ? char.ConvertToUtf32(text, i) : text[i];
                // An entry with no replacements counts as unlisted, so the character is kept.
                if (TransliterationTable.CharacterMapping.TryGetValue(codePoint, out var replacements) && replacements.Length > 0)
                {
                    sb.Append(replacements[0]);
                }
                else
                {
                    sb.Append(text, i, length);
                }
                // Steps past the low surrogate; with a pair at 4, i becomes 5 and the loop moves
                // it to 6.
                i += length - 1;
            }
            return sb.ToString();
        }
    }
}
