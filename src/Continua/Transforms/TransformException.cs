/*
 * Argument problems that Program reports by message only, without a stack trace.
 */
using System;

namespace Continua.Transforms
{
    [Serializable]
    public class TransformException : Exception
    {
        public TransformException(string message) : base(message)
        {
        }
    }
}
