/*
 * Holds one build's summary values as settable virtual properties and turns them into a
 * BuildSummary. The constructor gives Stages an empty list, a caller then fills the properties,
 * and AsBuildSummary copies each value onto a new BuildSummary. Nothing here checks or derives a
 * value, so every field passes through exactly as it was set.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using Continua.Core.Entities;

namespace Continua.Modules.Builds.BuildUI
{
	/// <summary>
	/// Summary of information about a build, specifically for grid paging functionality
	/// </summary>
	public class BuildSummaryHistory
	{
		/// <summary>
		/// Starting Stages as an empty list lets AsBuildSummary loop over it even when no stage was
		/// ever added.
		/// </summary>
		public BuildSummaryHistory()
		{
			Stages = new List<StageView>();
		}

		#region Build Properties
		public virtual int Id { get; set; }
		public virtual DateTime? Started { get; set; }
		public virtual DateTime? Finished { get; set; }
		public virtual DateTime? Created { get; set; }
        public virtual int BuildNumber { get; set; }
		public virtual string Version { get; set; }
		public virtual BuildState BuildState { get; set; }
        public virtual BuildSummaryState SummaryState { get; set; }
		public virtual long TimeOnQueue { get; set; }
		public virtual string ConfigurationName { get; set; }
		public virtual Guid ConfigurationId { get; set; }
		public virtual int ArtifactCount { get; set; }
		public virtual int ChangesetCount { get; set; }
        public virtual string UserName { get; set; }
        public virtual string FirstName { get; set; }
        public virtual string LastName { get; set; }
		public virtual string TriggerName { get; set; }
		
        /// <summary>
        /// Stages can be replaced after construction, and AsBuildSummary reads whatever list is
        /// here when it is called.
        /// </summary>
        public virtual IList<StageView> Stages { get; set; }
		public virtual DateTime? Pinned { get; set; }
		/// <summary>
		/// PinUser and the flat pin fields beside it are set independently, and nothing here keeps
		/// the id, names and email in step with the entity.
		/// </summary>
		public virtual User PinUser { get; set; }
		public virtual Guid? PinUserId { get; set; }
		public virtual string PinUserName { get; set; }
		public virtual string PinFirstName { get; set; }
		public virtual string PinLastName { get; set; }
		public virtual string PinEmail { get; set; }
		public virtual string PinComment { get; set; }
		/// <summary>
		/// TotalTags is nullable, so an unknown count stays null rather than becoming zero, and it
		/// is copied across as is.
		/// </summary>
		public virtual int? TotalTags { get; set; }
		public virtual string FirstTagName { get; set; }
		public virtual string FirstTagType { get; set; }

		public virtual string Branches { get; set; }

		public virtual DateTime? QuietPeriodExpiry { get; set; }
		#endregion

		/// <summary>
		/// Copies every property across. The StageView objects are shared rather than cloned, so a
		/// change to a stage shows in both summaries.
		/// </summary>
		public virtual BuildSummary AsBuildSummary()
		{
			// Each call builds a new BuildSummary, so two calls give two separate objects that
			// still hold the same StageView items.
			BuildSummary buildSummary = new BuildSummary();
			buildSummary.ArtifactCount = this.ArtifactCount;
			buildSummary.Branches = this.Branches;
			buildSummary.BuildNumber = this.BuildNumber;
			buildSummary.BuildState = this.BuildState;
			buildSummary.ChangesetCount = this.ChangesetCount;
			buildSummary.ConfigurationId = this.ConfigurationId;
			buildSummary.ConfigurationName = this.ConfigurationName;
			buildSummary.Finished = this.Finished;
			buildSummary.FirstName = this.FirstName;
			buildSummary.FirstTagName = this.FirstTagName;
			buildSummary.FirstTagType = this.FirstTagType;
			buildSummary.Id = this.Id;
			buildSummary.LastName = this.LastName;
			buildSummary.PinComment = this.PinComment;
			buildSummary.PinFirstName = this.PinFirstName;
			buildSummary.PinLastName = this.PinLastName;
			buildSummary.PinEmail = this.PinEmail;
			buildSummary.Pinned = this.Pinned;
			buildSummary.PinUser = this.PinUser;
			buildSummary.PinUserId = this.PinUserId;
			buildSummary.PinUserName = this.PinUserName;
			buildSummary.QuietPeriodExpiry = this.QuietPeriodExpiry;
			// Throws if Stages was set to null after construction.
			foreach (StageView stg in this.Stages)
			{
				// Each stage is appended in order to the new summary's own Stages list rather than
				// handing over this list, so adding or removing stages on one summary's list does
				// not change the other's.
				buildSummary.Stages.Add(stg);
			}
			buildSummary.Started = this.Started;
			buildSummary.Created = this.Created;
			buildSummary.SummaryState = this.SummaryState;
			buildSummary.TimeOnQueue = this.TimeOnQueue;
			buildSummary.TotalTags = this.TotalTags;
			buildSummary.TriggerName = this.TriggerName;
			buildSummary.UserName = this.UserName;
			buildSummary.Version = this.Version;
			return buildSummary;
		}
	}
}
