/*
 * Subversion exception subtype whose constructors chain together, so SVNErrorCode falls back to -1
 * unless a code is passed, and Output is set only by the overloads that take it.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
    class SubversionNonexistantURLException : SubversionException
    {
        public SubversionNonexistantURLException()
        {
            // -1 is the value SVNErrorCode gets whenever the caller supplies no error code.
            this.SVNErrorCode = -1;
        }
        public SubversionNonexistantURLException(string message) : base(message)
        {
            this.SVNErrorCode = -1;
        }
        public SubversionNonexistantURLException(string message, Exception inner)
            : base(message, inner)
        {
            this.SVNErrorCode = -1;
        }
        /// <summary>
        /// Chains to the message-only constructor, which first sets -1; this body then overwrites
        /// it with errorCode.
        /// </summary>
        public SubversionNonexistantURLException(string message, int errorCode)
            : this(message)
        {
            this.SVNErrorCode = errorCode;
        }
        public SubversionNonexistantURLException(string message, Exception inner, int errorCode)
            : this(message, inner)
        {
            this.SVNErrorCode = errorCode;
        }
        /// <summary>
        /// Builds on the errorCode overload, so message and code are set before Output is assigned.
        /// </summary>
        public SubversionNonexistantURLException(string message, int errorCode, string output)
            : this(message, errorCode)
        {
            this.Output = output;
        }
        /// <summary>
        /// Same chaining as above, with the inner exception passed down to the base constructor.
        /// </summary>
        public SubversionNonexistantURLException(string message, Exception inner, int errorCode, string output)
            : this(message, inner, errorCode)
        {
            this.Output = output;
        }
    }
}
