/*
 * Exception used when a serialized action tree cannot be read back; ActionSerializer.Deserialize
 * wraps every failure in it. The constructors pass straight to ContinuaException, including the
 * serialization constructor.
 */
using Continua.Shared.Exceptions;
using System;

namespace Continua.Stepping.Common
{
    [Serializable]
    public class ActionMissingException : ContinuaException
    {
        public ActionMissingException()
        {
        }

        public ActionMissingException(String message) : base(message)
        {
        }

        public ActionMissingException(String message, Exception inner) : base(message, inner)
        {
        }

        protected ActionMissingException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
