/*
 * Exception for failed Subversion validation that carries an error code and, optionally, the
 * tool's output alongside the usual message and inner exception.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
    class SubversionValidationException : SubversionException
    {
        /// <summary>
        /// Constructors that take no code set SVNErrorCode to -1, so -1 means that no Subversion
        /// code was supplied.
        /// </summary>
        public SubversionValidationException()
        {
            SVNErrorCode = -1;
        }

        public SubversionValidationException(string message)
            : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionValidationException(string message, Exception inner)
            : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// Chains to the message constructor, which first sets -1; the given code then overwrites
        /// it.
        /// </summary>
        public SubversionValidationException(string message, int errorCode)
            : this(message)
        {
            SVNErrorCode = errorCode;

        }

        public SubversionValidationException(string message, Exception inner, int errorCode)
            : this(message, inner)
        {
            SVNErrorCode = errorCode;

        }

        /// <summary>
        /// Chains through the code constructor, so the message, the code and the output are all
        /// set.
        /// </summary>
        public SubversionValidationException(string message, int errorCode, string output)
            : this(message, errorCode)
        {
            Output = output;
        }

        public SubversionValidationException(string message, Exception inner, int errorCode, string output)
            : this(message, inner, errorCode)
        {
            Output = output;
        }
    }
}
