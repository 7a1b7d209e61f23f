using System;

namespace Continua.Modules.Builds.Repositories.Exceptions {

	#region Using

	#endregion

	/// <summary>
	/// Raised when the command output shows a damaged working copy. SVNErrorCode is -1 whenever no
	/// real error code was supplied.
	/// </summary>
	internal class SubversionCorruptWorkingCopyException : SubversionException {
		#region Construction

		/// <summary>
		/// Parameterless constructor
		/// </summary>
		public SubversionCorruptWorkingCopyException() {
			// -1 marks that no tool error code is known; the code-taking constructors overwrite
			// it.
			SVNErrorCode = -1;
		}

		/// <summary>
		/// Message constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		public SubversionCorruptWorkingCopyException(string message) : base(message) {
			SVNErrorCode = -1;
		}

		/// <summary>
		/// Message and inner exception constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="inner">Inner exception</param>
		public SubversionCorruptWorkingCopyException(string message, Exception inner) : base(message, inner) {
			SVNErrorCode = -1;
		}

		/// <summary>
		/// Message and error code constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="errorCode">SVN error code</param>
		public SubversionCorruptWorkingCopyException(string message, int errorCode) : this(message) {
			// Chains to the message constructor, which first sets -1, so the supplied code must be
			// assigned afterwards.
			SVNErrorCode = errorCode;
		}

		/// <summary>
		/// Message, inner exception, and error code constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="inner">Inner exception</param>
		/// <param name="errorCode">SVN error code</param>
		public SubversionCorruptWorkingCopyException(string message, Exception inner, int errorCode) : this(message,
																											inner) {
			SVNErrorCode = errorCode;
		}

		/// <summary>
		/// Message, error code, and output constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="errorCode">SVN error code</param>
		/// <param name="output">Output of svn command</param>
		public SubversionCorruptWorkingCopyException(string message, int errorCode, string output)
			: this(message, errorCode) {
			// Output keeps the raw command output so a caller can inspect it beyond the message.
			Output = output;
		}

		/// <summary>
		/// Message, inner exception, error code, and output constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="inner">Inner exception</param>
		/// <param name="errorCode">SVN error code</param>
		/// <param name="output">Output of svn command</param>
		public SubversionCorruptWorkingCopyException(string message, Exception inner, int errorCode, string output)
			: this(message, inner, errorCode) {
			Output = output;
		}

		#endregion
	}

	/// <summary>
	/// Raised when the server does not answer in time. It uses the same -1 convention for an
	/// unknown error code as the other exception types.
	/// </summary>
	internal class SubversionServerTimeoutException : SubversionException {
		#region Construction

		/// <summary>
		/// Parameterless constructor
		/// </summary>
		public SubversionServerTimeoutException() {
			SVNErrorCode = -1;
		}

		/// <summary>
		/// Message constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		public SubversionServerTimeoutException(string message) : base(message) {
			SVNErrorCode = -1;
		}

		/// <summary>
		/// Message and inner exception constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="inner">Inner exception</param>
		public SubversionServerTimeoutException(string message, Exception inner) : base(message, inner) {
			SVNErrorCode = -1;
		}

		/// <summary>
		/// Message and error code constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="errorCode">SVN error code</param>
		public SubversionServerTimeoutException(string message, int errorCode) : this(message) {
			// Runs after the chained constructor has stored -1, so the real code replaces it.
			SVNErrorCode = errorCode;
		}

		/// <summary>
		/// Message, inner exception, and error code constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="inner">Inner exception</param>
		/// <param name="errorCode">SVN error code</param>
		public SubversionServerTimeoutException(string message, Exception inner, int errorCode) : this(message, inner) {
			SVNErrorCode = errorCode;
		}

		/// <summary>
		/// Message, error code, and output constructor
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="errorCode">SVN error code</param>
		/// <param name="output">Output of svn command</param>
		public SubversionServerTimeoutException(string message, int errorCode, string output)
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
		public SubversionServerTimeoutException(string message, Exception inner, int errorCode, string output)
			: this(message, inner, errorCode) {
			// Set last, after the chained constructors have assigned the message, inner exception
			// and error code.
			Output = output;
		}

		#endregion
	}
}
