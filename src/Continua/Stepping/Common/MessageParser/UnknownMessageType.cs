/*
 * Stands for an unrecognised message type; ApplyParameters ignores every parameter and does not
 * call the base implementation.
 */
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public class UnknownMessageType : MessageType
    {
        #region Public Methods

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
        }

        #endregion

        #region Constructors

        public UnknownMessageType(string raw)
            : base(raw)
        {
        }

        #endregion
    }
}
