/*
 * Set-variable message for build variables, with all parsing inherited from
 * SetVariableMessageType.
 */
namespace Continua.Stepping.Common.MessageParser
{
    public class SetBuildVariableMessageType : SetVariableMessageType
    {
        #region Constructors

        public SetBuildVariableMessageType(string raw)
            : base(raw)
        {
        }

        #endregion
    }
}
