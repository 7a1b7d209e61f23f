/*
 * Reads the version value of a parsed service message, where the value key is mandatory.
 */
using System;
using System.Collections.Generic;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common.MessageParser
{
    public class SetBuildVersionMessageType : BuildActionMessageType
    {
        #region Override Methods

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            // A missing value key throws ArgumentNullException instead of leaving Value null, so a
            // call that returns normally has set Value from the dictionary; an empty string is
            // still accepted.
            if (!parameters.TryGetValue("value", out var value))
            {
                throw new ArgumentNullException("value not specified for variable");
            }
            Value = value;
        }

        #endregion

        #region Constructors

        public SetBuildVersionMessageType(string raw)
            : base(raw)
        {
        }
        #endregion

        #region Properties

        public string Value { get; private set; }

        #endregion
    }
}
