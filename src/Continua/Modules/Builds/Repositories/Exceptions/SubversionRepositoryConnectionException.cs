/*
 * Subversion exception subtype for a failed connection to the repository. Callers can catch it on
 * its own while still using the inherited SVNErrorCode and Output. Constructors given no code set
 * SVNErrorCode to -1.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
	class SubversionRepositoryConnectionException : SubversionException
	{
		public SubversionRepositoryConnectionException() : base()
        {
            SVNErrorCode = -1;
        }

        public SubversionRepositoryConnectionException(string message) : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionRepositoryConnectionException(string message, Exception inner) : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// The message-only constructor runs first and writes -1; the errorCode argument then takes
        /// its place.
        /// </summary>
        public SubversionRepositoryConnectionException(string message, int errorCode): this(message)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionRepositoryConnectionException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }
        
        /// <summary>
        /// Output is assigned after the chain through the code-taking overload has set the message
        /// and code.
        /// </summary>
        public SubversionRepositoryConnectionException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        public SubversionRepositoryConnectionException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
	}
}
