/*
 * Subversion exception subtype for a failed working copy upgrade. It inherits SVNErrorCode and
 * Output from SubversionException and only initialises them. SVNErrorCode stays -1 when no code is
 * supplied to a constructor.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
	class SubversionUpgradeWorkingCopyException : SubversionException
	{
		public SubversionUpgradeWorkingCopyException() : base()
        {
            SVNErrorCode = -1;
        }
        
        public SubversionUpgradeWorkingCopyException(string message) : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionUpgradeWorkingCopyException(string message, Exception inner) : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// The message-only constructor sets -1 before this body replaces it with the caller's
        /// errorCode.
        /// </summary>
        public SubversionUpgradeWorkingCopyException(string message, int errorCode): this(message)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionUpgradeWorkingCopyException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }
        
        /// <summary>
        /// The code-taking overload runs first, so the message and code are set before Output is
        /// assigned.
        /// </summary>
        public SubversionUpgradeWorkingCopyException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        public SubversionUpgradeWorkingCopyException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
	}
}
