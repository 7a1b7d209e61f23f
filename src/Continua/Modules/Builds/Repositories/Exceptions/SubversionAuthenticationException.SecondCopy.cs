using System;

namespace Continua.Modules.Builds.Repositories.Exceptions {
#region Using



#endregion

	internal class SubversionAuthenticationException : SubversionException {
		#region Construction

		/// <summary>
		/// Parameterless constructor
		/// </summary>
		public SubversionAuthenticationException() {
			SVNErrorCode = -1;
		}

		/// <summary>
		/// Message constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		public SubversionAuthenticationException(string message) : base(message) {
			SVNErrorCode = -1;
		}

		/// <summary>
		/// Message and inner exception constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="inner">Inner exception</param>
		public SubversionAuthenticationException(string message, Exception inner) : base(message, inner) {
			SVNErrorCode = -1;
		}

		/// <summary>
		/// Message and error code constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="errorCode">SVN error code</param>
		public SubversionAuthenticationException(string message, int errorCode) : this(message) {
			SVNErrorCode = errorCode;
		}

		/// <summary>
		/// Message, inner exception, and error code constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="inner">Inner exception</param>
		/// <param name="errorCode">SVN error code</param>
		public SubversionAuthenticationException(string message, Exception inner, int errorCode) : this(message,
																											inner) {
			SVNErrorCode = errorCode;
		}

		/// <summary>
		/// Message, error code, and output constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="errorCode">SVN error code</param>
		/// <param name="output">Output of svn command</param>
		public SubversionAuthenticationException(string message, int errorCode, string output)
			: this(message, errorCode) {
			Output = output;
		}

		/// <summary>
		/// Message, inner exception, error code, and output constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="inner">Inner exception</param>
		/// <param name="errorCode">SVN error code</param>
		/// <param name="output">Output of svn command</param>
		public SubversionAuthenticationException(string message, Exception inner, int errorCode, string output)
			: this(message, inner, errorCode) {
			Output = output;
		}

#endregion
	}

}
