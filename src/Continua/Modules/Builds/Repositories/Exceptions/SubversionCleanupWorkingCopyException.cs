/*
 * Subversion exception subtype for a failed working copy cleanup. It carries the SVN error code
 * and the command output defined on SubversionException. Constructors that take no code leave
 * SVNErrorCode at -1.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
	class SubversionCleanupWorkingCopyException : SubversionException
	{
		public SubversionCleanupWorkingCopyException() : base()
        {
            SVNErrorCode = -1;
        }
        
        public SubversionCleanupWorkingCopyException(string message) : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionCleanupWorkingCopyException(string message, Exception inner) : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// The code is applied after the message-only constructor has set -1, so the caller's value
        /// is the one that remains.
        /// </summary>
        public SubversionCleanupWorkingCopyException(string message, int errorCode): this(message)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionCleanupWorkingCopyException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }
        
        /// <summary>
        /// The output-taking overloads chain through the code-taking ones, so all three values end
        /// up set.
        /// </summary>
        public SubversionCleanupWorkingCopyException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        public SubversionCleanupWorkingCopyException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
	}
}
