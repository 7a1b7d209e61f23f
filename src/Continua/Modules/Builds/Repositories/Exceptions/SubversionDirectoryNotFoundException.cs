/*
 * Subversion exception subtype for a directory that cannot be found. It relies on
 * SubversionException for the SVNErrorCode and Output properties. Every constructor without a code
 * parameter sets SVNErrorCode to -1.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
	class SubversionDirectoryNotFoundException : SubversionException
	{
		public SubversionDirectoryNotFoundException() : base()
        {
            SVNErrorCode = -1;
        }
        
        public SubversionDirectoryNotFoundException(string message) : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionDirectoryNotFoundException(string message, Exception inner) : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// The chained message-only constructor sets -1, and the assignment below then replaces it
        /// with the supplied code.
        /// </summary>
        public SubversionDirectoryNotFoundException(string message, int errorCode): this(message)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionDirectoryNotFoundException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }
        
        /// <summary>
        /// Output is set last, after the chained constructors have stored the message and the code.
        /// </summary>
        public SubversionDirectoryNotFoundException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        public SubversionDirectoryNotFoundException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
	}
}
