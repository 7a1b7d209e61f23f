/*
 * Extension methods for strings: salted hashing, reversible encryption, making slugs, shortening
 * text for display, and lazy splitting. Hash, Encrypt, Decrypt, Slugify and FirstLine return null
 * or empty input unchanged. The two splitters are iterators, so they do no work until enumerated
 * and stop scanning when the caller stops reading. Encrypt and Decrypt form a pair: Decrypt
 * expects the Base64 text that Encrypt produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Continua.Shared.Resources;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Newtonsoft.Json.Linq;


namespace Continua.Shared.Extensions
{
    public static partial class StringExtensions
    {
        public static String Hash(this String value)
        {
            // Uses the shared salt from Constants, so every caller gets the same digest for the
            // same value.
            return Hash(value, Constants.Constants.HashSalt);
        }

        public static String Hash(this String value, String salt)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            using (SHA1 sha = SHA1.Create())
            {
                // Value and salt are joined before encoding as UTF-16 (Encoding.Unicode), so the
                // digest only matches other hashes made with the same encoding and salt. The
                // 20-byte SHA-1 result becomes a 28-character Base64 string.
                byte[] hashBytes = Encoding.Unicode.GetBytes(value + salt);
                return Convert.ToBase64String(sha.ComputeHash(hashBytes));
            }
        }

        public static String Encrypt(this String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            SymmetricEncryption encryption = SymmetricEncryption.Create();
            // Text is encoded as UTF-8 before encryption, and the bytes are returned as Base64 so
            // the result can be stored as a string.
            return Convert.ToBase64String(encryption.Encrypt(value, Encoding.UTF8));
        }

        public static String Decrypt(this String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            SymmetricEncryption encryption = SymmetricEncryption.Create();
            // Throws FormatException if the value is not valid Base64.
            byte[] result = Convert.FromBase64String(value);
            return encryption.Decrypt(result, Encoding.UTF8);
        }

        public static String Slugify(this String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }
            // Spaces become underscores and dots become hyphens first, so the regex below keeps
            // them. For example, "My File.v2" becomes "My_File-v2".
            String s = value.Replace(" ", "_").Replace(".", "-");
            Regex r = new Regex(@"[^\w\d\-\(\)\{\}]");
            return r.Replace(s, "");
        }

        public static String FirstLine(this String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }
            // Splits only on '\n', so for CRLF text the returned line keeps its trailing '\r'.
            return value.Split('\n').FirstOrDefault();
        }

        public static String Truncate(this String value, int maxLength = 18, String ellipsis = "…")
        {
            if (String.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
            {
                return value;
            }
            // The result is exactly maxLength characters long, ellipsis included. A 30-character
            // string with the defaults keeps 17 characters and adds "…".
            return value.Substring(0, maxLength - ellipsis.Length) + ellipsis;
        }

        /// <summary>
        /// Snip search results
        /// </summary>
        public static String Snip(this String value, int maxLength = 2000, int snipAtChar = -1, String snipText = "… <snip> … ")
        {
            //dont go out of bounds
            if (String.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            int strLen = value.Length;
            // Text that already fits, or is no longer than the marker, is returned whole.
            if (strLen <= maxLength || strLen <= snipText.Length)
            {
                return value;
            }

            if (maxLength <= snipText.Length)
            {
                // If the limit cannot hold the marker, the text is cut without it.
                snipText = String.Empty;
            }

            //compute the correct length.
            int realMaxLength = maxLength - snipText.Length;
            if (realMaxLength < 0)
            {
                realMaxLength = 0;
            }

            //dont try to snip beyond the end
            if (snipAtChar > realMaxLength)
            {
                snipAtChar = realMaxLength;
            }

            //if autosnipping
            int sectLength;
            if (snipAtChar == -1)
            {
                // With no cut point given, the first three quarters of the room go to the head and
                // the rest to the tail. With the defaults, realMaxLength is 1989, so the head is
                // 1491 characters and the tail 498, for 2000 in total.
                sectLength = 3 * realMaxLength / 4;
            }
            else
            {
                sectLength = snipAtChar;
            }

            int sect2Length = realMaxLength - sectLength;
            String sect1 = value.Substring(0, sectLength);
            String sect2 = value.Substring(strLen - sect2Length, sect2Length);
            return String.Format("{0}{1}{2}", sect1, snipText, sect2);
        }

        public static IEnumerable<String> SplitFilePaths(this String input)
        {
            if (String.IsNullOrEmpty(input))
            {
                yield break;
            }

            int inputLen = input.Length;
            int startIndex = 0;
            // A path starts at a drive colon or at a double backslash (a UNC prefix). Input with
            // neither is yielded whole.
            int endIndex = input.IndexOf(":", 0, inputLen);
            int endIndex2 = input.IndexOf("\\\\", 0, inputLen);
            if (endIndex == -1 && endIndex2 == -1)
            {
                yield return input;
                yield break;
            }

            while (true)
            {
                int index;
                int advanceAmount;
                if (endIndex == -1 || (endIndex2 != -1 && endIndex2 < endIndex))
                {
                    index = endIndex2;
                    advanceAmount = 0;
                }
                else
                {
                    index = endIndex;
                    advanceAmount = 1;
                }

                if (index == -1)
                {
                    break;
                }

                // begin lags two characters behind startIndex, which is the drive letter for a
                // colon match or the first backslash for a UNC match. On the first pass it is -2,
                // so nothing is yielded and any text before the first path is dropped.
                int begin = (startIndex - 2);
                endIndex = index + (2 - advanceAmount);
                if (endIndex > begin && begin >= 0)
                {
                    // Each piece runs from one path start up to the start of the next, so a
                    // separator between them stays on the earlier piece. For example, "C:\a;D:\b"
                    // yields "C:\a;" and then "D:\b".
                    String newString = input.Substring(begin, endIndex - startIndex);
                    yield return newString;
                }


                startIndex = endIndex;
                endIndex = input.IndexOf(":", startIndex, inputLen - startIndex);
                endIndex2 = input.IndexOf("\\\\", startIndex, inputLen - startIndex);
                if (endIndex == -1 && endIndex2 == -1)
                {
                    break;
                }
            }

            if (startIndex - 2 < inputLen)
            {
                // Yields the last path, from its start to the end of the input.
                yield return input.Substring(startIndex - 2, inputLen + 2 - startIndex);
            }
            else
            {
                yield break;
            }
        }

        private static string _a1 = "KEY_PART_1_PLACEHOLDER";
        private static string _a2 = "KEY_PART_2_PLACEHOLDER";
        private static string _a3 = "KEY_PART_3_PLACEHOLDER";
        private static string _a4 = "KEY_PART_4_PLACEHOLDER";
        private static string _a5 = "KEY_PART_5_PLACEHOLDER";

        // String.Split() with yield
        public static IEnumerable<String> SplitWithYield(this String input, char[] separators,
          StringSplitOptions splitOptions = StringSplitOptions.None, Func<String, bool> entryIncludeRule = null)
        {
            // Empty input under StringSplitOptions.None still yields one empty entry if
            // entryIncludeRule accepts it.
            if (String.IsNullOrEmpty(input) && splitOptions == StringSplitOptions.RemoveEmptyEntries)
            {
                yield break;
            }

            int inputLen = input.Length;
            int startIndex = 0;
            int endIndex = input.IndexOfAny(separators, 0, inputLen);

            if (endIndex == -1)
            {
                if (entryIncludeRule == null || entryIncludeRule(input))
                {
                    yield return input;
                }
                yield break;
            }

            while (true)
            {
                // Under None, adjacent separators yield empty strings. For example, "a,,b" yields
                // "a", "", "b". Under RemoveEmptyEntries, zero-length pieces are skipped before
                // entryIncludeRule is consulted.
                if (splitOptions == StringSplitOptions.None || endIndex - startIndex > 0)
                {
                    String newString = input.Substring(startIndex, endIndex - startIndex);
                    if (entryIncludeRule == null || entryIncludeRule(newString))
                    {
                        yield return newString;
                    }
                }

                startIndex = endIndex + 1;
                endIndex = input.IndexOfAny(separators, startIndex, inputLen - startIndex);
                if (endIndex == -1)
                {
                    break;
                }
            }

            // When the input ends with a separator, no final empty entry is produced, in either
            // mode.
            if (startIndex >= inputLen)
            {
                yield break;
            }

            String lastString = input.Substring(startIndex, inputLen - startIndex);
            if (entryIncludeRule == null || entryIncludeRule(lastString))
            {
                yield return lastString;
            }
        }
    }
}
