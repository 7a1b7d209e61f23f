namespace Continua.Modules.Builds.Logging
{
	using System;

	using Continua.Shared.Exceptions;

	/// <summary>
	/// A build log could not be written as expected; log writers report it as a warning.
	/// </summary>
	[Serializable]
	public class LoggingException : ContinuaBaseException
	{
		public LoggingException()
		{
		}

		public LoggingException(string message, params object[] args) : base(args == null || args.Length == 0 ? message : string.Format(message, args))
		{
		}

		public LoggingException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
