/*
 * Reads the status value of a parsed service message, accepting it under either the value key or
 * the text key.
 */
using System.Collections.Generic;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common.MessageParser
{
    public class SetBuildStatusMessageType : BuildActionMessageType
    {
        #region Override Methods

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            if (parameters.TryGetValue("value", out var value))
            {
                Value = value;
            }

            // Checked after value, so when both keys are present the text entry wins; with
            // neither, Value stays null.
            if (parameters.TryGetValue("text", out var text))
            {
                Value = text;
            }
        }

        #endregion

        #region Constructors

        public SetBuildStatusMessageType(string raw)
            : base(raw)
        {
        }

        #endregion

        #region Properties

        public string Value { get; private set; }

        #endregion
    }
}
