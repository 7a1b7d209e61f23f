/*
 * Subversion exception subtype for a corrupt working copy. Callers can match on this type while
 * still reading the inherited SVNErrorCode and Output. SVNErrorCode defaults to -1 when no code is
 * supplied.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
	class SubversionCorruptWorkingCopyException : SubversionException
	{
		public SubversionCorruptWorkingCopyException() : base()
        {
            SVNErrorCode = -1;
        }
        
        public SubversionCorruptWorkingCopyException(string message) : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionCorruptWorkingCopyException(string message, Exception inner) : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// This runs the message-only constructor first, which writes -1, and then overwrites it
        /// with errorCode.
        /// </summary>
        public SubversionCorruptWorkingCopyException(string message, int errorCode): this(message)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionCorruptWorkingCopyException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionCorruptWorkingCopyException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        /// <summary>
        /// Chains through the (message, inner, errorCode) overload, so the inner exception and code
        /// are set before output.
        /// </summary>
        public SubversionCorruptWorkingCopyException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
	}
}
