namespace Continua.Modules.Builds
{
	using System;

	using Continua.Shared.Exceptions;

	/// <summary>
	/// Serializable like the other exception types; the constructors only forward to
	/// ContinuaBaseException and add no state.
	/// </summary>
	[Serializable]
	public class WorkspaceException : ContinuaBaseException
	{
		/// <summary>
		/// Creates a new instance of this class, setting all values to their defaults and generating a new message.
		/// </summary>
		public WorkspaceException()
		{
		}

		/// <summary>
		/// Creates a new instance of this class with the given message and no inner exception.
		/// </summary>
		/// <param name="message"></param>
		public WorkspaceException(string message) : base(message)
		{
		}

		/// <summary>
		/// Creates a new instance of this class with the given message and inner exception.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="innerException"></param>
		public WorkspaceException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
