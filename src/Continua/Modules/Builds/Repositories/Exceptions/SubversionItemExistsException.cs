/*
 * Subversion exception subtype for an item that already exists. It keeps the inherited
 * SVNErrorCode and Output and adds nothing of its own. With no code given, SVNErrorCode is -1.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
	class SubversionItemExistsException : SubversionException
	{
		public SubversionItemExistsException() : base()
        {
            SVNErrorCode = -1;
        }
        
        public SubversionItemExistsException(string message) : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionItemExistsException(string message, Exception inner) : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// Chains to the message overload, which sets -1, then replaces it with errorCode.
        /// </summary>
        public SubversionItemExistsException(string message, int errorCode): this(message)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionItemExistsException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionItemExistsException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        /// <summary>
        /// The three chained constructors set the message, inner exception and code before output
        /// is stored.
        /// </summary>
        public SubversionItemExistsException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
	}
}
