using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when a query expression cannot be evaluated
    /// </summary>
    [Serializable]
    public class QueryException : ContinuaException {
        public QueryException(string message) : base(message) {}
    }
}
