/*
 * Parses a request to add a comment to the build, carrying the comment text and whether it
 * replaces the existing comment.
 */
using System;
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public class AddBuildCommentMessageType : BuildActionMessageType
    {
        public AddBuildCommentMessageType(string raw) : base(raw) { }

        public string Comment { get; private set; }
        public bool ReplaceExisting { get; private set; }

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            if (parameters.TryGetValue("comment", out string comment))
                Comment = comment;

            // ReplaceExisting becomes true only for "true" in any case; other values make it
            // false.
            if (parameters.TryGetValue("replaceexisting", out string replaceExisting))
                ReplaceExisting = replaceExisting.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
