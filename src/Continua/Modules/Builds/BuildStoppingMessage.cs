using System;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds
{
	/// <summary>
	/// Message used to inform a builds that it is should stop
	/// </summary>
	public class BuildStoppingMessage : IMessage
	{
		/// <summary>
		/// Builds that is being stopped
		/// </summary>
		public Int32 BuildId { get; set; }

		/// <summary>
		/// Create new message instance
		/// </summary>
		public BuildStoppingMessage(Int32 buildId)
		{
			BuildId = buildId;
		}
	}
}
