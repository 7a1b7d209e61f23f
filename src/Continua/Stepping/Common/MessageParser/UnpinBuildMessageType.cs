/*
 * Unpin-build message that adds no parameter parsing beyond the base type's.
 */
namespace Continua.Stepping.Common.MessageParser
{
    public class UnpinBuildMessageType : BuildActionMessageType
    {
        #region Constructors

        public UnpinBuildMessageType(string raw) : base(raw)
        {
        }

        #endregion
    }
}
