using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when a plug-in fails while running
    /// </summary>
    [Serializable]
    public class PlugInExecutionException : ContinuaException {
        public PlugInExecutionException() {}

        public PlugInExecutionException(string message) : base(message) {}

        public PlugInExecutionException(string message, Exception inner) : base(message, inner) {}

        /// <summary>
        ///     The name of the plug-in that failed
        /// </summary>
        public string PlugInName { get; set; }

        /// <summary>
        ///     The full type name of the plug-in that failed
        /// </summary>
        public string FullyQualifiedTypeName { get; set; }
    }
}
