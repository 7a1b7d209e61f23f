/*
 * Parses a request to load a named variable's value. The name is required; optional flags cover
 * expression expansion, skipping undefined or agent variables, and taking and releasing a build
 * write lock.
 */
using System;
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public class LoadVariableMessageType : BuildActionMessageType
    {
        public LoadVariableMessageType(string raw) : base(raw) { }

        public string Name { get; private set; }

        public bool ExpandExpressions { get; set; }

        public bool SkipIfNotDefined { get; set; }
        public bool SkipAgentVariable { get; set; }
        public bool AcquireBuildWriteLock { get; set; }
        public bool ReleaseLockOnStageEnd { get; set; }

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            // Without a name the request cannot be keyed in ParseResult, so parsing stops with an
            // exception rather than leaving Name null.
            if (!parameters.TryGetValue("name", out string name))
            {
                throw new ArgumentNullException("name not specified for load variable message");
            }
            Name = name;

            // Each flag below changes only when its key is present, and is true only for "true" in
            // any case; values such as "1" or "yes" set it false.
            if (parameters.TryGetValue("expand", out string expand))
            {
                ExpandExpressions = expand.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (parameters.TryGetValue("skipifnotdefined", out string skipIfNotDefined))
            {
                SkipIfNotDefined = skipIfNotDefined.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (parameters.TryGetValue("skipagentvariable", out string skipAgentVariable))
            {
                SkipAgentVariable = skipAgentVariable.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            // Both lock flags are copied into ParseResult's load entry, so one message may ask for
            // the write lock and for its release at stage end together.
            if (parameters.TryGetValue("acquirebuildwritelock", out string acquireBuildWriteLock))
            {
                AcquireBuildWriteLock = acquireBuildWriteLock.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (parameters.TryGetValue("releaselockonstageend", out string releaseLocks))
            {
                ReleaseLockOnStageEnd = releaseLocks.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
