/*
 * Reads the tag to add to a build, and whether it replaces the existing tags, from a parsed
 * service message after base parameter handling; both keys are optional.
 */
using System;
using System.Collections.Generic;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common.MessageParser
{
    public class TagBuildMessageType : BuildActionMessageType
    {
        #region Override Methods

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            // Read the message content (tag=...)
            if (parameters.TryGetValue("tag", out var tag))
            {
                Tag = tag;
            }

            // The replaceexisting key maps to ReplaceExisting, which becomes true only for a
            // case-insensitive "true"; when the key is absent or holds any other text, the flag
            // stays false.
            if (parameters.TryGetValue("replaceexisting", out var replaceTags))
            {
                ReplaceExisting = replaceTags.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        #endregion

        #region Constructors

        public TagBuildMessageType(string raw)
            : base(raw)
        {
        }

        #endregion

        #region Properties

        public string Tag { get; private set; }

        public bool ReplaceExisting { get; private set; }

        #endregion
    }
}
