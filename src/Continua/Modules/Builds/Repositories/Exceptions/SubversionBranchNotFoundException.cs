/*
 * Subversion exception subtype for a branch that cannot be found. It adds no members and only sets
 * up SVNErrorCode and Output, which it inherits. When no explicit code is given, SVNErrorCode is
 * -1.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
	class SubversionBranchNotFoundException : SubversionException
	{
		public SubversionBranchNotFoundException() : base()
        {
            SVNErrorCode = -1;
        }
        
        public SubversionBranchNotFoundException(string message) : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionBranchNotFoundException(string message, Exception inner) : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// Chaining to the message overload sets -1 first, and the given errorCode then overwrites
        /// it.
        /// </summary>
        public SubversionBranchNotFoundException(string message, int errorCode): this(message)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionBranchNotFoundException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionBranchNotFoundException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        /// <summary>
        /// Runs the (message, inner) and (message, inner, errorCode) constructors in turn, then
        /// stores output.
        /// </summary>
        public SubversionBranchNotFoundException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
	}
}
