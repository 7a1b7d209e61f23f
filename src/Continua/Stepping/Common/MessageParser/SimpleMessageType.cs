/*
 * Parses a service message whose only content is a single text value, given under the value key or
 * the text key.
 */
using System.Collections.Generic;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common.MessageParser
{
    public class SimpleMessageType : MessageType
    {
        #region Public Methods

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            // Read the message content (value=... or text=...)
            if (parameters.TryGetValue("value", out var value))
            {
                Value = value;
            }

            // Read after value, so text overrides value when a message carries both; the setter is
            // protected so derived types can assign Value themselves.
            if (parameters.TryGetValue("text", out var text))
            {
                Value = text;
            }
        }

        #endregion

        #region Constructors

        public SimpleMessageType(string raw)
            : base(raw)
        {
        }

        #endregion

        #region Properties

        public string Value { get; protected set; }

        #endregion
    }
}
