/*
 * Turns lines of the form key=value into a dictionary. It splits each line on '=' signs outside
 * double quotes, trims both parts and strips their quotes. Blank lines are skipped, and a line
 * without exactly one unquoted '=' throws a ValidationException.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Shared.Utils
{
    public static class PropertyListParser
    {
        /// <summary>
        /// Matches '=' only when an even number of double quotes follows it to the end of the line,
        /// which means the '=' is not inside quotes. For example, a="x=y" splits only at the first
        /// '='.
        /// </summary>
        private static readonly Regex splitRegex = new Regex("\\=(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)", RegexOptions.Compiled);

        public static Dictionary<string, string> PropertyArrayToDictionary(string[] propertyArray)
        {
            var dict = new Dictionary<string, string>();
            foreach (var propStrings in propertyArray)
            {
                if (string.IsNullOrWhiteSpace(propStrings))
                {
                    continue;
                }

                //parse using regex
                var parts = splitRegex.Split(propStrings);

                // For example, "a=b=c" gives three parts and "abc" gives one, so both throw.
                if (parts.Length != 2)
                {
                    throw new ValidationException($"The line '{propStrings}' has an invalid syntax");
                }

                // Quote removal happens after the trim, so spaces around the quoted text do not
                // block it.
                var key = parts[0].Trim().RemoveQuotes (false, '"');
                var value = parts[1].Trim().RemoveQuotes(false, '"');
                // A repeated key does not throw; the later line's value replaces the earlier one.
                dict[key] = value;
            }

            return dict;
        }
    }
}
