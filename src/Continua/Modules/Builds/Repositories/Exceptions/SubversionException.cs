/*
 * Base exception for Subversion failures, from which the more specific Subversion exceptions in
 * this folder derive. It adds an SVN error code and the captured command output. Constructors
 * without a code set SVNErrorCode to -1. The code-taking overloads chain to a shorter one and then
 * overwrite that value, and the output-taking overloads add Output on top.
 */
using System;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
    public class SubversionException : ContinuaException
    {
        public SubversionException() : base()
        {
            SVNErrorCode = -1;
        }
        
        public SubversionException(string message) : base(message)
        {
            SVNErrorCode = -1;
        }

        public SubversionException(string message, Exception inner) : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        public SubversionException(string message, int errorCode): this(message)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            SVNErrorCode = errorCode;
        }
        
        public SubversionException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        public SubversionException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
        
        /// <summary>
        /// Holds -1 unless a code-taking constructor, or later code, assigns another value.
        /// </summary>
        public int SVNErrorCode { get; set; }
        /// <summary>
        /// Stays null unless an output-taking constructor sets it or it is assigned afterwards.
        /// </summary>
        public string Output {get; set;}
    }
}
