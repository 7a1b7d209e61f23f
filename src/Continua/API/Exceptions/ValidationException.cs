using System;

using Continua.Shared.Exceptions;

namespace Continua.API.Exceptions
{
    /// <summary>
    /// Thrown by a plug-in whose settings are not valid; the host turns it into its own
    /// validation exception.
    /// </summary>
    [Serializable]
    public class ValidationException : ContinuaException
    {
        public ValidationException(string message) : base(message)
        {
        }
    }
}
