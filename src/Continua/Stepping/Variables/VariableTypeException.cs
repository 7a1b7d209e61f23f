/*
 * A plain serializable Exception subclass with the four usual constructors, including the
 * protected one the formatter uses when deserializing; it adds no members of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Stepping.Variables
{
    [Serializable]
    public class VariableTypeException : Exception
    {
        public VariableTypeException()
        {

        }

        public VariableTypeException(string message)
            : base(message)
        {

        }

        public VariableTypeException(string message, Exception inner)
            : base(message, inner)
        {

        }
        protected VariableTypeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}
