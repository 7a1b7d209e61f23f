/*
 * Subversion exception subtype for a server timeout, carrying the inherited SVNErrorCode and
 * Output. When a constructor receives no code, SVNErrorCode is -1.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
	class SubversionServerTimeoutException : SubversionException
	{
		public SubversionServerTimeoutException() : base()
        {
            SVNErrorCode = -1;
        }
        
        public SubversionServerTimeoutException(string message) : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionServerTimeoutException(string message, Exception inner) : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// Chaining to the message overload sets -1 first, and the supplied code then overwrites
        /// it.
        /// </summary>
        public SubversionServerTimeoutException(string message, int errorCode): this(message)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionServerTimeoutException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionServerTimeoutException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        /// <summary>
        /// Runs the message, inner and code constructors in turn, then stores the captured output.
        /// </summary>
        public SubversionServerTimeoutException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
	}
}
