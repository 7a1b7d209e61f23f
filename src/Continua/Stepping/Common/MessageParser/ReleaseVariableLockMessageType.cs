/*
 * Parses a request to release the lock on a named variable; the name is required, and a missing
 * name throws during ApplyParameters.
 */
using System;
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public class ReleaseVariableLockMessageType : BuildActionMessageType
    {
        public ReleaseVariableLockMessageType(string raw) : base(raw) { }

        public string Name { get; private set; }

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            if (!parameters.TryGetValue("name", out string name))
            {
                throw new ArgumentNullException("name not specified for acquire variable lock message");
            }
            // ParseResult collects this name into its set of locks to release.
            Name = name;
        }
    }
}
