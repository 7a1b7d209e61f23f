using System;

using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
    /// <summary>
    /// Represents error returned when updating Git submodules fails.
    /// </summary>
    internal class GitSubmoduleUpdateException : ProcessException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GitSubmoduleUpdateException"/> class.
        /// </summary>
        public GitSubmoduleUpdateException()
        {
            // -1 marks that no exit code was supplied, so a caller can tell it apart from a real
            // process exit code.
            ExitCode = -1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GitSubmoduleUpdateException"/> class.
        /// </summary>
        public GitSubmoduleUpdateException(string message)
            : base(message)
        {
            ExitCode = -1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GitSubmoduleUpdateException"/> class.
        /// </summary>
        public GitSubmoduleUpdateException(string message, Exception inner)
            : base(message, inner)
        {
            ExitCode = -1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GitSubmoduleUpdateException"/> class.
        /// </summary>
        public GitSubmoduleUpdateException(string message, int exitCode)
            : this(message)
        {
            // Chains to the message constructor, which first sets -1; this assignment must run
            // after it to replace that default.
            ExitCode = exitCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GitSubmoduleUpdateException"/> class.
        /// </summary>
        public GitSubmoduleUpdateException(string message, Exception inner, int exitCode)
            : this(message, inner)
        {
            // Runs after the chained constructor has set -1, so the supplied exit code wins; an
            // exit code of 0 is stored as given.
            ExitCode = exitCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GitSubmoduleUpdateException"/> class.
        /// </summary>
        public GitSubmoduleUpdateException(string message, int exitCode, string output)
            : this(message, exitCode)
        {
            // Output is set only here and in the matching overload with an inner exception; every
            // other constructor leaves it unset.
            Output = output;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GitSubmoduleUpdateException"/> class.
        /// </summary>
        public GitSubmoduleUpdateException(string message, Exception inner, int exitCode, string output)
            : this(message, inner, exitCode)
        {
            Output = output;
        }
    }
}
