namespace Continua.Modules.Builds.Logging
{
	using System;
	using System.Collections.Generic;
	using Continua.Stepping.Common;

	/// <summary>
	/// An open build log store in a workspace folder that log writers and readers work through.
	/// </summary>
	public interface ILogSession : IDisposable
	{
		string Folder { get; }

		int TimeOutInSeconds { get; }

		bool KeepSessionAvailableAfterTimeout { get; }

		bool IsClosed { get; }

		void CloseConnection();

		void ReOpenClosedConnection();

		IList<Metric> GetMetrics(Guid stageId);
	}
}
