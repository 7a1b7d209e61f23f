/*
 * Exposes a library of text functions and properties for a text value inside a query language.
 * TryGetMember maps a member name, ignoring case, to a new property or function descriptor. That
 * descriptor binds this instance, a result descriptor that declares the produced value's kind, one
 * of the protected Func methods and its parameter definitions. Each Func method takes the parent
 * descriptor and an array of string parameters, reads the parent's text through
 * GetParentValueAsString, and checks the parameter count and format. It then returns the
 * transformed value or throws a QueryException naming the parent's FullPath. GetMemberNames lists
 * the same members in display casing, and the only state shared between calls is the static
 * compiled newline regex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    /// <summary>
    /// Text-valued descriptor whose members are resolved by name in TryGetMember; HasMembers and
    /// IsValueType both report true for it.
    /// </summary>
    public class TextDescriptor : StringValueDescriptor, ITextDescriptor
    {
        /// <summary>
        /// A null value is replaced by the empty string before it reaches the base constructor, so
        /// a descriptor built from a value never hands null to StringValueDescriptor.
        /// </summary>
        public TextDescriptor(string value)
            : base(value ?? string.Empty)
        {
        }

        /// <summary>
        /// Valueless form, used in TryGetMember as the result descriptor of functions that produce
        /// text.
        /// </summary>
        public TextDescriptor()
        {
        }

        /// <summary>
        /// Takes no parameters; a null or empty value is returned as it is, and any other text goes
        /// through the culture-sensitive string.ToLower(), so "ABC" becomes "abc".
        /// </summary>
        protected object ToLowerFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "ToLower");
            // Zero is the only accepted count, so even a single parameter is reported as too many.
            if (parameters.Length != 0)
                throw new QueryException("Too many parameters provided for ToLower function on '" + parent.FullPath + "'");

            return string.IsNullOrEmpty(parentValue) ? parentValue : parentValue.ToLower();
        }

        /// <summary>
        /// Mirror of ToLowerFunc using string.ToUpper(); null or empty text is passed through
        /// unchanged, so "abc" becomes "ABC".
        /// </summary>
        protected object ToUpperFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "ToUpper");
            if (parameters.Length != 0)
                throw new QueryException("Too many parameters provided for ToUpper function on '" + parent.FullPath + "'");

            return string.IsNullOrEmpty(parentValue) ? parentValue : parentValue.ToUpper();
        }

        /// <summary>
        /// Accepts two or three parameters, the same count rule as RegexReplaceFunc, since both are
        /// registered under the one "replace" member; parameters[0] is the literal text to find and
        /// parameters[1] its replacement.
        /// </summary>
        protected object ReplaceFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "Replace");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for Replace function on '" + parent.FullPath + "'");
            // The earlier check only picks the message for zero parameters; this one rejects a
            // single parameter and anything above three.
            if (parameters.Length < 2 || parameters.Length > 3)
                throw new QueryException("Wrong number of parameters provided for Replace function on '" + parent.FullPath + "'");
            string oldValue = parameters[0];
            string newValue = parameters[1];
            // string.Replace throws on an empty oldValue, so that case becomes a QueryException,
            // but only when there is text to search; with null or empty parent text the return
            // below hands the parent value back before Replace is called.
            if (string.IsNullOrEmpty(oldValue) && !string.IsNullOrEmpty(parentValue))
                throw new QueryException("Parameter oldValue is empty for Replace function on '" + parent.FullPath + "'");
            // Parameter 3 (if present) is ignoreCase, but we can't do anything about that here

            return string.IsNullOrEmpty(parentValue) ? parentValue : parentValue.Replace(oldValue, newValue);
        }

        /// <summary>
        /// Regex form of replace: parameters[0] is the pattern and parameters[1] the replacement,
        /// which may use regex substitutions such as $1. For example "a1b22" with pattern "\d+" and
        /// replacement "#" gives "a#b#", because every match is replaced.
        /// </summary>
        protected object RegexReplaceFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "RegexReplace");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for Replace function on '" + parent.FullPath + "'");
            if (parameters.Length < 2 || parameters.Length > 3)
                throw new QueryException("Wrong number of parameters provided for Replace function on '" + parent.FullPath + "'");
            string oldValue = parameters[0];
            string newValue = parameters[1];

            var options = RegexOptions.None;
            // The optional third parameter goes through bool.TryParse, so "true" or "False" are
            // accepted and "1" throws; only true switches to IgnoreCase, while false leaves
            // RegexOptions.None.
            if (parameters.Length > 2)
            {
                // Parameter 3 (if present) is ignoreCase
                bool ignoreCase;
                if (!bool.TryParse(parameters[2], out ignoreCase))
                    throw new QueryException("Parameter '" + parameters[2] + "' is not a valid boolean for Replace function on '" + parent.FullPath + "'");

                if (ignoreCase)
                    options = RegexOptions.IgnoreCase;
            }

            // Unlike ReplaceFunc there is no empty-text shortcut here; the pattern is compiled on
            // every call, and an invalid pattern makes Regex.Replace throw its own
            // ArgumentException rather than a QueryException.
            return Regex.Replace(parentValue, oldValue, newValue, options);
        }

        /// <summary>
        /// startIndex is required and length optional; both must parse as non-negative integers.
        /// Zero passes even though the message says positive, and the out-of-range handling is
        /// delegated to the SafeSubstring extension.
        /// </summary>
        protected object SubstringFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "Substring");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for Substring function on '" + parent.FullPath + "'");
            if (parameters.Length > 2)
                throw new QueryException("Too many parameters provided for Substring function on '" + parent.FullPath + "'");

            int startIndex;
            // int.TryParse fails for non-numeric text and for values beyond the int range such as
            // "99999999999", so both cases report the same QueryException as a negative number.
            if (int.TryParse(parameters[0], out startIndex) == false || startIndex < 0)
                throw new QueryException("Parameter '" + parameters[0] + "' is not a positive integer for Substring function on '" + parent.FullPath + "'");

            if (parameters.Length < 2)
                return parentValue.SafeSubstring(startIndex);

            int length;
            if (int.TryParse(parameters[1], out length) == false || length < 0)
                throw new QueryException("Parameter '" + parameters[1] + "' is not a positive integer for Substring function on '" + parent.FullPath + "'");

            return parentValue.SafeSubstring(startIndex, length);
        }

        /// <summary>
        /// Clamps instead of throwing on ranges past the end. With "abcdef": Remove(7) returns
        /// "abcdef" unchanged, Remove(4) gives "abcd", Remove(4, 10) has 4 + 10 &gt; 6 and so also
        /// gives "abcd", and Remove(1, 2) gives "adef".
        /// </summary>
        protected object RemoveFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "Remove");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for Remove function on '" + parent.FullPath + "'");
            if (parameters.Length > 2)
                throw new QueryException("Too many parameters provided for Remove function on '" + parent.FullPath + "'");

            int startIndex;
            if (int.TryParse(parameters[0], out startIndex) == false || startIndex < 0)
                throw new QueryException("Parameter '" + parameters[0] + "' is not a positive integer for Remove function on '" + parent.FullPath + "'");

            // A startIndex equal to the length is let through, and string.Remove accepts it and
            // returns the whole text, so only indexes strictly beyond the end need this shortcut.
            if (startIndex > parentValue.Length)
                return parentValue;

            if (parameters.Length < 2)
                return parentValue.Remove(startIndex);

            int count;
            if (int.TryParse(parameters[1], out count) == false || count < 0)
                throw new QueryException("Parameter '" + parameters[1] + "' is not a positive integer for Remove function on '" + parent.FullPath + "'");

            // When the count would run past the end, everything from startIndex onward is removed
            // instead.
            if (startIndex + count > parentValue.Length)
                return parentValue.Remove(startIndex);

            return parentValue.Remove(startIndex, count);
        }

        /// <summary>
        /// Needs exactly two parameters, an index and the text to insert. An index past the end is
        /// clamped to the end, so inserting "X" at 10 into "abc" gives "abcX" rather than an
        /// exception.
        /// </summary>
        protected object InsertFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "Insert");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for Insert function on '" + parent.FullPath + "'");
            if (parameters.Length != 2)
                throw new QueryException("Wrong number of parameters provided for Insert function on '" + parent.FullPath + "'");

            int startIndex;
            if (int.TryParse(parameters[0], out startIndex) == false || startIndex < 0)
                throw new QueryException("Parameter '" + parameters[0] + "' is not a positive integer for Insert function on '" + parent.FullPath + "'");

            if (startIndex > parentValue.Length)
                startIndex = parentValue.Length;

            // A null insert text is turned into a QueryException here, so string.Insert is never
            // handed null.
            if (parameters[1] == null)
                throw new QueryException("Second parameter is null for Insert function on '" + parent.FullPath + "'");

            return parentValue.Insert(startIndex, parameters[1]);
        }

        /// <summary>
        /// Exactly one parameter is required; a null or empty suffix returns the parent text
        /// unchanged, otherwise the two are concatenated, so "file" with ".txt" gives "file.txt".
        /// </summary>
        protected object AppendFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "Append");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for Append function on '" + parent.FullPath + "'");
            if (parameters.Length > 1)
                throw new QueryException("Too many parameters provided for Append function on '" + parent.FullPath + "'");

            return string.IsNullOrEmpty(parameters[0]) ? parentValue : parentValue + parameters[0];
        }

        /// <summary>
        /// totalWidth must be a non-negative integer; a width at or below the current length leaves
        /// the text unchanged. Without a second parameter the padding is spaces, and with one "42"
        /// padded to 5 with "0" gives "00042".
        /// </summary>
        protected object PadLeftFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "PadLeft");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for PadLeft function on '" + parent.FullPath + "'");
            if (parameters.Length > 2)
                throw new QueryException("Too many parameters provided for PadLeft function on '" + parent.FullPath + "'");

            int totalWidth;
            if (int.TryParse(parameters[0], out totalWidth) == false || totalWidth < 0)
                throw new QueryException("Parameter '" + parameters[0] + "' is not a positive integer for PadLeft function on '" + parent.FullPath + "'");

            if (parameters.Length < 2)
                return parentValue.PadLeft(totalWidth);

            char paddingChar;
            // char.TryParse succeeds only for a string of exactly one character, so "00" or an
            // empty string are rejected as padding.
            if (char.TryParse(parameters[1], out paddingChar) == false)
                throw new QueryException("Parameter '" + parameters[1] + "' is not a single character for PadLeft function on '" + parent.FullPath + "'");

            return parentValue.PadLeft(totalWidth, paddingChar);
        }

        /// <summary>
        /// Same rules as PadLeftFunc but pads on the right, so "ab" padded to 4 with "." gives
        /// "ab..".
        /// </summary>
        protected object PadRightFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "PadRight");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for PadRight function on '" + parent.FullPath + "'");
            if (parameters.Length > 2)
                throw new QueryException("Too many parameters provided for PadRight function on '" + parent.FullPath + "'");

            int totalWidth;
            if (int.TryParse(parameters[0], out totalWidth) == false || totalWidth < 0)
                throw new QueryException("Parameter '" + parameters[0] + "' is not a positive integer for PadRight function on '" + parent.FullPath + "'");

            if (parameters.Length < 2)
                return parentValue.PadRight(totalWidth);

            char paddingChar;
            if (char.TryParse(parameters[1], out paddingChar) == false)
                throw new QueryException("Parameter '" + parameters[1] + "' is not a single character for PadRight function on '" + parent.FullPath + "'");

            return parentValue.PadRight(totalWidth, paddingChar);
        }

        /// <summary>
        /// Takes zero or one parameter; with none, or an empty one, whitespace is trimmed.
        /// Otherwise each character of the parameter is trimmed on its own, not the string as a
        /// whole, so "xyhixx" trimmed with "xy" gives "hi".
        /// </summary>
        protected object TrimFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "Trim");
            if (parameters.Length > 1)
                throw new QueryException("Too many parameters provided for Trim function on '" + parent.FullPath + "'");

            if (parameters.Length < 1 || parameters[0].Length < 1)
                return parentValue.Trim();

            return parentValue.Trim(parameters[0].ToCharArray());
        }

        /// <summary>
        /// Same parameter rule as TrimFunc, applied only to the start, so "xyhixx" with "xy" gives
        /// "hixx".
        /// </summary>
        protected object TrimStartFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "TrimStart");
            if (parameters.Length > 1)
                throw new QueryException("Too many parameters provided for TrimStart function on '" + parent.FullPath + "'");

            if (parameters.Length < 1 || parameters[0].Length < 1)
                return parentValue.TrimStart();

            return parentValue.TrimStart(parameters[0].ToCharArray());
        }

        /// <summary>
        /// Same parameter rule as TrimFunc, applied only to the end, so "xyhixx" with "xy" gives
        /// "xyhi".
        /// </summary>
        protected object TrimEndFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "TrimEnd");
            if (parameters.Length > 1)
                throw new QueryException("Too many parameters provided for TrimEnd function on '" + parent.FullPath + "'");

            if (parameters.Length < 1 || parameters[0].Length < 1)
                return parentValue.TrimEnd();

            return parentValue.TrimEnd(parameters[0].ToCharArray());
        }

        /// <summary>
        /// Converts the text with decimal.TryParse, which uses the current culture's number format;
        /// null, empty or unparseable text such as "abc" yields zero instead of an error.
        /// </summary>
        protected object ToNumberFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "ToNumber");
            if (parameters.Length != 0)
                throw new QueryException("Too many parameters provided for ToNumber function on '" + parent.FullPath + "'");

            // The fallback here and after a failed parse is a boxed int 0, while a successful
            // parse returns a boxed decimal, so callers receive two different runtime types.
            if (string.IsNullOrEmpty(parentValue))
                return 0;

            decimal result;
            if (!decimal.TryParse(parentValue, out result))
                return 0;

            return result;
        }

        /// <summary>
        /// Takes no parameters and always returns a boxed bool; TryGetMember pairs it with a
        /// BooleanDescriptor so boolean members can follow it.
        /// </summary>
        protected object ToBooleanFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "ToBoolean");
            if (parameters.Length != 0)
                throw new QueryException("Too many parameters provided for ToBoolean function on '" + parent.FullPath + "'");

            // On empty or invalid input this returns false.
            if (string.IsNullOrEmpty(parentValue))
                return false;

            bool result;
            // bool.TryParse accepts only "true" or "false", in any case and with surrounding
            // whitespace. Any other text, such as "1" or "yes", falls back to false.
            if (!bool.TryParse(parentValue, out result))
                return false;

            return result;
        }

        /// <summary>
        /// Backs the Length property rather than a function, so it receives no parameter array;
        /// null or empty text gives 0, otherwise the count of UTF-16 characters, so "hello" gives
        /// 5.
        /// </summary>
        protected object LengthFunc(IDescriptor parent)
        {
            string parentValue = GetParentValueAsString(parent, "Length");
            return string.IsNullOrEmpty(parentValue) ? 0 : parentValue.Length;
        }

        /// <summary>
        /// Takes the text to find and an optional ignoreCase flag. An empty search string returns
        /// false here, whereas string.Contains would report true for it.
        /// </summary>
        protected object ContainsFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "Contains");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for Contains function on '" + parent.FullPath + "'");
            if (parameters.Length > 2)
                throw new QueryException("Too many parameters provided for Contains function on '" + parent.FullPath + "'");

            var stringToCheck = parameters[0];
            if (string.IsNullOrEmpty(stringToCheck))
                return false;

            if (parameters.Length > 1)
            {
                bool ignoreCase;
                if (!bool.TryParse(parameters[1], out ignoreCase))
                    throw new QueryException("Parameter '" + parameters[1] + "' is not a valid boolean for Contains function on '" + parent.FullPath + "'");

                // Case-insensitive matching lower-cases both sides with the current culture
                // instead of using an ordinal comparison, so "Hello World" containing "WORLD" with
                // "true" gives true.
                if (ignoreCase)
                {
                    stringToCheck = stringToCheck.ToLower();
                    parentValue = parentValue.ToLower();
                }
            }

            return parentValue.Contains(stringToCheck);
        }

        /// <summary>
        /// Splits on any single character of parameters[0], with optional trimWhitespace and
        /// removeEmptyEntries flags in that order. Empty entries are removed before trimming, so
        /// "a, ,b" split on "," with both flags set gives "a", "", "b".
        /// </summary>
        protected object SplitFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "Split");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for Split function on '" + parent.FullPath + "'");
            if (parameters.Length > 3)
                throw new QueryException("Too many parameters provided for Split function on '" + parent.FullPath + "'");

            // Each character is its own separator; an empty separators string yields an empty
            // array, and string.Split then splits on whitespace.
            var separators = parameters[0].ToCharArray();

            var trimWhitespace = false;
            if (parameters.Length > 1)
            {
                bool trim;
                if (!bool.TryParse(parameters[1], out trim))
                    throw new QueryException("Parameter '" + parameters[1] + "' is not a valid boolean for Split function on '" + parent.FullPath + "'");
                if (trim)
                    trimWhitespace = true;
            }
            var removeEmptyEntries = StringSplitOptions.None;
            if (parameters.Length > 2)
            {
                bool remove;
                if (!bool.TryParse(parameters[2], out remove))
                    throw new QueryException("Parameter '" + parameters[2] + "' is not a valid boolean for Split function on '" + parent.FullPath + "'");
                if (remove)
                    removeEmptyEntries = StringSplitOptions.RemoveEmptyEntries;
            }

            var result = parentValue.Split(separators, removeEmptyEntries);
            // An empty result, for instance when removeEmptyEntries drops every entry, is returned
            // as a fresh empty array.
            if (result == null || result.Length < 1)
                return new string[] { };

            if (trimWhitespace)
            {
                for (int i = 0; i < result.Length; i++)
                {
                    // Trims in place on the array Split returned, so no second array is built.
                    result[i] = result[i]?.Trim();
                }
            }
            return result;
        }

        /// <summary>
        /// Parameters are, in order, separators, quoteType, trimQuotes, trimWhitespace and
        /// removeEmptyEntries. Note that trimWhitespace is fourth here but second in SplitFunc, so
        /// positional calls differ between the two members.
        /// </summary>
        protected object SplitWithQuotesFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "SplitWithQuotes");
            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for SplitWithQuotes function on '" + parent.FullPath + "'");
            if (parameters.Length > 5)
                throw new QueryException("Too many parameters provided for SplitWithQuotes function on '" + parent.FullPath + "'");

            var separators = parameters[0].ToCharArray();

            var quoteChar = '"';
            // quoteType is matched by its first letter, ignoring case, after trimming; "single",
            // "S" or "sq" select the apostrophe, and "double" or "D" the double quote. A blank or
            // whitespace-only value keeps the double-quote default, and anything else throws.
            if (parameters.Length > 1 && !string.IsNullOrWhiteSpace(parameters[1]))
            {
                var quoteTypeString = parameters[1].Trim();
                if (quoteTypeString.StartsWith("s", StringComparison.OrdinalIgnoreCase))
                    quoteChar = '\'';
                else if (quoteTypeString.StartsWith("d", StringComparison.OrdinalIgnoreCase))
                    quoteChar = '"';
                else
                    throw new QueryException("The quoteType parameter '" + parameters[1] + "' is invalid for SplitWithQuotes function on '" + parent.FullPath + "'. Valid options are 'single' or 'double'");
            }

            var trimQuotes = false;
            if (parameters.Length > 2)
            {
                bool trim;
                if (!bool.TryParse(parameters[2], out trim))
                    throw new QueryException("Parameter '" + parameters[2] + "' is not a valid boolean for SplitWithQuotes function on '" + parent.FullPath + "'");
                trimQuotes = trim;
            }
            var trimWhitespace = false;
            if (parameters.Length > 3)
            {
                bool trim;
                if (!bool.TryParse(parameters[3], out trim))
                    throw new QueryException("Parameter '" + parameters[3] + "' is not a valid boolean for SplitWithQuotes function on '" + parent.FullPath + "'");
                trimWhitespace = trim;
            }
            var removeEmptyEntries = StringSplitOptions.None;
            if (parameters.Length > 4)
            {
                bool remove;
                if (!bool.TryParse(parameters[4], out remove))
                    throw new QueryException("Parameter '" + parameters[4] + "' is not a valid boolean for SplitWithQuotes function on '" + parent.FullPath + "'");
                if (remove)
                    removeEmptyEntries = StringSplitOptions.RemoveEmptyEntries;
            }

            // The chosen quote character is passed as both the opening and the closing delimiter,
            // and ToArray materialises the sequence so the result is a string array like
            // SplitFunc's.
            var result = parentValue.SplitWithDelimiters(separators, quoteChar, quoteChar, removeEmptyEntries, trimWhitespace, trimQuotes).ToArray();

            if (result == null || result.Length < 1)
                return new string[] { };

            return result;
        }

        /// <summary>
        /// One compiled regex shared by every instance; it matches CRLF, a lone CR or a lone LF as
        /// one newline each. Because \r\n? is tried first, "\r\n" counts once, so "a\r\nb\nc" with
        /// " " gives "a b c".
        /// </summary>
        private static Regex _newlinesReplaceRegex = new Regex(@"(\r\n?|\n)", RegexOptions.Compiled);
        /// <summary>
        /// Takes zero or one parameter; with none the replacement is the empty string, so newlines
        /// are removed and the lines joined together.
        /// </summary>
        protected object ReplaceNewlinesFunc(IDescriptor parent, string[] parameters)
        {
            string parentValue = GetParentValueAsString(parent, "ReplaceNewlines");
            if (parameters.Length > 1)
                throw new QueryException("Too many parameters provided for ReplaceNewlines function on '" + parent.FullPath + "'");

            var replaceWith = string.Empty;
            if (parameters.Length > 0)
                replaceWith = parameters[0];

            return _newlinesReplaceRegex.Replace(parentValue, replaceWith);
        }

        /// <summary>
        /// The name is lower-cased, so "ToLower", "tolower" and "TOLOWER" resolve alike. Each call
        /// builds new descriptors bound to this instance, and an unknown name returns false with
        /// descriptor left null.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;
            switch (name.ToLower())
            {
                case "length":
                    // Length is a property descriptor rather than a function, which is why
                    // LengthFunc has no parameter array; its result is numeric.
                    descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), LengthFunc, "Returns the number of characters in the text");
                    return true;
                case "tolower":
                    descriptor = new FunctionDescriptor(this, new TextDescriptor(), ToLowerFunc, new ParameterDefinition[] { }, "Returns a copy of the current text converted to lower case");
                    return true;
                case "toupper":
                    descriptor = new FunctionDescriptor(this, new TextDescriptor(), ToUpperFunc, new ParameterDefinition[] { }, "Returns a copy of the current text converted to upper case");
                    return true;
                case "replace":
                    // "replace" resolves to an overload list holding the plain variant first and
                    // the regex variant second, each with its own parameter definitions; only the
                    // regex form declares the ignoreCase parameter.
                    var overloadList = new OverloadedFunctionDescriptor();
                    var replaceParameters = new[] { new ParameterDefinition("oldValue", typeof(string), true), new ParameterDefinition("newValue", typeof(string), true) };
                    var replaceDescriptor = new FunctionDescriptor(this, new TextDescriptor(), ReplaceFunc, replaceParameters, "Returns a new string in which all occurrences of a specified string in the current text are replaced with another specified string");
                    overloadList.FunctionDescriptors.Add(replaceDescriptor);

                    var regexReplaceParameters = new[] { new ParameterDefinition("pattern", typeof(string), true), new ParameterDefinition("replacement", typeof(string), true), new ParameterDefinition("ignoreCase", typeof(bool), true) };
                    var regexReplaceDescriptor = new FunctionDescriptor(this, new TextDescriptor(), RegexReplaceFunc, regexReplaceParameters, "Returns a new string in which all matches of the specified regular expression pattern in the current text are replaced with a specified replacement string.");
                    overloadList.FunctionDescriptors.Add(regexReplaceDescriptor);

                    descriptor = overloadList;
                    return true;
                case "substring":
                    var substringParameters = new[] { new ParameterDefinition("startIndex", typeof(int), true), new ParameterDefinition("length", typeof(int), false) };
                    var substringDescriptor = new FunctionDescriptor(this, new TextDescriptor(), SubstringFunc, substringParameters, "Returns a substring of the current text starting at a specified character position with an optional specified length");
                    descriptor = substringDescriptor;
                    return true;
                case "remove":
                    var removeParameters = new[] { new ParameterDefinition("startIndex", typeof(int), true), new ParameterDefinition("count", typeof(int), false) };
                    var removeDescriptor = new FunctionDescriptor(this, new TextDescriptor(), RemoveFunc, removeParameters, "Returns a new string in which a specified number of characters in the current text beginning at a specified position have been deleted");
                    descriptor = removeDescriptor;
                    return true;
                case "insert":
                    var insertParameters = new[] { new ParameterDefinition("startIndex", typeof(int), true), new ParameterDefinition("value", typeof(string), true) };
                    descriptor = new FunctionDescriptor(this, new TextDescriptor(), InsertFunc, insertParameters, "Returns a new string in which a specified string is inserted at a specified index position in the current text");
                    return true;
                case "append":
                    var appendParameters = new[] { new ParameterDefinition("value", typeof(string), true) };
                    descriptor = new FunctionDescriptor(this, new TextDescriptor(), AppendFunc, appendParameters, "Returns a new string with the specified string added to the end");
                    return true;
                case "padleft":
                    var padLeftParameters = new[] { new ParameterDefinition("totalWidth", typeof(int), true), new ParameterDefinition("paddingChar", typeof(char), false) };
                    var padLeftDescriptor = new FunctionDescriptor(this, new TextDescriptor(), PadLeftFunc, padLeftParameters, "Returns a new string that right-aligns the characters in the current text by padding them on the left with a specified character, for a specified total length");
                    descriptor = padLeftDescriptor;
                    return true;
                case "padright":
                    var padRightParameters = new[] { new ParameterDefinition("totalWidth", typeof(int), true), new ParameterDefinition("paddingChar", typeof(char), false) };
                    var padRightDescriptor = new FunctionDescriptor(this, new TextDescriptor(), PadRightFunc, padRightParameters, "Returns a new string that left-aligns the characters in the current text by padding them on the right with a specified character, for a specified total length");
                    descriptor = padRightDescriptor;
                    return true;
                case "trim":
                    var trimParameters = new[] { new ParameterDefinition("trimChars", typeof(string), false) };
                    var trimDescriptor = new FunctionDescriptor(this, new TextDescriptor(), TrimFunc, trimParameters, "Returns a new string with all leading and trailing occurrences of white space or a specified set of characters removed");
                    descriptor = trimDescriptor;
                    return true;
                case "trimstart":
                    var trimStartParameters = new[] { new ParameterDefinition("trimChars", typeof(string), false) };
                    var trimStartDescriptor = new FunctionDescriptor(this, new TextDescriptor(), TrimStartFunc, trimStartParameters, "Returns a new string with all leading occurrences of white space or a specified set of characters removed");
                    descriptor = trimStartDescriptor;
                    return true;
                case "trimend":
                    var trimEndParameters = new[] { new ParameterDefinition("trimChars", typeof(string), false) };
                    var trimEndDescriptor = new FunctionDescriptor(this, new TextDescriptor(), TrimEndFunc, trimEndParameters, "Returns a new string with all trailing occurrences of white space or a specified set of characters removed");
                    descriptor = trimEndDescriptor;
                    return true;
                case "tonumber":
                    // The result descriptors make chaining possible: ToNumber yields a
                    // NumericDescriptor, and ToBoolean below a BooleanDescriptor, so the members
                    // of those types apply to the returned value.
                    descriptor = new FunctionDescriptor(this, new NumericDescriptor(), ToNumberFunc, new ParameterDefinition[] { }, "Parses text to a number, allowing numeric operations and functions");
                    return true;
                case "toboolean":
                    descriptor = new FunctionDescriptor(this, new BooleanDescriptor(), ToBooleanFunc, new ParameterDefinition[] { }, "Parses text to a boolean, allowing boolean operations and functions");
                    return true;
                case "contains":
                    var containsParameters = new[] { new ParameterDefinition("value", typeof(string), true), new ParameterDefinition("ignoreCase", typeof(bool), false) };
                    var containsDescriptor = new FunctionDescriptor(this, new BooleanDescriptor(), ContainsFunc, containsParameters, "Returns a value indicating whether the specified string occurs within the current text. Use ignoreCase parameter is false by default.");
                    descriptor = containsDescriptor;
                    return true;
                case "split":
                    var splitParameters = new[] { new ParameterDefinition("separators", typeof(string), true), new ParameterDefinition("trimWhitespace", typeof(bool), false), new ParameterDefinition("removeEmptyEntries", typeof(bool), false) };
                    // Both split members declare a StringCollectionDescriptor result, matching the
                    // string arrays their Func methods return.
                    var splitDescriptor = new FunctionDescriptor(this, new StringCollectionDescriptor(), SplitFunc, splitParameters, "Splits a string into substrings separated by any of the characters in separator parameter");
                    descriptor = splitDescriptor;
                    return true;
                case "splitwithquotes":
                    var splitWithQuotesParameters = new[] { new ParameterDefinition("separators", typeof(string), true), new ParameterDefinition("quoteType", typeof(string), false), new ParameterDefinition("trimQuotes", typeof(bool), false), new ParameterDefinition("trimWhitespace", typeof(bool), false), new ParameterDefinition("removeEmptyEntries", typeof(bool), false) };
                    var splitWithQuotesDescriptor = new FunctionDescriptor(this, new StringCollectionDescriptor(), SplitWithQuotesFunc, splitWithQuotesParameters, "Splits a string into substrings separated by any of the characters in separator parameter. Separators within quotes are ignored. The quoteType parameter can be 'single' or 'double' and defaults to 'double'");
                    descriptor = splitWithQuotesDescriptor;
                    return true;
                case "replacenewlines":
                    var replaceNewlinesParameters = new[] { new ParameterDefinition("replacement", typeof(string), false) };
                    var replaceNewlinesDescriptor = new FunctionDescriptor(this, new TextDescriptor(), ReplaceNewlinesFunc, replaceNewlinesParameters, "Returns a new string in which all newlines in the current text are replaced with an optional specified string");
                    descriptor = replaceNewlinesDescriptor;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Always true, since every text value offers the members resolved in TryGetMember.
        /// </summary>
        public override bool HasMembers()
        {
            return true;
        }

        /// <summary>
        /// Always true for text values.
        /// </summary>
        public override bool IsValueType()
        {
            return true;
        }

        /// <summary>
        /// Lists the 19 members in display casing; each one lower-cases to a case in TryGetMember,
        /// so adding a member means adding it both to that switch and to this list. RegexReplace
        /// has no name of its own and is reached through Replace.
        /// </summary>
        public override IEnumerable<string> GetMemberNames()
        {
            return new[] { "Append", "Insert", "Length", "PadLeft", "PadRight", "Remove", "Replace", "ToLower", "ToUpper", "TrimStart", "Trim", "TrimEnd", "Contains", "ToNumber", "ToBoolean", "Substring", "Split", "SplitWithQuotes", "ReplaceNewlines" };
        }
    }
}
