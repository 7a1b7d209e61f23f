/*
 * Declares a serializable exception deriving from ContinuaBaseException, whose three constructors
 * only forward an optional message and inner exception to the matching base constructors.
 */
namespace Continua.Shared.Utils
{
    using Continua.Shared.Exceptions;
    using System;

    [Serializable]
    public class InvalidPatternException : ContinuaBaseException
    {
        public InvalidPatternException()
        {
        }

        public InvalidPatternException(string message) : base(message)
        {
        }

        public InvalidPatternException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
