/*
 * Exception type derived from ContinuaBaseException; its three constructors pass the message and
 * inner exception straight through to the base class.
 */
using System;
using Continua.Shared.Exceptions;

namespace Continua.Shared.Utils
{
    public class InvalidPatternException: ContinuaBaseException
    {
        public InvalidPatternException():base()
        {
        }

        public InvalidPatternException(string message):base(message)
        {
        }

        public InvalidPatternException(string message, Exception inner) :base(message,inner)
        {
        }
    }
}
