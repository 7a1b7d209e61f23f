using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when a process is terminated
    /// </summary>
    [Serializable]
    public class ProcessTerminatedException : ProcessException {
        /// <summary>
        ///     Default constructor
        /// </summary>
        public ProcessTerminatedException() {
            // Every constructor sets ExitCode to -1 when the caller gives no exit code. The -1
            // marks a process that ended without a reported code, so handlers never see the
            // property's default value.
            ExitCode = -1;
        }

        /// <summary>
        ///     Construct with a message
        /// </summary>
        /// <param name="message"></param>
        public ProcessTerminatedException(string message) : base(message) {
            // Same -1 default as in the parameterless constructor.
            ExitCode = -1;
        }

        /// <summary>
        ///     Construct with a message and an inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public ProcessTerminatedException(string message, Exception inner) : base(message, inner) {
            // Same -1 default as in the other constructors that take no exit code.
            ExitCode = -1;
        }

        /// <summary>
        ///     Construct with a message and exit code
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exitCode"></param>
        public ProcessTerminatedException(string message, int exitCode) : this(message) {
            // Runs after this(message) has already set -1, so a caller's code, for example 3,
            // replaces the default. That includes a real exit code of -1, which cannot be told
            // apart from the default.
            ExitCode = exitCode;
        }

        /// <summary>
        ///     Construct with a message and an inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        /// <param name="exitCode"></param>
        public ProcessTerminatedException(string message, Exception inner, int exitCode) : this(message, inner) {
            // Overrides the -1 set by the chained constructor. The inner exception is still passed
            // to the base class.
            ExitCode = exitCode;
        }

        /// <summary>
        ///     Construct with a message, exit code and the output
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exitCode"></param>
        /// <param name="output"></param>
        public ProcessTerminatedException(string message, int exitCode, string output) : this(message, exitCode) {
            // The chain this(message, exitCode), then this(message), sets the message and exit
            // code first, so only the captured output is left to assign here. A null output is
            // stored as null.
            Output = output;
        }

        /// <summary>
        ///     Construct with a message and an inner exception, exit code and the output
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        /// <param name="exitCode"></param>
        /// <param name="output"></param>
        public ProcessTerminatedException(string message, Exception inner, int exitCode, string output)
            : this(message, inner, exitCode) {
            // The chain runs through this(message, inner, exitCode), so the message, inner
            // exception and exit code are all set before the output is stored.
            Output = output;
        }
    }
}
