namespace Continua.Modules.Builds.Logging
{
	using System;

	/// <summary>
	/// An open build log store in a workspace folder that log writers and readers work through.
	/// </summary>
	public interface ILogSession : IDisposable
	{
		string Folder { get; }

		int TimeOutInSeconds { get; }

		bool KeepSessionAvailableAfterTimeout { get; }

		void CloseConnection();
	}
}
