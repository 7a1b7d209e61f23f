/*
 * Holds one build's persisted data and the few rules that tie its fields together. The protected
 * constructor gives every collection an empty list, and the public one chains to it before tying
 * the build to its configuration version. SetState keeps SummaryState and BuildSuccess in step
 * with State. IsInQuietPeriod and StartQuietPeriod work from QuietPeriodExpiry against the current
 * UTC time. GetBuildStateFromResult turns an action result into the state that closes a stage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Continua.Comments;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Metrics;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.Triggers;
using Continua.Shared.Variables;
using Continua.Stepping.Expressions;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// One run of a configuration version: its stages, changesets, repositories, variables and state.
    /// </summary>
    public class Build
    {
        protected Build()
        {
            Stages = new List<Stage>();
            Metrics = new List<MetricTotal>();
            Comments = new List<Comment>();
            Tags = new List<BuildTag>();
            Changesets = new List<BuildChangesetAssociation>();
            BuildRepositories = new List<BuildRepository>();
            Artifacts = new List<Artifact>();
        }

        /// <summary>
        /// A new build of the given version, queued now, with its own variable namespace below the
        /// configuration's.
        /// </summary>
        public Build(ConfigurationVersion configurationVersion) : this()
        {
            ConfigurationVersion = configurationVersion;
            Configuration = configurationVersion.Configuration;
            // Dereferences the configuration just taken from the version, so the version must have
            // one; the build's namespace is named "Build" and parented to the configuration's.
            Variables = new VariableNamespace("Build", Configuration.VariableNamespace);
            Priority = BuildPriority.Normal;
            // Created is read once, so Queued and StatusDateTime carry exactly the same UTC
            // instant.
            Created = DateTime.UtcNow;
            Queued = Created;
            StatusDateTime = Created.Value;
        }

        public virtual int Id { get; set; }
        public virtual int BuildNumber { get; set; }
        public virtual string Version { get; set; }
        public virtual DateTime? Created { get; set; }
        public virtual DateTime? LastContinued { get; set; }
        public virtual DateTime? Started { get; set; }
        public virtual DateTime? Finished { get; set; }
        public virtual DateTime? Queued { get; set; }
        public virtual DateTime? Pinned { get; set; }
        public virtual string PinComment { get; set; }
        public virtual BuildPriority Priority { get; set; }
        public virtual Build StartedFromBuild { get; set; }
        public virtual BuildSummaryState SummaryState { get; set; }
        public virtual bool BuildSuccess { get; set; }
        public virtual bool OnlyNotifyTriggeringUser { get; set; }
        public virtual int? QuietPeriodLength { get; set; }
        public virtual DateTime? QuietPeriodExpiry { get; set; }
        public virtual long TimeOnQueue { get; set; }
        public virtual bool AccumulateChanges { get; set; }
        public virtual bool IsFeatureBranchBuild { get; set; }
        public virtual bool UsesDefaultBranch { get; set; }
        public virtual CleanupFlags CleanedUp { get; set; }
        public virtual StatisticsCounts Counted { get; set; }
        public virtual bool HasNewChanges { get; set; }
        public virtual string Branches { get; set; }

        /// <summary>
        /// Assigning State directly leaves SummaryState and BuildSuccess as they were; SetState
        /// updates all three together.
        /// </summary>
        public virtual BuildState State { get; set; }
        public virtual string StatusMessage { get; set; }
        public virtual DateTime StatusDateTime { get; set; }

        public virtual Guid? RunningActionId { get; set; }
        public virtual string RunningActionName { get; set; }
        public virtual string RunningActionType { get; set; }
        public virtual string RunningActionMessage { get; set; }

        public virtual ConfigurationVersion ConfigurationVersion { get; set; }
        public virtual Configuration Configuration { get; set; }
        public virtual Workspace Workspace { get; set; }
        public virtual User StartedByUser { get; set; }
        public virtual string StartedFromIPAddress { get; set; }
        public virtual User PinUser { get; set; }
        public virtual Trigger StartedByTrigger { get; set; }
        public virtual Repository TriggeringRepository { get; set; }
        public virtual VariableNamespace Variables { get; set; }

        public virtual IList<Stage> Stages { get; set; }
        public virtual IList<MetricTotal> Metrics { get; set; }
        public virtual IList<Comment> Comments { get; set; }
        public virtual IList<BuildTag> Tags { get; set; }
        public virtual IList<BuildChangesetAssociation> Changesets { get; set; }
        public virtual IList<BuildRepository> BuildRepositories { get; set; }
        public virtual IList<Artifact> Artifacts { get; set; }

        public virtual string RepoBranchHashCode { get; set; }

        /// <summary>
        /// Not stored: the evaluator of the build's conditions, made once per build.
        /// </summary>
        public virtual ExpressionEvaluator ExpressionEngine { get; set; }

        /// <summary>
        /// The user the build was started by, for sorting ("StartedBy" is the sort key).
        /// </summary>
        public virtual User StartedBy => StartedByUser;

        /// <summary>
        /// Names the build's workspace folder.
        /// </summary>
        public virtual string ShortId => Id.ToString(CultureInfo.InvariantCulture);

        public virtual IEnumerable<BuildRepository> EnabledBuildRepositories
        {
            // Entries without a repository are skipped along with disabled ones. The query is
            // lazy, so each enumeration reflects the list at that moment.
            get { return BuildRepositories.Where(br => br.Repository != null && br.Repository.Enabled); }
        }

        public virtual bool IsFinished => State.IsFinished();

        /// <summary>
        /// Checked against the clock on every read. With no expiry, or once the expiry has passed,
        /// the build is not in a quiet period, and nothing has to clear the field.
        /// </summary>
        public virtual bool IsInQuietPeriod => QuietPeriodExpiry.HasValue && QuietPeriodExpiry.Value > DateTime.UtcNow;

        /// <summary>
        /// The quiet period runs for QuietPeriodLength seconds from now.
        /// </summary>
        public virtual void StartQuietPeriod()
        {
            // A null length gives an expiry of now. Since IsInQuietPeriod needs the expiry to be
            // later than now, that period is over at once. A length of 30 set at 12:00:00 runs
            // until 12:00:30.
            QuietPeriodExpiry = DateTime.UtcNow.AddSeconds(QuietPeriodLength ?? 0);
        }

        /// <summary>
        /// Sets the state, and the summary state that goes with it.
        /// </summary>
        public virtual void SetState(BuildState newState)
        {
            State = newState;
            // Discarded and Initialising are tested before the general finished and running tests,
            // so they get their own summary states whatever those tests say of them. Any state
            // that is neither finished nor running counts as Queued.
            if (newState == BuildState.BuildDiscarded)
                SummaryState = BuildSummaryState.Discarded;
            else if (newState == BuildState.BuildInitialising)
                SummaryState = BuildSummaryState.Initial;
            else if (newState.IsFinished())
                SummaryState = BuildSummaryState.Finished;
            else if (newState.IsRunning())
                SummaryState = BuildSummaryState.Running;
            else
                SummaryState = BuildSummaryState.Queued;
            // Recomputed on every call, so moving away from a success state clears the flag.
            BuildSuccess = newState.IsSuccess();
        }

        /// <summary>
        /// The stage state that ends a stage with the given result.
        /// </summary>
        public static BuildState GetBuildStateFromResult(Result result)
        {
            // Both results where an action asked to stop after success still close the stage as
            // completed. Any result not listed, failure included, closes it as failed.
            switch (result)
            {
                case Result.Success:
                case Result.StageSuccessStopRequestedByAction:
                case Result.BuildSuccessStopRequestedByAction:
                    return BuildState.StageCompleted;
                case Result.StopRequested:
                    return BuildState.StageStopped;
                case Result.Error:
                    return BuildState.StageError;
                default:
                    return BuildState.StageFailed;
            }
        }
    }
}
