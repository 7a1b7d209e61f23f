/*
 * Marks a failure to connect to a Subversion repository. `SVNErrorCode` is set to -1 unless a code
 * is given, and the captured command output can be attached.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
    class SubversionRepositoryConnectionException : SubversionException
    {
        /// <summary>
        /// Each base constructor sets -1 as the "no error code" value. The overloads that take a
        /// code chain to these and then overwrite it.
        /// </summary>
        public SubversionRepositoryConnectionException()
        {
            SVNErrorCode = -1;
        }

        public SubversionRepositoryConnectionException(string message)
            : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionRepositoryConnectionException(string message, Exception inner)
            : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        public SubversionRepositoryConnectionException(string message, int errorCode)
            : this(message)
        {
            SVNErrorCode = errorCode;
        }

        public SubversionRepositoryConnectionException(string message, Exception inner, int errorCode)
            : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }

        /// <summary>
        /// Chaining runs the two-argument constructor, and through it the message constructor,
        /// before `Output` is set. The result carries the message, the code and the output.
        /// </summary>
        public SubversionRepositoryConnectionException(string message, int errorCode, string output)
            : this(message, errorCode)
        {
            Output = output;
        }

        public SubversionRepositoryConnectionException(string message, Exception inner, int errorCode, string output)
            : this(message, inner, errorCode)
        {
            Output = output;
        }
    }
}
