using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// A utility class for working with expressions.
    /// </summary>
    public static class ExpressionUtils
    {
        #region Public Methods
        /// <summary>
        /// Replaces $ and % characters with their escaped equivalent.  % becomes %%, and $ becomes $$
        /// </summary>
        /// <param name="text">The text.</param>
        public static string EscapeExpressionChars(this string text)
        {
            // Null text throws. '$' and '%' do not overlap, so the order of the two replacements
            // does not matter: "5%$" becomes "5%%$$".
            if (text.Contains("$"))
            {
                text = text.Replace("$", "$$");
            }

            if(text.Contains("%"))
            {
                text = text.Replace("%", "%%");
            }

            return text;
        }


        /// <summary>
        /// Validates a directory or file path field (possibly a expression)
        /// </summary>
        /// <param name="input">The field input.</param>
        /// <param name="fieldName">The field name.</param>
        /// <param name="allowWildcards">Set to true to allow wild cards in the path</param>
        /// <param name="isDirectory">Set to true if we are validating a directory, not a file.</param>
        public static void ValidateExpressionPathField(this string input, string fieldName, bool allowWildcards = false, bool isDirectory = false)
        {
            // An empty extension list means no extension check is made.
            ValidateExpressionPathField(input, fieldName, new string[0], allowWildcards, isDirectory);
        }

        /// <summary>
        /// Validates an expression path field (possibly an expression)
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="extension">The required file extension.</param>
        /// <param name="allowWildcards">if set to <c>true</c>, allows wildcards.</param>
        public static void ValidateExpressionPathField(this string input, string fieldName, string extension, bool allowWildcards = false)
        {
            // A null or empty extension ends up accepting any file name, because
            // ValidateExtensions skips it and throws nothing.
            ValidateExpressionPathField(input, fieldName, new string[] { extension }, allowWildcards, false);
        }

        /// <summary>
        /// Validates an expression path field (possibly an expression)
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="extensions">The required file extensions.</param>
        /// <param name="allowWildcards">if set to <c>true</c>, allows wildcards.</param>
        public static void ValidateExpressionPathField(this string input, string fieldName, string[] extensions, bool allowWildcards = false)
        {
            ValidateExpressionPathField(input, fieldName, extensions, allowWildcards, false);
        }

        /// <summary>
        /// Validates the extensions for a file name.
        /// </summary>
        /// <param name="input">The input to be validated.</param>
        /// <param name="fieldName">Name of the field being validated.</param>
        /// <param name="extensions">The extensions.</param>
        /// <param name="isPartial">if set to <c>true</c> [is partial].</param>
        /// <exception cref="Continua.Shared.Exceptions.ValidationException"></exception>
        private static void ValidateExtensions(string input, string fieldName, string[] extensions, bool allowWildcards, bool isPartial)
        {
            // Text left after an expression may be empty, and that is accepted.
            if (isPartial && string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            string effectiveInput = input;

            if (allowWildcards)
            {
                // Find the index of the last wildcard
                var lastWildcard = input.LastIndexOfAny(new[] { '?', '*' });

                // If a wildcard was found, get the text after the wild card.
                if (lastWildcard > -1)
                {
                    effectiveInput = input.Substring(lastWildcard + 1);
                    isPartial = true;
                }

                // If there is not input then the wildcard is the end of the file,
                // so there are no valid extensions
                if (string.IsNullOrEmpty(effectiveInput))
                {
                    // A pattern such as "build.t*" ends in a wildcard, so any extension could
                    // match and it passes.
                    return;
                }
            }

            // Whitespace-only input skips the loop and reaches the exception below.
            if (!string.IsNullOrWhiteSpace(input))
            {
                // Check the input against all possible extensions.
                foreach (var ext in extensions)
                {
                    if (!string.IsNullOrEmpty(ext))
                    {
                        // When dealing with partial strings, we need to make sure that the
                        // end of the extension aligns with the string.
                        var extToCheck = isPartial && effectiveInput.Length < ext.Length ? ext.Substring(ext.Length - effectiveInput.Length) : ext;

                        if (effectiveInput.EndsWith(extToCheck, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return;
                        }
                    }
                }
            }

            // Throw a validation exception showing the failure and the expected extensions.
            if (extensions.Length == 1 && !string.IsNullOrEmpty(extensions[0]))
            {
                throw new ValidationException($"{fieldName} must have the extension: {string.Join(", ", extensions)}");
            }
            else if (extensions.Length != 1)
            {
                throw new ValidationException($"{fieldName} must have one of the following extensions: {string.Join(", ", extensions)}");
            }
        }

        /// <summary>
        /// Validates an expression path field (possibly an expression)
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="extensions">The extensions.</param>
        /// <param name="isDirectory">if set to <c>true</c> [is directory].</param>
        /// <exception cref="Continua.Shared.Exceptions.ValidationException">
        /// </exception>
        private static void ValidateExpressionPathField(string input, string fieldName, string[] extensions, bool allowWildcards = false, bool isDirectory = false)
        {
            // Just return if the input is null.
            if(input == null)
            {
                return;
            }

            // Trimmed so that leading or trailing spaces do not count as invalid path characters
            // or hide a leading '-'.
            var inputStr = input.Trim();

            // If wild cards are allowed, we need to check for - at the front.
            // because we can exclude using a -.
            if (allowWildcards && inputStr.StartsWith("-"))
            {
                inputStr = inputStr.Substring(1).Trim();

                // An excluded pattern is treated as a directory, so we assume
                // that the rest of the path is a directory if we see it.
                isDirectory = true;
            }

            // If the path (or part of the path) is an expression, we need to check the size of the rest of it.
            if (inputStr.IsExpression())
            {
                // Get the end of the expression.
                string stringToCheck = ExpressionUtils.GetStringAfterExpression(inputStr);

                // If it is empty, just return.
                // When the path is $InstallationSourceSiteFolder$, then
                // $InstallationSourceSiteFolder$ should be treated as valid.
                if (string.IsNullOrEmpty(stringToCheck))
                {
                    return;
                }

                //Remove the escape characters so that we're corrently reading the string.
                stringToCheck = stringToCheck.Replace("$$", "$").Replace("%%", "%");

                // Only the text after the last expression is checked, because the expression's
                // value is unknown until expansion. "$Out$\app.zip" is checked as "\app.zip".
                if (isDirectory)
                {
                    if (PathUtilities.CheckForInvalidPathChars(stringToCheck, allowWildcards))
                        throw new ValidationException($"{fieldName} contains invalid characters");
                }
                else
                {
                    // Check for invalid file path name after the expression
                    if (PathUtilities.CheckForInvalidFilePathChars(stringToCheck, allowWildcards))
                        throw new ValidationException($"{fieldName} contains invalid characters");

                    if (extensions != null && extensions.Length > 0)
                    {
                        // Passed as partial because an expression can supply the start of the file
                        // name, as in "$Name$ip" for ".zip".
                        ValidateExtensions(stringToCheck, fieldName, extensions, allowWildcards, true);
                    }
                }
            }
            else
            {
                //If a path or path is an expression, we still want to valid the rest of the path.
                // $ProjectPath$\TempBuildFile*.ext
                if (isDirectory)
                {
                    if (PathUtilities.CheckForInvalidPathChars(inputStr, allowWildcards))
                        throw new ValidationException($"{fieldName} contains invalid characters");
                }
                else
                {
                    // Check for invalid characters for the whole path.
                    if (PathUtilities.CheckForInvalidFilePathChars(inputStr, allowWildcards))
                        throw new ValidationException($"{fieldName} contains invalid characters");

                    if (extensions != null && extensions.Length > 0)
                    {
                        //Remove the escape characters so that we can correctly read the extension.
                        inputStr = inputStr.Replace("$$", "$").Replace("%%", "%");
                        // The character check above runs on the escaped text. Only the extension
                        // check sees the unescaped form.
                        ValidateExtensions(inputStr, fieldName, extensions, allowWildcards, false);
                    }
                }
            }
        }
        #endregion Public Methods

        #region Private Fields
        /// <summary>
        /// Matches $name$ (word characters, '-', '.', brackets and braces) and %name% (word
        /// characters and '-'). Matches are replaced so their delimiters are not flagged as path
        /// characters.
        /// </summary>
        private static readonly Regex _regexExpressions = new Regex(@"(\$[\w\d\-\.\(\)\{\}]+\$)|(\%[\w\d\-]+\%)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        #endregion Private Fields
        /// <summary>
        /// Validates the url expression field (possibly an expression)
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="uriKind">Kind of the URI.</param>
        /// <exception cref="Continua.Shared.Exceptions.ValidationException"></exception>
        /// <exception cref="Continua.Shared.Exceptions.ValidationException"></exception>
        public static void ValidateExpressionUrlField(this string input, string fieldName, UriKind uriKind = UriKind.Absolute)
        {
            // Bail out if there is no input.
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            // Trimmed so that surrounding spaces do not make Uri.TryCreate fail.
            string inputStr = input.Trim();

            // If the url is an expression, it is always valid.
            if (inputStr.IsExpression())
            {
                // Input recognised by IsExpression is accepted without parsing, because its value
                // is only known after expansion.
                return;
            }

            // Try the create a uri with the URI kind.
            if (!Uri.TryCreate(inputStr, uriKind, out Uri uri))
            {
                // Relative URLs fail here unless uriKind allows them.
                throw new ValidationException($"{fieldName} is an invalid URL");
            }
        }

        /// <summary>
        /// Gets the text after the expression in a string
        /// </summary>
        /// <param name="input">The string to get the text after the expression.</param>
        /// <returns>The text after the last expression.</returns>
        public static string GetStringAfterExpression(string input)
        {
            // If there is no expression in the string, just return the input.
            if (!input.IsExpression())
            {
                // When IsExpression finds an expression, the escape pairs in the string are
                // replaced by "__" before searching. The replacement is the same length, so its
                // indices still match the original input.
                return input;
            }

            // We can have multiple variables end with different delimiters
            // that are not nested so we need to know which one happened last.
            var variableEndTokens = new char[] { '%', '$' };

            // If there are expression escape characters, we need to replace
            // them with different characters so that we can get the last
            // index of the actual expressions.
            var replacedExpressionChars = input.Replace("$$", "__").Replace("%%", "__");

            // For each index of the specified tokens in the string, select the
            // larges index to use as a starting point for gathering the text
            // after the expression.
            int finalIndex = replacedExpressionChars.LastIndexOfAny(variableEndTokens);

            // If we found the index of an end expression variable token and
            // it is not at the end of the file path, we need to then remove the
            // beginning of the path.
            if (finalIndex >= 0)
            {
                // Remove the start of the path after the expression.
                var ext = input.Substring(finalIndex + 1);
                // The substring is taken from the original, so escapes stay doubled:
                // "$Dir$\a$$b.txt" gives "\a$$b.txt".
                return ext;
            }
            else
            {
                // There is no ending expression token so the whole string is just
                // an expression.
                return input;
            }
        }
        /// <summary>
        /// Validates the ant pattern paths.
        /// </summary>
        /// <param name="listOfFilePaths">The list of file paths.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <exception cref="Continua.Shared.Exceptions.ValidationException">
        /// </exception>
        public static void ValidateAntPatternPaths(string listOfFilePaths, string fieldName)
        {
            // Bail out early if there are no paths.
            if (string.IsNullOrEmpty(listOfFilePaths))
            {
                return;
            }

            // Get each path line and check it.
            string[] lines = listOfFilePaths.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Each CR- or LF-separated line is checked on its own, and blank lines are dropped by
            // the split.
            foreach (var line in lines)
            {
                // Flag to indicate we have found an ending expression character.
                var isInExpressionPercent = false;
                // Only parity is tracked: an escaped "$$" toggles twice and counts as balanced,
                // and the order of pairs is not checked.
                var isInExpressionDollar = false;

                // Find any instance of  an odd number of % and $.
                foreach (var lineCharacter in line)
                {
                    // If we find a $, toggle whether we are in an expression.
                    if (lineCharacter == '$')
                    {
                        isInExpressionDollar = !isInExpressionDollar;
                    }

                    // If we find a %, toggle whether we are in an expression.
                    if (lineCharacter == '%')
                    {
                        isInExpressionPercent = !isInExpressionPercent;
                    }
                }

                // If we are still in an expression, it indicates that an odd
                // number of  expression wrapping characters was used.
                if (isInExpressionDollar || isInExpressionPercent)
                {
                    // One unbalanced line rejects the whole list.
                    throw new ValidationException($"{fieldName} contains odd number of expression characters.");
                }

                // Expressions are OK (and necessary), but need to be removed
                // so that checking for characters will not flag the expressions
                var lineToCheck = _regexExpressions.Replace(line, "_");

                // Check the rest of the characters. * are allowed in the ant pattern
                if (PathUtilities.CheckForInvalidFilePathChars(lineToCheck, true))
                {
                    throw new ValidationException($"{fieldName} contains invalid path characters.");
                }
            }
        }
    }
}
