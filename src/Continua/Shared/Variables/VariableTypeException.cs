/*
 * Exception type with the standard constructors, including the protected serialization
 * constructor, and no state beyond the base Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Shared.Variables
{
    [Serializable]
    public class VariableTypeException : Exception
    {
        public VariableTypeException()
        {
        }
        public VariableTypeException(string message) : base(message)
        {
        }
        public VariableTypeException(string message, Exception inner) : base(message, inner)
        {
        }
        protected VariableTypeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
