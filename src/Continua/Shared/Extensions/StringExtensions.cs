using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Continua.Shared.Utils;
using Newtonsoft.Json.Linq;

namespace Continua.Shared.Extensions
{
    /// <summary>
    /// Selects the output style of ToHumanizedSummary; values without a case there behave like
    /// Default.
    /// </summary>
    public enum TimeFormat
    {
        Default,
        ShortAbbreviated,
        ShortColon,
        ShortColonPadded,
        FullTimeAbbreviated,
        FullTime,
        Milliseconds,
        FullHumanized
    }

    public enum CaseChangeType
    {
        None,
        LowerCase,
        SentenceCase,
        TitleCase
    }

    /// <summary>
    /// The string helpers beside those in Continua.Shared.Utils' part of this class.
    /// </summary>
    public static partial class StringExtensions
    {
        /// <summary>
        /// $Object.Member(...)$ and %namespace.variable% expressions; $$ and %% are escapes.
        /// </summary>
        private static readonly Regex _expressionRegex = new Regex(@"(\$[\w\-\.\(\)\{\}]+\$)|(%[\w\-\.]+%)", RegexOptions.Compiled);

        private static readonly Regex _unsafeHtmlRegex = new Regex(@"<\s*(script|style|iframe|object|embed)\b.*?(<\s*/\s*\1\s*>|$)|<\s*/?\s*(script|style|iframe|object|embed)\b[^>]*>|\s+on\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)|javascript\s*:", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Stands for the routine that derives the WCF service certificate's key from its hidden seed
        /// (ServiceDirectory.RegisterIP). That routine is not part of this build and is not written: it
        /// would decode a string the product hides.
        /// </summary>
        public static string F3ck(this string value, int rounds)
        {
            throw new NotSupportedException("The certificate key derivation is not part of this build.");
        }

        /// <summary>
        /// The word as is for a count of one, else with suffix added: "day".Pluralise(2) gives "days".
        /// </summary>
        public static string Pluralise(this string word, int count, string suffix = "s")
        {
            return count == 1 ? word : word + suffix;
        }

        /// <summary>
        /// Splits a camel or Pascal cased name into words: "GreaterThan" gives "Greater Than",
        /// "greater than" with LowerCase and "Greater than" with SentenceCase. With keepAcronyms a
        /// run of capitals stays one word ("SQLServer" gives "SQL Server").
        /// </summary>
        public static string DeCamelCase(this string value, CaseChangeType caseChangeType = CaseChangeType.None, bool keepAcronyms = true, string separator = null)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var pattern = keepAcronyms ? @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])" : @"(?<=.)(?=[A-Z])";
            var words = Regex.Split(value, pattern);
            for (var i = 0; i < words.Length; i++)
            {
                var isAcronym = words[i].Length > 1 && words[i].All(char.IsUpper);
                if (caseChangeType == CaseChangeType.LowerCase && !isAcronym)
                {
                    words[i] = words[i].ToLowerInvariant();
                }
                else if (caseChangeType == CaseChangeType.SentenceCase && !isAcronym)
                {
                    words[i] = i == 0 ? words[i] : words[i].ToLowerInvariant();
                }
                else if (caseChangeType == CaseChangeType.TitleCase && words[i].Length > 0)
                {
                    words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
                }
            }
            return string.Join(separator ?? " ", words);
        }

        /// <summary>
        /// First letter lower case; with removeSpaces the words are joined, each after the first
        /// starting upper case ("Author name" gives "authorName").
        /// </summary>
        public static string ToCamelCase(this string value, bool removeSpaces = false)
        {
            var pascal = value.ToPascalCase(removeSpaces);
            return string.IsNullOrEmpty(pascal) ? pascal : char.ToLowerInvariant(pascal[0]) + pascal.Substring(1);
        }

        /// <summary>
        /// First letter upper case; with removeSpaces the words are joined, each starting upper case
        /// ("file version" gives "FileVersion").
        /// </summary>
        public static string ToPascalCase(this string value, bool removeSpaces = false)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            if (removeSpaces)
            {
                value = string.Concat(value.Split(new[] { ' ', '\t', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
            }
            return value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// Substring that never throws: the part of [startIndex, startIndex + length) that lies in
        /// the string, empty when none does, null for null.
        /// </summary>
        public static string SafeSubstring(this string value, int startIndex, int length = int.MaxValue)
        {
            if (value == null)
            {
                return null;
            }

            startIndex = Math.Max(0, startIndex);
            if (startIndex >= value.Length || length <= 0)
            {
                return string.Empty;
            }
            return value.Substring(startIndex, (int)Math.Min(length, (long)value.Length - startIndex));
        }

        /// <summary>
        /// The text before the first match; remainder gets the text after it, or null when there
        /// is no match (the whole value is then returned).
        /// </summary>
        public static string SplitOnFirstMatch(this string value, string match, out string remainder)
        {
            remainder = null;
            if (value == null)
            {
                return null;
            }

            var index = value.IndexOf(match, StringComparison.Ordinal);
            if (index < 0)
            {
                return value;
            }
            remainder = value.Substring(index + match.Length);
            return value.Substring(0, index);
        }

        /// <summary>
        /// The text before the last match; remainder gets the text after it, or null when there is
        /// no match (the whole value is then returned).
        /// </summary>
        public static string SplitOnLastMatch(this string value, string match, out string remainder)
        {
            remainder = null;
            if (value == null)
            {
                return null;
            }

            var index = value.LastIndexOf(match, StringComparison.Ordinal);
            if (index < 0)
            {
                return value;
            }
            remainder = value.Substring(index + match.Length);
            return value.Substring(0, index);
        }

        /// <summary>
        /// Splits on any of the separators outside leftDelimiter...rightDelimiter pairs (a
        /// rightDelimiter of '\0' is the same as the left one). "\"A, B\",C" on ',' with '"' gives
        /// "\"A, B\"" and "C", or "A, B" and "C" with removeDelimiters.
        /// </summary>
        public static IEnumerable<string> SplitWithDelimiters(this string value, char[] separators, char leftDelimiter = '"', char rightDelimiter = '\0',
            StringSplitOptions options = StringSplitOptions.None, bool removeDelimiters = false, bool trimSpaces = false)
        {
            if (value == null)
            {
                return Enumerable.Empty<string>();
            }

            if (rightDelimiter == '\0')
            {
                rightDelimiter = leftDelimiter;
            }

            var items = new List<string>();
            var item = new StringBuilder();
            var inside = false;
            foreach (var c in value)
            {
                if (inside && c == rightDelimiter || !inside && c == leftDelimiter)
                {
                    inside = !inside;
                    if (!removeDelimiters)
                    {
                        item.Append(c);
                    }
                }
                else if (!inside && separators.Contains(c))
                {
                    items.Add(item.ToString());
                    item.Clear();
                }
                else
                {
                    item.Append(c);
                }
            }
            items.Add(item.ToString());

            IEnumerable<string> result = items;
            if (trimSpaces)
            {
                result = result.Select(i => i.Trim());
            }
            if (options == StringSplitOptions.RemoveEmptyEntries)
            {
                result = result.Where(i => i.Length > 0);
            }
            return result.ToList();
        }

        /// <summary>
        /// SplitWithDelimiters with one quote character on both sides.
        /// </summary>
        public static IEnumerable<string> SplitWithQuotes(this string value, char[] separators, char quote = '"', StringSplitOptions options = StringSplitOptions.None, bool removeQuotes = false)
        {
            return value.SplitWithDelimiters(separators, quote, quote, options, removeQuotes);
        }

        /// <summary>
        /// The text after the first match, or the whole value when there is none.
        /// </summary>
        public static string GetRestAfterFirst(this string value, string match)
        {
            var index = value.IndexOf(match, StringComparison.Ordinal);
            return index < 0 ? value : value.Substring(index + match.Length);
        }

        /// <summary>
        /// The text after the last match, or the whole value when there is none.
        /// </summary>
        public static string GetRestAfterLast(this string value, string match)
        {
            var index = value.LastIndexOf(match, StringComparison.Ordinal);
            return index < 0 ? value : value.Substring(index + match.Length);
        }

        /// <summary>
        /// The text before the last match, or the whole value when there is none.
        /// </summary>
        public static string GetAllBeforeLast(this string value, string match)
        {
            var index = value.LastIndexOf(match, StringComparison.Ordinal);
            return index < 0 ? value : value.Substring(0, index);
        }

        public static string GetFirstLine(this string value)
        {
            if (value == null)
            {
                return null;
            }

            var index = value.IndexOfAny(new[] { '\r', '\n' });
            return index < 0 ? value : value.Substring(0, index);
        }

        /// <summary>
        /// Strips one pair of matching quotes around the value ('"' or '\'' unless quoteChar is
        /// given); with removeAll, every quote character in it.
        /// </summary>
        public static string RemoveQuotes(this string value, bool removeAll = false, char? quoteChar = null)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var quotes = quoteChar.HasValue ? new[] { quoteChar.Value } : new[] { '"', '\'' };
            if (removeAll)
            {
                return new string(value.Where(c => !quotes.Contains(c)).ToArray());
            }
            if (value.Length > 1 && quotes.Contains(value[0]) && value[value.Length - 1] == value[0])
            {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }

        /// <summary>
        /// The value in double quotes; with skipIfQuoted a value already in them is left as is.
        /// </summary>
        public static string DoubleQuote(this string value, bool skipIfQuoted = false)
        {
            if (skipIfQuoted && value != null && value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\""))
            {
                return value;
            }
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Removes what can run script from HTML: script, style, iframe, object and embed elements,
        /// on... event attributes and javascript: links. Other markup stays.
        /// </summary>
        public static string RemoveHtmlXss(this string value)
        {
            return string.IsNullOrEmpty(value) ? value : _unsafeHtmlRegex.Replace(value, string.Empty);
        }

        public static string StringReverse(this string value)
        {
            if (value == null)
            {
                return null;
            }

            var chars = value.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        /// <summary>
        /// Adds text after the value, with the delimiter between unless the value is empty.
        /// </summary>
        public static string AppendWithDelimiter(this string value, string text, string delimiter = ",")
        {
            return string.IsNullOrEmpty(value) ? text : value + delimiter + text;
        }

        /// <summary>
        /// The trimmed, non-empty items of a comma-separated list.
        /// </summary>
        public static List<string> CommaDelimitedStringToList(this string value)
        {
            return string.IsNullOrEmpty(value)
                ? new List<string>()
                : value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>
        /// Reads a number written with either '.' or ',' as the decimal separator, and the other
        /// one, if any, as the group separator: the last of the two to appear is the decimal one.
        /// </summary>
        public static decimal FromUnknownCultureNumberTextToDecimal(this string value)
        {
            var text = value.Trim();
            var lastDot = text.LastIndexOf('.');
            var lastComma = text.LastIndexOf(',');
            if (lastComma > lastDot)
            {
                text = text.Replace(".", string.Empty).Replace(',', '.');
            }
            else
            {
                text = text.Replace(",", string.Empty);
            }
            return decimal.Parse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A key that sorts names in natural order: lower case, each run of digits padded to 20
        /// digits, so "file2" comes before "file10".
        /// </summary>
        public static string GetAlphaNumericOrderToken(this string value)
        {
            return value == null ? null : Regex.Replace(value.ToLowerInvariant(), @"\d+", m => m.Value.PadLeft(20, '0'));
        }

        public static bool IsValidRegex(this string value)
        {
            if (value == null)
            {
                return false;
            }

            try
            {
                new Regex(value);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The first JSON object found in the text (e.g. a tool's output with other lines around
        /// it), or null.
        /// </summary>
        public static JObject ExtractFirstJsonObject(this string value)
        {
            return value.ExtractAllJsonObjects().FirstOrDefault();
        }

        /// <summary>
        /// Every outermost JSON object in the text, in order; objects inside an array count one by one.
        /// </summary>
        public static IList<JObject> ExtractAllJsonObjects(this string value)
        {
            var objects = new List<JObject>();
            if (string.IsNullOrEmpty(value))
            {
                return objects;
            }

            var start = value.IndexOf('{');
            while (start >= 0)
            {
                var end = FindClosingBrace(value, start);
                if (end > start)
                {
                    try
                    {
                        objects.Add(JObject.Parse(value.Substring(start, end - start + 1)));
                        start = value.IndexOf('{', end + 1);
                        continue;
                    }
                    catch (Newtonsoft.Json.JsonException)
                    {
                    }
                }
                start = value.IndexOf('{', start + 1);
            }
            return objects;
        }

        private static int FindClosingBrace(string value, int start)
        {
            var depth = 0;
            var inString = false;
            for (var i = start; i < value.Length; i++)
            {
                var c = value[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                }
                else if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{')
                {
                    depth++;
                }
                else if (c == '}' && --depth == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// True when the value holds an expression to expand.
        /// </summary>
        public static bool IsExpression(this string value)
        {
            return value.IsExpression(out _);
        }

        /// <summary>
        /// True when the value holds an expression to expand; errorMessage then says whether a '$'
        /// is left without its closing '$'.
        /// </summary>
        public static bool IsExpression(this string value, out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            var unescaped = value.Replace("$$", "__").Replace("%%", "__");
            if (!_expressionRegex.IsMatch(unescaped))
            {
                return false;
            }

            if (_expressionRegex.Replace(unescaped, string.Empty).Contains("$"))
            {
                errorMessage = "contains an expression with no closing $. To use $ as text, escape it with another $, ie. $$.";
            }
            return true;
        }

        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The decrypted value, or null when it cannot be decrypted.
        /// </summary>
        public static string TryDecrypt(this string value)
        {
            return value.TryDecrypt(out var decrypted, out _) ? decrypted : null;
        }

        /// <summary>
        /// Decrypts with the configured key and vector; false, with the reason, for a value that is
        /// not encrypted with them.
        /// </summary>
        public static bool TryDecrypt(this string value, out string decrypted, out string errorMessage)
        {
            return TryDecrypt(() => value.Decrypt(), out decrypted, out errorMessage);
        }

        /// <summary>
        /// As TryDecrypt, with the given base64 key and vector.
        /// </summary>
        public static bool TryDecrypt(this string value, string key, string vector, out string decrypted, out string errorMessage)
        {
            return TryDecrypt(() => value.Decrypt(key, vector), out decrypted, out errorMessage);
        }

        private static bool TryDecrypt(Func<string> decrypt, out string decrypted, out string errorMessage)
        {
            try
            {
                decrypted = decrypt();
                errorMessage = null;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is System.Security.Cryptography.CryptographicException || e is InvalidOperationException || e is ArgumentException)
            {
                decrypted = null;
                errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Encrypts with the given base64 key and vector, giving base64 text.
        /// </summary>
        public static string Encrypt(this string value, string key, string vector)
        {
            return string.IsNullOrEmpty(value) ? value : Convert.ToBase64String(SymmetricEncryption.Create(key, vector).Encrypt(value, Encoding.UTF8));
        }

        /// <summary>
        /// Encrypts with raw key material and vector, giving base64 text. The cipher takes a 256-bit
        /// key, so the key material is reduced to one with SHA-256.
        /// </summary>
        public static string Encrypt(this string value, byte[] key, byte[] vector)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return string.IsNullOrEmpty(value) ? value : Convert.ToBase64String(new SymmetricEncryption(sha.ComputeHash(key), vector).Encrypt(value, Encoding.UTF8));
            }
        }

        public static string Decrypt(this string value, string key, string vector)
        {
            return string.IsNullOrEmpty(value) ? value : SymmetricEncryption.Create(key, vector).Decrypt(Convert.FromBase64String(value), Encoding.UTF8);
        }

        /// <summary>
        /// With backslashEscapes, drops each escaping backslash and keeps the character after it
        /// (a\"b gives a"b).
        /// </summary>
        public static string Unescape(this string value, bool backslashEscapes)
        {
            return !backslashEscapes || value == null ? value : Regex.Replace(value, @"\\(.)", "$1", RegexOptions.Singleline);
        }

        /// <summary>
        /// Path delimiter helpers: a null delimiter means the platform's separator when adding,
        /// and either '/' or '\' when testing or removing.
        /// </summary>
        public static string AddTrailingPathDelimiter(this string path, string delimiter = null)
        {
            if (path == null || HasDelimiterAt(path, path.Length - 1, delimiter))
            {
                return path;
            }
            return path + (delimiter ?? Path.DirectorySeparatorChar.ToString());
        }

        public static string AddLeadingPathDelimiter(this string path, string delimiter = null)
        {
            if (path == null || HasDelimiterAt(path, 0, delimiter))
            {
                return path;
            }
            return (delimiter ?? Path.DirectorySeparatorChar.ToString()) + path;
        }

        public static string AddBothPathDelimiters(this string path, string delimiter = null)
        {
            return path.AddLeadingPathDelimiter(delimiter).AddTrailingPathDelimiter(delimiter);
        }

        public static string RemoveTrailingPathDelimiter(this string path, string delimiter = null)
        {
            return path?.TrimEnd(DelimiterChars(delimiter));
        }

        public static string RemoveLeadingPathDelimiter(this string path, string delimiter = null)
        {
            return path?.TrimStart(DelimiterChars(delimiter));
        }

        public static string RemoveBothPathDelimiters(this string path, string delimiter = null)
        {
            return path?.Trim(DelimiterChars(delimiter));
        }

        /// <summary>
        /// Replaces every occurrence of oldValue found with the given comparison; a null newValue
        /// removes them.
        /// </summary>
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparisonType)
        {
            var result = new StringBuilder();
            var start = 0;
            int index;
            while ((index = value.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                result.Append(value, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(value, start, value.Length - start).ToString();
        }

        private static char[] DelimiterChars(string delimiter)
        {
            return string.IsNullOrEmpty(delimiter) ? new[] { '/', '\\' } : delimiter.ToCharArray();
        }

        private static bool HasDelimiterAt(string path, int index, string delimiter)
        {
            return index >= 0 && index < path.Length && DelimiterChars(delimiter).Contains(path[index]);
        }
    }
}
