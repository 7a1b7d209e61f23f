/*
 * Subversion exception subtype for authentication failures, so callers can catch it apart from
 * other SubversionException cases while still reading the same SVNErrorCode and Output. Each
 * constructor sets SVNErrorCode to -1 unless it is given a code.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
	class SubversionAuthenticationException : SubversionException
	{
		public SubversionAuthenticationException() : base()
        {
            SVNErrorCode = -1;
        }
        
        public SubversionAuthenticationException(string message) : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionAuthenticationException(string message, Exception inner) : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// The message-only constructor runs first and sets -1, and then the supplied errorCode
        /// replaces it.
        /// </summary>
        public SubversionAuthenticationException(string message, int errorCode): this(message)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionAuthenticationException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }
        
        /// <summary>
        /// Chains through the code-taking overload, so the message and code are set before Output.
        /// </summary>
        public SubversionAuthenticationException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        public SubversionAuthenticationException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
	}
}
