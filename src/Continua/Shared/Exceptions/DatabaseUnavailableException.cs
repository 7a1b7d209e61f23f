using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when the database cannot be reached
    /// </summary>
    [Serializable]
    public class DatabaseUnavailableException : DatabaseException {
        public DatabaseUnavailableException(string message, Exception inner) : base(message, inner) {}
    }
}
