/*
 * Parses the parameters shared by set-variable service messages: a required variable name, then
 * either a regex replacement or a plain value, and optional skip, append and expand flags.
 * SetServerVariableMessageType calls this ApplyParameters and then reads its own keys. Missing
 * required input is reported by throwing ArgumentNullException, so a call that returns normally
 * has set both Name and Value.
 */
using System;
using System.Collections.Generic;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common.MessageParser
{
    public abstract class SetVariableMessageType : BuildActionMessageType
    {
        #region Override Methods

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            if (!parameters.TryGetValue("name", out var name))
            {
                throw new ArgumentNullException("name not specified for set variable message");
            }
            Name = name;

            // The value is read up front because the regex branch uses it as a fallback
            // replacement while the plain branch requires it.
            var hasValue = parameters.TryGetValue("value", out var rawValue);

            if (parameters.TryGetValue("regexpattern", out var rexExPattern))
            {
                RegExPattern = rexExPattern;

                // Replacement falls back to value, then to an empty string, so a message with
                // regexpattern needs no value; for example regexpattern=\d+ with value=X and no
                // replacement gives Value X.
                if (!parameters.TryGetValue("replacement", out var replacement))
                {
                    replacement = hasValue ? rawValue : string.Empty;
                }
                Value = replacement;

                // The case and first-match flags are read only inside this branch, so they are
                // ignored when no pattern is given.
                if (parameters.TryGetValue("regexignorecase", out var ignoreCase))
                {
                    RegExIgnoreCase = ignoreCase.Equals("true", StringComparison.OrdinalIgnoreCase);
                }

                if (parameters.TryGetValue("regexfirstmatchonly", out var firstMatchOnly))
                {
                    RegExFirstMatchOnly = firstMatchOnly.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }
            else
            {
                // Without a pattern a value is required; an empty string still counts as present.
                if (!hasValue)
                {
                    throw new ArgumentNullException("value not specified for set variable message");
                }
                Value = rawValue;
            }

            if (parameters.TryGetValue("skipifnotdefined", out var skipIfNotDefined))
            {
                SkipIfNotDefined = skipIfNotDefined.Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            if (parameters.TryGetValue("appendorincrement", out var appendOrIncrement))
            {
                AppendOrIncrement = appendOrIncrement.Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            if (parameters.TryGetValue("expand", out var expand))
            {
                ExpandExpressions = expand.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        #endregion

        #region Constructors

        public SetVariableMessageType(string raw)
            : base(raw)
        {
            SkipIfNotDefined = false;
        }

        #endregion

        #region Properties

        public string Name { get; private set; }

        public string Value { get; private set; }

        public bool SkipIfNotDefined { get; private set; }

        public string RegExPattern { get; private set; }

        public bool RegExIgnoreCase { get; private set; }

        public bool RegExFirstMatchOnly { get; private set; }

        public bool AppendOrIncrement { get; private set; }

        public bool ExpandExpressions { get; private set; }

        #endregion
    }
}
