using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Represents a rule for a message
    /// </summary>
    [DataContract]
    public class MessagePattern
    {
        /// <summary>
        /// Groups are numbered 0 for the whole match, 1 for Name and 2 for Value, and Load relies
        /// on those indexes. Because the outer group repeats, each group gathers one capture per
        /// pair. For example, Type: "-startswith"; Value: "warn" gives Names [Type, Value] and
        /// Values [-startswith, warn].
        /// </summary>
        private const string _messagePatternPattern = @"(?:(?:^|\s*;\s*)(?<Name>\w+)\s*:\s*""(?<Value>(?:[^""\\]|\\.)*)"")+";

        /// <summary>
        /// The regex used to load in a message pattern from text
        /// </summary>
        /// <remarks>
        ///     The value is defined in a comment so a reader can understand the compiled expression
        ///     better, however this expression is compiled and however if the regular expression
        ///     format is changed this should be checked to ensure it works as intended.
        ///
        ///         (?:(?:^|\s*;\s*)(?<Name>\w+)\s*:\s*"(?<Value>(?:[^"\\]|\\.)*)")+
        ///     
        ///         Optional (non-capturing) group
        ///           Start of line or semicolon('^|;')
        /// 
        ///           any number of whitespace ('\s*')
        /// 
        ///           any number of whitespace ('\s*')
        ///         
        ///         Followed by a capturing group of
        ///         
        ///           any number of alphanumeric or underscore in group called "Name"
        ///         
        ///             '(?<Name>\w+)'
        /// 
        ///         Name identifier followed by any number of whitespace, ':'
        ///         and any number of whitespace.
        ///             '\s*:\s*'
        /// 
        ///         Start of a quoted string (a quote)
        ///             '"'
        ///         
        ///         Then another capturing group
        /// 
        ///             any number of characters (possibly nothing)
        ///             ( that aren't a double quote or backslash and
        ///             OR a back slash followed by any character (escaping any character)
        ///             )
        ///             in a captured group called "value"
        /// 
        ///                 '(?<Value>(?:[^"\\]|\\.)*)'
        /// 
        ///         Followed by a closing quote
        ///             '"'
        ///             
        ///     And then an additional number of name value pairs (must be at least one)
        /// </remarks>
        private Regex _messagePatternRegex = new Regex(_messagePatternPattern, RegexOptions.Compiled);

        /// <summary>
        /// Initialises a new instance of the <see cref="MessagePattern"/> class.
        /// </summary>
        public MessagePattern()
        {
            // The lists must exist before Reset, because Reset clears them.
            IncludeActions = new List<string>();
            ExcludeActions = new List<string>();
            Reset();
        }

        /// <summary>
        /// Gets or sets the message matching type.
        /// </summary>
        [DataMember(Order = 1)]
        public MessagePatternType Type { get; set; }

        /// <summary>
        /// Gets or set a value indicating whether to exclude this pattern from the list.
        /// </summary>
        [DataMember(Order = 2)]
        public bool Exclude { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to match case or not.
        /// </summary>
        [DataMember(Order = 3)]
        public bool IgnoreCase { get; set; }

        /// <summary>
        /// Gets or sets the value to match.
        /// </summary>
        [DataMember(Order = 4)]
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the optional list of include action types.
        /// </summary>
        [DataMember(Order = 5)]
        public IList<string> IncludeActions { get; set; }

        /// <summary>
        /// Gets or sets the optional list of exclude action types.
        /// </summary>
        [DataMember(Order = 6)]
        public IList<string> ExcludeActions { get; set; }

        /// <summary>
        /// Sets properties back to default values.
        /// </summary>
        private void Reset()
        {
            // Load calls Reset first, so a reused instance carries no actions or settings over
            // from an earlier line.
            IncludeActions.Clear();
            ExcludeActions.Clear();
            // Defaults are case-insensitive, include (not exclude), Contains and an empty Value.
            IgnoreCase = true;
            Exclude = false;
            Type = MessagePatternType.Contains;
            Value = string.Empty;
        }

        /// <summary>
        /// Loads a message pattern from a string of name value pairs.
        /// </summary>
        /// <param name="messagePattern"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public bool Load(string messagePattern, out string errorMessage)
        {
            errorMessage = null;
            Reset();

            // Null, empty and whitespace-only lines are rejected before the regex runs.
            if (string.IsNullOrWhiteSpace(messagePattern))
            {
                errorMessage = "Empty line";
                return false;
            }

            // Match all "Name: "Value""
            Match match = _messagePatternRegex.Match(messagePattern);

            // Groups.Count is always 3 for this pattern. The real check is match.Success, which
            // needs at least one quoted Name: "Value" pair.
            if (!match.Success || match.Groups.Count < 3)
            {
                errorMessage = "Invalid format";
                return false;
            }

            int nameCaptures = match.Groups[1].Captures.Count;      // Name
            int valueCaptures = match.Groups[2].Captures.Count;     // Value

            // Names and values are paired by their index.
            int maxCaptures = Math.Min(nameCaptures, valueCaptures);

            for (var i = 0; i < maxCaptures; i++)
            {
                string rawName = match.Groups[1].Captures[i]?.Value;
                if (string.IsNullOrWhiteSpace(rawName))
                {
                    continue;
                }
                var rawValue = match.Groups[2].Captures[i]?.Value;

                // The lower-cased and trimmed form is used for keywords only. Value keeps rawValue
                // as written, and backslash escapes are not removed.
                string value = rawValue?.ToLower()?.Trim()??string.Empty;
                // Key names are not case-sensitive. Unknown keys are ignored, and a repeated key
                // overwrites the earlier one, except "actions", which appends.
                switch (rawName.ToLower())
                {
                    case "type":
                        // A leading "-" turns the pattern into an exclusion. For example, "-regex"
                        // gives Exclude = true and Type = Regex.
                        Exclude = value.StartsWith("-");
                        if (Exclude)
                        {
                            value = value.Substring(1).Trim();
                        }

                        switch (value)
                        {
                            case "regex":
                                Type = MessagePatternType.Regex;
                                break;

                            case "startswith":
                                Type = MessagePatternType.StartsWith;
                                break;

                            case "endswith":
                                Type = MessagePatternType.EndsWith;
                                break;

                            // Any unrecognised type, including an empty one, falls back to
                            // Contains.
                            default:
                                Type = MessagePatternType.Contains;
                                break;
                        }
                        break;

                    case "value":
                        Value = rawValue ?? string.Empty;
                        break;

                    case "ignorecase":
                        // Only the text "true", in any case and after trimming, enables the
                        // option. Any other value disables it.
                        IgnoreCase = value == "true";
                        break;

                    case "actions":
                        if (!string.IsNullOrWhiteSpace(rawValue))
                        {
                            // Whitespace inside each entry is removed. For example, "MSBuild;
                            // -Copy" gives include [MSBuild] and exclude [Copy]. A lone "-" adds
                            // an empty name to the exclude list.
                            IEnumerable<string> actions = rawValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => Regex.Replace(s, @"\s", "", RegexOptions.Singleline));
                            IncludeActions.AddRange(actions.Where(x => !x.StartsWith("-")));
                            ExcludeActions.AddRange(actions.Where(x => x.StartsWith("-")).Select(s => s.Substring(1)));
                        }
                        break;
                }
            }

            // The check runs only after every pair is read, because Type and Value may appear in
            // either order.
            if (Type == MessagePatternType.Regex && !Value.IsValidRegex())
            {
                errorMessage = "Invalid regular expression";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if the specified text matches this message pattern.
        /// </summary>
        /// <param name="text">The actual message content.</param>
        /// <param name="actionTypeName">The message's action type name.</param>
        public bool IsMatch(string text, string actionTypeName)
        {
            // With a blank action name, both action lists are skipped and only the text is tested.
            if (!string.IsNullOrWhiteSpace(actionTypeName))
            {
                // An empty include list allows every action name. Otherwise the action name must
                // be listed, or "*" included.
                if (IncludeActions != null && IncludeActions.Count > 0 && !IncludeActions.Any(x => x == "*" || x.Equals(actionTypeName, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }

                // Exclusions are checked after inclusions, so an excluded action loses even when
                // "*" is included.
                if (ExcludeActions != null && ExcludeActions.Any(x => x.Equals(actionTypeName, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }

            if (Type == MessagePatternType.Regex)
            {
                // Multiline makes ^ and $ match at each line, so the pattern can match within
                // multi-line log text.
                RegexOptions regexOptions = (IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None) | RegexOptions.Multiline;
                return Regex.IsMatch(text, Value, regexOptions);
            }

            // Non-regex comparisons are ordinal and not culture-sensitive. With IgnoreCase,
            // "ERROR" matches "error".
            var comparison = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            switch (Type)
            {
                case MessagePatternType.Contains:
                    // An empty Value matches any text, because IndexOf of an empty string returns
                    // 0.
                    return text.IndexOf(Value, comparison) >= 0;
                case MessagePatternType.StartsWith:
                    return text.StartsWith(Value, comparison);
                case MessagePatternType.EndsWith:
                    return text.EndsWith(Value, comparison);
            }

            // This is reached only for a Type value outside the ones handled above.
            return false;
        }
    }
}
