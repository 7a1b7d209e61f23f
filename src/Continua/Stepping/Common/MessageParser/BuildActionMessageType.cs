/*
 * Base for messages that ask for an action on the build, adding a failbuildonerror flag to the
 * common parameters parsed by MessageType.
 */
using System;
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public class BuildActionMessageType : MessageType
    {
        public bool FailBuildOnError { get; protected set; }

        public BuildActionMessageType(string raw) : base(raw) { }

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            if (parameters.TryGetValue("failbuildonerror", out string failBuild))
            {
                parameters.Remove("failbuildonerror");
                // The key is removed whether or not it parses; unparsable text leaves
                // FailBuildOnError false.
                if (Boolean.TryParse(failBuild, out bool failBuildOnError))
                {
                    FailBuildOnError = failBuildOnError;
                }
            }
        }

    }
}
