/*
 * String helpers for salted hashing, symmetric encryption to Base64 text, slug building,
 * first-line extraction and shortening; Hash, Encrypt, Decrypt, Slugify and FirstLine return null
 * or empty input unchanged.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Continua.Shared;
using System.Text.RegularExpressions;
using System.IO;

namespace Continua.Shared.Extensions
{
    public static class StringExtensions
    {
        public static string Hash(this string value)
        {
            return Hash(value, Constants.HashSalt);
        }

        public static string Hash(this string value, string salt)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            using (SHA1 sha1 = SHA1.Create())
            {
                // Value and salt are concatenated and encoded as UTF-16 before hashing, so the
                // Base64 form of the 20-byte SHA-1 digest is always 28 characters.
                byte[] encodedValue = Encoding.Unicode.GetBytes(value + salt);
                byte[] hashedValue = sha1.ComputeHash(encodedValue);
                return Convert.ToBase64String(hashedValue);
            }
        }

        public static string Encrypt(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var se = SymmetricEncryption.Create();
            // The cipher bytes are Base64-encoded so the result is text that Decrypt accepts.
            return Convert.ToBase64String(se.Encrypt(value, Encoding.UTF8));
        }

        public static string Decrypt(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var se = SymmetricEncryption.Create();
            // Input must be Base64 as produced by Encrypt; Convert.FromBase64String throws
            // FormatException otherwise.
            byte[] encryptedValue = Convert.FromBase64String(value);
            return se.Decrypt(encryptedValue, Encoding.UTF8);
        }

        public static string Slugify(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var slug = value.Replace(" ", "_").Replace(".", "-");
            var regex = new Regex("[^A-Za-z0-9_-]");
            // Removes everything except letters, digits, underscore and hyphen, e.g. "My App.v2!"
            // becomes "My_App-v2".
            return regex.Replace(slug, "");
        }

        public static string FirstLine(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return value.Split('\n').FirstOrDefault();
        }

        public static string Truncate(this string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
            {
                return value;
            }

            // Keeps maxLength - 1 characters plus an ellipsis so the result is exactly maxLength
            // long, e.g. "abcdefgh" with 5 gives "abcd…".
            return value.Substring(0, maxLength - 1) + "\u2026";
        }

        public static string Snip(this string value, int maxLength, int snipAtChar = -1)
        {
            int length = value.Length;
            if (string.IsNullOrWhiteSpace(value) || length <= maxLength)
            {
                return value;
            }

            // If the string is no longer than the snip marker itself, just return the string
            if (length <= "… <snip> … ".Length)
            {
                return value;
            }

            // Calculate how much we can get out of the string with the snip
            int newMaxLength = maxLength - "… <snip> … ".Length;

            // If the snipAtChar is bigger than newMaxLength, just use newMaxLength
            if (snipAtChar > newMaxLength)
            {
                // A snipAtChar above newMaxLength leaves no trailing part, as endChar then becomes
                // 0.
                snipAtChar = newMaxLength;
            }

            // Determine how long the non-snipped pieces will be
            // Start by taking 75% of that length for the beginning
            int beginChar = snipAtChar == -1 ? newMaxLength * 3 / 4 : snipAtChar;

            // Take the remainder for the end
            int endChar = newMaxLength - beginChar;

            // Build the new shortened string
            string beginString = value.Substring(0, beginChar);
            // The marker is 11 characters, so a 50-character value with maxLength 31 gives
            // newMaxLength 20, split into 15 leading and 5 trailing characters for a 31-character
            // result; with snipAtChar 8 the split is 8 and 12.
            string endString = value.Substring(length - endChar, endChar);
            return string.Format("{0}{1}{2}", beginString, "… <snip> … ", endString);
        }
    }
}
