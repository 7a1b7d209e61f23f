/*
 * Parses a request to lock a named variable. The name is required, and a flag says whether the
 * lock is released when the stage ends.
 */
using System;
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public class AcquireVariableLockMessageType : BuildActionMessageType
    {
        public AcquireVariableLockMessageType(string raw) : base(raw) { }

        public string Name { get; private set; }
        public bool ReleaseLockOnStageEnd { get; set; }

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            // A missing name stops parsing with an exception. By this point the base call has
            // already consumed the common keys.
            if (!parameters.TryGetValue("name", out string name))
            {
                throw new ArgumentNullException("name not specified for acquire variable lock message");
            }
            Name = name;

            // Only "true", in any case, turns the flag on; any other value turns it off, and a
            // missing key leaves it false.
            if (parameters.TryGetValue("releaselockonstageend", out string releaseLocks))
            {
                ReleaseLockOnStageEnd = releaseLocks.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
