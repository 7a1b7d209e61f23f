/*
 * Parses a request to pin the build, with an optional comment and a flag saying whether the
 * comment is appended.
 */
using System;
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public class PinBuildMessageType : BuildActionMessageType
    {
        public PinBuildMessageType(string raw) : base(raw) { }

        public string Comment { get; private set; }
        public bool AppendComment { get; private set; }

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            if (parameters.TryGetValue("comment", out string comment))
                Comment = comment;

            // AppendComment becomes true only for "true" in any case; without the key it stays
            // false.
            if (parameters.TryGetValue("appendcomment", out string appendComment))
                AppendComment = appendComment.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
