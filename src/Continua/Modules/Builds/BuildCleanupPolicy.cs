/*
 * Holds build cleanup policy settings: optional project and configuration ids, the hour to
 * execute, last executed and modified times, and the agent workspace cleanup flags to apply when a
 * build completes.
 */
using Continua.Modules.Builds.Common;
using Continua.Shared;
using System;

namespace Continua.Modules.Builds
{
	/// <summary>
	/// Build Cleanup policy
	/// </summary>
	public class BuildCleanupPolicy
    {
        public BuildCleanupPolicy()
        {
            Id = Guid.Empty;
            OnBuildCompleteCleanupOptions = AgentWorkspaceCleanupFlags.Windows;
            LastExecuted = Constants.MinSqlDateTimeUtc;
        }
		public virtual Guid Id { get; set; }
		public virtual Guid? ProjectId { get; set; }
		public virtual Guid? ConfigurationId { get; set; }
		public virtual DateTime? LastExecuted { get; set; }
		public virtual DateTime? LastModified { get; set; }
        public virtual int HourToExecute { get; set; }
        public virtual AgentWorkspaceCleanupFlags OnBuildCompleteCleanupOptions { get; set; }

		public static BuildCleanupPolicy Default()
		{
			// Gives the same values as the constructor, because the initializer runs after it and
			// HourToExecute is already 0 by default.
			return new BuildCleanupPolicy
			       {
				       OnBuildCompleteCleanupOptions = AgentWorkspaceCleanupFlags.Windows,
					   HourToExecute = 0,
			       };
		} 
    }
}
