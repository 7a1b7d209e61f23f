using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Creates and reads encrypted, short-lived tokens that bind a user SID to the host address
    /// that requested them.
    /// </summary>
    public static class AuthenticationToken
    {
        private const string dateTimeFormat = "yyyyMMddHHmmssffffff";
        private const char padChar = '|';
        private const int maxSidLength = 184;
        private const int maxHostAddressLength = 45;
        public const int TokenDurationInSeconds = 20;
        private const int randomPaddingCharactersLength = 3;

        public const string CookieName = "Continua-auth";
        public const string WindowsModeCookieName = "Continua-winmode";

        /// <summary>
        /// Plain text is 3+45+3+184+3+20+3 = 261 characters, always in this order. RetrieveValidSid
        /// parses by these fixed widths, which assumes each Random.GetRandomString call returns
        /// exactly randomPaddingCharactersLength characters.
        /// </summary>
        public static string Create(string userSid, string hostAddress, string key, string iv)
        {
            // Prepare the User Sid by trimming and padding to ensure it's the same length each time
            if (userSid.Length > maxSidLength)
            {
                // An overlong SID keeps its last maxSidLength characters. The padding is later
                // trimmed off, so any '|' at the SID's own ends is removed along with it.
                userSid = userSid.Substring(userSid.Length - maxSidLength);
            }
            userSid = userSid.PadLeft(maxSidLength, padChar);

            // Prepare the Host Address, padding to ensure it's the same length each time
            if (hostAddress.Length > maxHostAddressLength)
            {
                // The host address also keeps its end. It is later compared, trimmed, against the
                // full current address.
                hostAddress = hostAddress.Substring(hostAddress.Length - maxHostAddressLength);
            }
            hostAddress = hostAddress.PadRight(maxHostAddressLength, padChar);

            // Exactly 20 digits with no zone designator, so the width matches
            // dateTimeFormat.Length.
            var timestamp = DateTime.UtcNow.ToString(dateTimeFormat);

            string token = Random.GetRandomString(randomPaddingCharactersLength)
                           + hostAddress
                           + Random.GetRandomString(randomPaddingCharactersLength)
                           + userSid
                           + Random.GetRandomString(randomPaddingCharactersLength)
                           + timestamp
                           + Random.GetRandomString(randomPaddingCharactersLength);

            // Token is encrypted
            return token.Encrypt(key, iv);
        }

        /// <summary>
        /// Returns the SID, or null on any failure. It never throws; reasons go only to DebugLog,
        /// which may be null.
        /// </summary>
        public static string RetrieveValidSid(string encryptedAuthenticationToken, string currentHostAddress, string key, string iv, Action<string> DebugLog)
        {
            // Validation of this is done to prevent sid spoofing

            try
            {
                // - Decrypt (this is symmetrical so it is easy to do)
                // - Drop first 3
                // - Find and remove padding, ensure that the host IP address is retrieved from a fixed length position
                // - verify host IP address matches
                // - drop next 3
                // - find actual sid thru removal of padding, get as much of the end of the string as we need
                // - drop next 3
                // - verify token not created more than 20 seconds ago
                // - drop final 3
                // - Return token

                string decryptedAuthenticationToken;
                try
                {
                    decryptedAuthenticationToken = encryptedAuthenticationToken.Decrypt(key, iv);
                }
                catch (Exception e)
                {
                    DebugLog?.Invoke("Failed to decrypt authentication token: " + e.Message);
                    return null;
                }

                // Every group has a fixed width, so only a decrypted string of exactly 261
                // characters matches.
                var regex = new Regex($@"^(?<a>.{{{randomPaddingCharactersLength}}})(?<b>.{{{maxHostAddressLength}}})(?<c>.{{{randomPaddingCharactersLength}}})(?<d>.{{{maxSidLength}}})(?<e>.{{{randomPaddingCharactersLength}}})(?<f>.{{{dateTimeFormat.Length}}})(?<g>.{{{randomPaddingCharactersLength}}})$");
                var match = regex.Match(decryptedAuthenticationToken);
                if (match == null || match.Groups.Count < 7) //full match + 6 custom groups
                {
                    DebugLog?.Invoke("Authentication token did not match required pattern.");
                    return null;
                }

                string hostIp = match.Groups["b"].Value.Trim(padChar);
                if (hostIp != currentHostAddress)
                {
                    DebugLog?.Invoke($"Authentication token was created for a different host address '{hostIp}'. Current user host address is '{currentHostAddress}'.");
                    return null;
                }

                string timestampString = match.Groups["f"].Value;
                // The stored stamp has no zone, so "Z" plus the "K" specifier makes it parse as
                // UTC.
                if (!timestampString.EndsWith("Z")) // add UTC 0 timezone indicator if it's not explicit in the timestamp
                {
                    timestampString = timestampString + "Z";
                }

                if (!DateTime.TryParseExact(timestampString, dateTimeFormat + "K", null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime timestamp))
                {
                    DebugLog?.Invoke("Could not parse date time string in authentication token: " + timestampString + ".");
                    return null;
                }

                var diff = (DateTime.UtcNow - timestamp);
                if (diff.TotalSeconds > TokenDurationInSeconds)
                {
                    DebugLog?.Invoke($"Authentication token timestamp was not created within the last {TokenDurationInSeconds} seconds.");
                    return null;
                }

                // Return the SID
                var tokenSid = match.Groups["d"].Value.Trim(padChar);
                return tokenSid;
            }
            catch (Exception ex)
            {
                DebugLog?.Invoke("An error occurred while retrieving SID from authentication token: " + ex.ToDetailedString() + ".");
                return null;
            }
        }

        /// <summary>
        /// Deterministic: the same identifier always yields the same key and IV. identifier must
        /// not be null.
        /// </summary>
        public static (string Key, string IV) CalculateKeys(string identifier)
        {
            const int keyLength = 256;
            const int ivLength = 16;

            //set the starting bytes filter with the current identifier.
            string longStringIdentifier = identifier;

            //concatenate the filter with itself until it is long enough for both the key and the IV.
            int counter = 0;
            // Repeats the identifier until there are at least 272 characters. For example, a
            // 100-character identifier grows to 203 and then 306.
            while (longStringIdentifier.Length < keyLength + ivLength)
            {
                longStringIdentifier = longStringIdentifier + $":{counter++}:{identifier}";
            }

            // ASCII gives one byte per character, so the byte counts below line up with the
            // character counts.
            byte[] identifierBytes = System.Text.Encoding.ASCII.GetBytes(longStringIdentifier);

            var randomKeyBytes = identifierBytes.Take(keyLength);
            var randomIvBytes = identifierBytes.Skip(keyLength).Take(ivLength);
            string randomKey = Convert.ToBase64String(randomKeyBytes.ToArray());
            string randomIv = Convert.ToBase64String(randomIvBytes.ToArray());

            return (randomKey, randomIv);
        }
    }
}
