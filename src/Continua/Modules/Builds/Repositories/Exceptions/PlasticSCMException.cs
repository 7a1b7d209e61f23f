/*
 * Exception for Plastic SCM failures that stores an error code and any captured output beside the
 * message and inner exception. Constructors without a code leave PlasticErrorCode at -1. Those
 * with a code chain to a shorter overload and then overwrite it. The output-taking constructors
 * chain once more before they set Output.
 */
using System;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	[Serializable]
	class PlasticSCMException : ContinuaException
	{
		public PlasticSCMException() : base()
        {
            PlasticErrorCode = -1;
        }
        
        public PlasticSCMException(string message) : base(message)
        {
            PlasticErrorCode = -1;
        }

        public PlasticSCMException(string message, Exception inner) : base(message, inner)
        {
            PlasticErrorCode = -1;
        }

        public PlasticSCMException(string message, int errorCode): this(message)
        {
            PlasticErrorCode = errorCode;
        }
        
        public PlasticSCMException(string message, Exception inner, int errorCode) : this(message, inner)
        {
            PlasticErrorCode = errorCode;
        }
        
        public PlasticSCMException(string message, int errorCode, string output) : this(message, errorCode)
        {
            Output = output;
        }
        public PlasticSCMException(string message, Exception inner, int errorCode, string output) : this(message, inner, errorCode)
        {
            Output = output;
        }
        
        /// <summary>
        /// Holds -1 when no code was passed to a constructor; otherwise it holds the caller's
        /// value.
        /// </summary>
        public int PlasticErrorCode { get; set; }
        /// <summary>
        /// Stays null unless one of the two output-taking constructors sets it.
        /// </summary>
        public string Output {get; set;}
	}
}
