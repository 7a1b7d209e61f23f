/*
 * Exception for a failed git submodule update that carries a process exit code and captured output
 * along with the message and inner exception. It derives from ProcessException, and the ExitCode
 * and Output it sets are inherited from there. Constructors given no exit code set ExitCode to -1.
 */
using System;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
    class GitSubmoduleUpdateException : ProcessException
    {
        public GitSubmoduleUpdateException() : base()
        {
            ExitCode = -1;
        }
        
        public GitSubmoduleUpdateException(string message) : base(message)
        {
            ExitCode = -1;
        }

        public GitSubmoduleUpdateException(string message, Exception inner) : base(message, inner)
        {
            ExitCode = -1;
        }

        /// <summary>
        /// Chains to the message-only constructor, which sets ExitCode to -1 first; the exitCode
        /// passed here then overwrites it.
        /// </summary>
        public GitSubmoduleUpdateException(string message, int exitCode): this(message)
        {
            ExitCode = exitCode;
        }
        
        public GitSubmoduleUpdateException(string message, Exception inner, int exitCode) : this(message, inner)
        {
            ExitCode = exitCode;
        }
        
        /// <summary>
        /// Builds on the code-taking overload, so the message and exit code are already set before
        /// Output is stored.
        /// </summary>
        public GitSubmoduleUpdateException(string message, int exitCode, string output) : this(message, exitCode)
        {
            Output = output;
        }
        public GitSubmoduleUpdateException(string message, Exception inner, int exitCode, string output) : this(message, inner, exitCode)
        {
            Output = output;
        }
    }
}
