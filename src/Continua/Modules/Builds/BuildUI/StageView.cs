using System;
using Continua.Modules.Builds.Common;

namespace Continua.Modules.Builds.BuildUI
{
	/// <summary>
	/// This is a subset of properties off of each build, and the time of the previous build for the UI elements.
	/// </summary>
	public class StageView
	{
		public StageView()
		{
			
		}

		#region Build Properties
		public virtual int BuildId { get; set; }
		public virtual Guid Id { get; set; }
		public virtual string Name { get; protected set; }
		public virtual DateTime? Started { get; set; }
		public virtual DateTime? Finished { get; set; }
		public virtual Guid StageDefinitionId { get; set; }
		/// <summary>
		/// Bd is read as ticks: 600,000,000 ticks is 60 seconds. The value is never null, even when
		/// Bd is 0.
		/// </summary>
		public virtual TimeSpan? PreviousDuration { get { return new TimeSpan(Bd); } }
		public virtual long Bd { get; set; }
		/// <summary>
		/// A stage with no previous stage id is first, and one with no next stage id is last. A
		/// lone stage is both.
		/// </summary>
		public virtual bool IsFirst { get { return !PreviousStageId.HasValue; } }
		public virtual Guid? PreviousStageId { get; set; }
		public virtual Guid? NextStageId { get; set; }
		public virtual bool IsLast { get { return !NextStageId.HasValue; } }
		public virtual BuildState State { get; set; }
		public virtual string AgentName { get; set; }
		public virtual bool HasWarnings { get; set; }
		public virtual int RequeueCount { get; set; }
		#endregion
	}
}
