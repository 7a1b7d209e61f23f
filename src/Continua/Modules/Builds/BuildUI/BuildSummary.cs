/*
 * Holds one build's row in a build history as a flat record of settable values: timings,
 * numbering, state, configuration, counts, triggering user, stage views, pin details and first-tag
 * details.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using Continua.Core.Entities;

namespace Continua.Modules.Builds.BuildUI
{
	/// <summary>
	/// Represents a lightweight build summary for a build history
	/// </summary>
	public class BuildSummary
	{
		/// <summary>
		/// Stages starts as an empty list, so a new summary can take stage views without a null
		/// check.
		/// </summary>
		public BuildSummary()
		{
			Stages = new List<StageView>();
		}

		#region Build Properties

		public virtual int Id { get; set; }
		/// <summary>
		/// Created, Started and Finished are nullable, so a build not yet at that point carries no
		/// date.
		/// </summary>
		public virtual System.DateTime? Created { get; set; }
		public virtual DateTime? Started { get; set; }
		public virtual DateTime? Finished { get; set; }
        public virtual int BuildNumber { get; set; }
		public virtual string Version { get; set; }
		public virtual BuildState BuildState { get; set; }
        public virtual BuildSummaryState SummaryState { get; set; }
		public virtual long TimeOnQueue { get; set; }
		public virtual string ConfigurationName { get; set; }
		public virtual System.Guid ConfigurationId { get; set; }
		public virtual int ArtifactCount { get; set; }
		public virtual int ChangesetCount { get; set; }
        public virtual string UserName { get; set; }
        public virtual string FirstName { get; set; }
        public virtual string LastName { get; set; }
		public virtual string TriggerName { get; set; }
		
        public virtual IList<StageView> Stages { get; set; }
		/// <summary>
		/// Pin details are held both as a PinUser entity and as flat fields; nothing here keeps
		/// them in step.
		/// </summary>
		public virtual DateTime? Pinned { get; set; }
		public virtual User PinUser { get; set; }
		public virtual Guid? PinUserId { get; set; }
		public virtual string PinUserName { get; set; }
		public virtual string PinFirstName { get; set; }
		public virtual string PinLastName { get; set; }
		public virtual string PinEmail { get; set; }
		public virtual string PinComment { get; set; }
		public virtual int? TotalTags { get; set; }
		public virtual string FirstTagName { get; set; }
		public virtual string FirstTagType { get; set; }

		public virtual string Branches { get; set; }

		public virtual DateTime? QuietPeriodExpiry { get; set; }
		#endregion
	}
}
