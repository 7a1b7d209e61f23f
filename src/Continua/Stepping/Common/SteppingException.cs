/*
 * Exception type for the stepping code; the Serializable attribute and the serialization
 * constructor let it be rebuilt after serialization.
 */
using Continua.Shared.Exceptions;
using System;
using System.Runtime.Serialization;


namespace Continua.Stepping.Common
{
    [Serializable]
    public class SteppingException : ContinuaException
    {
        public SteppingException() { }
        
        public SteppingException(String message)
            : base(message)
        {            
        }

        public SteppingException(String message, Exception inner)
            : base(message, inner)
        {            
        }
        protected SteppingException(SerializationInfo info, StreamingContext context) : base(info, context) { }        
    }
}
