/*
 * Holds the tag and the remove-all flag read from a parsed service message's parameters, after the
 * base type has applied its own; each stays at its default when its key is absent.
 */
using System;
using System.Collections.Generic;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common.MessageParser
{
    public class RemoveBuildTagMessageType : BuildActionMessageType
    {
        #region Override Methods

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            if (parameters.TryGetValue("tag", out var tag))
            {
                Tag = tag;
            }

            if (parameters.TryGetValue("removeall", out var removeAll))
            {
                // Only a case-insensitive "true" sets the flag; "1", "yes" or any other text
                // leaves it false.
                RemoveAll = removeAll.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        #endregion

        #region Constructors

        public RemoveBuildTagMessageType(string raw)
            : base(raw)
        {
        }

        #endregion

        #region Properties

        public string Tag { get; private set; }

        public bool RemoveAll { get; private set; }

        #endregion
    }
}
