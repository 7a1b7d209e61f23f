using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when the application's services cannot be started
    /// </summary>
    [Serializable]
    public class ServiceException : ContinuaException {
        public ServiceException(string message) : base(message) {}
    }
}
