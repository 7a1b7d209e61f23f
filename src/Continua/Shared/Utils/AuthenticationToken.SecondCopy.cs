using System;
using System.Text.RegularExpressions;
using Continua.Shared.Extensions;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Provides methods to encrypt/decrypt an authentication token.
    /// </summary>
    public class AuthenticationToken
    {
        /// <summary>
        /// 20 characters long, which fixes the width of group f when parsing.
        /// </summary>
        private const string dateTimeFormat = "yyyyMMddHHmmssffffff";

        /// <summary>
        /// The character used to pad the token parts to their fixed lengths.
        /// </summary>
        private const char padChar = '|';

        /// <summary>
        /// Max sid length.
        /// </summary>
        private const int maxSidLength = 184;

        /// <summary>
        /// Max host address length.
        /// </summary>
        private const int maxHostAddressLength = 45;

        /// <summary>
        /// RetrieveValidSid rejects tokens whose timestamp is more than this many seconds old.
        /// </summary>
        public const int TokenDurationInSeconds = 5;
        private const int randomPaddingCharactersLength = 3;
        public const string CookieName = "Continua-auth";
        public const string WindowsModeCookieName = "Continua-winmode";

        /// <summary>
        /// Plain layout: 3 random, host (45), 3 random, SID (184), 3 random, UTC timestamp (20), 3
        /// random, which is 261 characters before encryption.
        /// </summary>
        public static string Create(string userSid, string hostAddress)
        {
            //limit our sid to some max size.
            if (userSid.Length > maxSidLength)
            {
                // Keeps only the last 184 characters, so an over-long SID loses its start.
                userSid = userSid.Substring(userSid.Length - maxSidLength);
            }

            //pad our sid to the max length.
            userSid = userSid.PadLeft(maxSidLength, padChar);

            // Hosts longer than 45 characters keep their last 45. They then never equal the full
            // address compared in RetrieveValidSid.
            if (hostAddress.Length > maxHostAddressLength)
            {
                hostAddress = hostAddress.Substring(hostAddress.Length - maxHostAddressLength);
            }

            //pad our host address to the max length.
            hostAddress = hostAddress.PadRight(maxHostAddressLength, padChar);

            var currentDateTimeString = System.DateTime.UtcNow.ToString(dateTimeFormat);

            var prefix = Random.GetRandomString(randomPaddingCharactersLength);
            var hostAddressPart = hostAddress;
            var middleFirst = Random.GetRandomString(randomPaddingCharactersLength);
            var sidPart = userSid;
            var middleSecond = Random.GetRandomString(randomPaddingCharactersLength);
            var currentDateTime = currentDateTimeString;
            var suffix = Random.GetRandomString(randomPaddingCharactersLength);

            var unencryptedResult = string.Format("{0}{1}{2}{3}{4}{5}{6}"
                                                  , prefix
                                                  , hostAddressPart
                                                  , middleFirst
                                                  , sidPart
                                                  , middleSecond
                                                  , currentDateTime
                                                  , suffix);

            //encrypt our token
            return unencryptedResult.Encrypt();
        }

        /// <summary>
        /// Returns the sid held in a valid encrypted authentication token.
        /// </summary>
        /// <param name="encryptedAuthenticationToken">The encrypted authentication token.</param>
        /// <param name="currentHostAddress">Current host address (the ip address of the server the user is currently connecting to).</param>
        public static string RetrieveValidSid(string encryptedAuthenticationToken, string currentHostAddress)
        {
            var unencryptedToken = encryptedAuthenticationToken.Decrypt();

            // With the constants this becomes
            // ^(?<a>.{3})(?<b>.{45})(?<c>.{3})(?<d>.{184})(?<e>.{3})(?<f>.{20})(?<g>.{3})$, so
            // only a 261-character plain token can match.
            var regex = new Regex(string.Format("^(?<a>.{{{3}}})(?<b>.{{{0}}})(?<c>.{{{3}}})(?<d>.{{{1}}})(?<e>.{{{3}}})(?<f>.{{{2}}})(?<g>.{{{3}}})$"
                                                , maxHostAddressLength
                                                , maxSidLength
                                                , dateTimeFormat.Length
                                                , randomPaddingCharactersLength));

            var match = regex.Match(unencryptedToken);

            if (match == null || match.Groups.Count < 7)
            {
                return null;
            }

            var hostAddressGroup = match.Groups["b"];
            // Trimming removes the pad characters on both ends. A host that itself begins or ends
            // with '|' loses those characters too.
            var hostAddress = hostAddressGroup.Value.Trim(padChar);
            // Exact, case-sensitive string comparison with the caller's address.
            if (hostAddress != currentHostAddress)
            {
                //ip address stored in the authentication token does not match our ip address.
                return null;
            }

            var currentDateTimeGroup = match.Groups["f"];
            var currentDateTimeString = currentDateTimeGroup.Value;

            DateTime currentDateTime;
            if (!DateTime.TryParseExact(currentDateTimeString,
                                        dateTimeFormat,
                                        null,
                                        System.Globalization.DateTimeStyles.None,
                                        out currentDateTime))
            {
                //failed to parse.
                //an authentication token should encrypt the current date time as a string value.
                //the conversion should work.  if it doesn't then assume we are a fake.
                return null;
            }

            var utcNow = DateTime.UtcNow;
            var timeSpan = utcNow - currentDateTime;

            //check the time span
            //Make sure we check that the seconds are greater, as an authentication token could be created X seconds in the past.
            if (timeSpan.TotalSeconds > TokenDurationInSeconds)
            {
                //authentication token is too old.
                return null;
            }

            //retrieve the sid from our authentication token.
            var sidGroup = match.Groups["d"];
            // Returns the SID as stored, including any truncation applied in Create.
            var sid = sidGroup.Value.Trim(padChar);
            return sid;
        }
    }
}
