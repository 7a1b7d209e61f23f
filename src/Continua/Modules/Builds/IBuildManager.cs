/*
 * Contract for the service behind builds: it creates builds in several ways (triggered, started by
 * a user, copied from an existing build, or by requeuing a stage), looks them up by id, state,
 * summary state, changeset or tag, and changes their status, variables, tags, comments, pins and
 * shared resource locks. Most methods take a Build or Stage entity, and some take only a numeric
 * build id. Several queries come in pairs, where one overload returns the full sequence and
 * another takes a Paging value and returns a pageable enumeration. Some operations report their
 * outcome through a result type or a tuple, and others return void.
 */
using System;
using System.Collections.Generic;
using Continua.Core.Entities;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Modules.Builds.Triggers;
using Continua.Shared;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Creates, finds and changes builds and their stages.
    /// </summary>
    public interface IBuildManager
    {
        (bool Success, string Message) CreateRequeuedStage(Stage stage, int configurationVersionNumber, Dictionary<string, string> variables);
        (int seconds, DateTime timeStampUtc) GetExpandedQuietPeriod(Trigger trigger);
        (string Expanded, string Error) ExpandConfigurationBranchExpression(Shared.Variables.VariableNamespace variableNamespace, string expression);
        /// <summary>
        /// The quiet period is passed both as a length in seconds and as an end time, which is the
        /// same pair that GetExpandedQuietPeriod returns for a trigger.
        /// </summary>
        Build CreateNewTriggeredBuild(Configuration configuration, Trigger trigger, IEnumerable<BuildChangesetAssociation> buildChangesets, Build triggeringBuild, int quietPeriodSeconds, DateTime quietPeriodEndTime, IDictionary<string, string> variables);
        /// <summary>
        /// A user-started build takes its changeset options, per-repository changeset identifiers,
        /// a comment, queue and accumulation flags, and the client IP address.
        /// </summary>
        Build CreateNewUsersBuild(Configuration configuration, User user, BuildPriority priority, IDictionary<string, string> variables, BuildChangesetAssociationOptions associationOptions, IDictionary<Guid, ChangesetIdentifier> repositoryChangesetIdentifiers, string comment, bool forceRepositoryCheck, bool accumulateChanges, bool skipQueueConditions, string clientIpAddress);
        Build CreateNewUsersBuildFromExistingBuild(Build build, bool withOptions, bool skipQueueConditions, bool ignoreMissingRepos, Common.BuildPriority buildPriority, string comment, Dictionary<string, string> variables, User user, string clientIpAddress);
        /// <summary>
        /// The nullable return goes with throwIfMissing: a caller that passes false must be ready
        /// to handle null.
        /// </summary>
        Build? GetBuildById(int id, bool checkPermission = true, bool throwIfMissing = true);
        Build GetPreviousCompletedBuild(Build build, Stage stage);
        /// <summary>
        /// Reports the outcome as a BuildStatusUpdateResult, whereas the UpdateStatus overloads
        /// with the same leading parameters return nothing for the caller to check.
        /// </summary>
        BuildStatusUpdateResult TryUpdateStatus(Build build, BuildState newState, bool forceStateChange, bool updateStatusHistory, string message);
        Continua.Shared.Variables.VariableNamespace GetInitialVariableNamespaceForStage(Stage stage);
        FuncResult ExpandServerSharedResourceLockAcquireExpressionLabels(Build build, List<SharedResourceLock> sharedResourceLockList);
        IDictionary<string, List<KeyValuePair<string, string>>> GetExpandedVariablePrompts(Configuration configuration);
        IDictionary<Guid, List<BuildCleanupInfo>> GetBuildCleanupInfoDictionaryForConfigurationList(List<Guid> configIds, BuildFetchType buildFetchType);
        IEnumerable<Build> GetAccumulatingBuildsForChangeset(ChangesetDTO? changeset);
        IEnumerable<Build> GetAccumulatingQueuedBuildsForTriggerConfiguration(Trigger trigger);
        /// <summary>
        /// Returns every match, while the overload that also takes Paging returns one page through
        /// IPageableEnumeration.
        /// </summary>
        IEnumerable<Build> GetBuildsForConfigurationByStates(Configuration config, params BuildState[] states);
        /// <summary>
        /// Like the state query, this has a paged twin that takes Paging.
        /// </summary>
        IEnumerable<Build> GetBuildsForConfigurationBySummaryState(Configuration configuration, BuildSummaryState[] summaryState);
        IEnumerable<BuildTag> TagBuild(int buildId, string[] tags, bool appendTags, BuildTagType type);
        IList<ActionReportInfo> GetActionReportsFromBuildWorkspace(string buildWorkspace);
        /// <summary>
        /// successfulBuildsOnly defaults to true, so a caller must pass false explicitly to widen
        /// the search.
        /// </summary>
        IList<Build> GetBuildsForChangeset(Guid changesetId, Paging paging, List<Guid> configIds, bool successfulBuildsOnly = true);
        IList<BuildStatus> GetBuildStatusHistory(Build build);
        IList<BuildTag> GetTagsForBuild(int id);
        IList<BuildTag> GetTagsForConfiguration(Configuration config, bool distinct = true);
        IList<ConfigurationVariableDTO> ExpandVariablesForBuildStart(Configuration configuration, bool ignorePromptOptions = false);
        IList<LogMessageDTO> GetAllErrorAndWarningMessages(int buildId);
        IList<LogMessageDTO> GetLastXMessages(int buildId, int messageCount);
        IPageableEnumeration<Build> GetBuildsForConfigurationByStates(Configuration config, BuildState[] states, Paging paging);
        IPageableEnumeration<Build> GetBuildsForConfigurationBySummaryState(Configuration configuration, BuildSummaryState[] summaryState, Paging paging);
        ServerActionResult GetServerVariableValue(Build build, string variableName, bool expandExpressions, bool skipIfNotDefined = false);
        /// <summary>
        /// All the regular-expression and masking parameters are optional, so a plain call passes
        /// only the build, the name, the value and appendOrIncrement.
        /// </summary>
        ServerActionResult UpdateServerVariable(Build build, string variableName, string value, bool appendOrIncrement, string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false, string maskedValue = null, bool skipIfNotDefined = false);
        Stage GetStageById(Guid id, bool throwIfNotFound = true);
        /// <summary>
        /// The same shape as the (bool, string) tuples above, but with unnamed elements.
        /// </summary>
        ValueTuple<bool, string> CheckServerVariableExists(Build build, string variableName);
        bool CopyArtifactsAndSharedResourcesFromTriggeringBuild(Build build, Build triggeringBuild, Trigger trigger, int sharedResourceLockShelfId);
        bool InitialiseTriggeredBuildRepositories(Build build, Configuration configuration, Trigger trigger, IEnumerable<BuildChangesetAssociation> buildChangesets, Dictionary<Guid, string> autoMatchedRepoBranches, Dictionary<Guid, string> autoMatchedRepoRevisions);
        /// <summary>
        /// Pinned builds are counted unless excludePinnedBuilds is set to true.
        /// </summary>
        int GetBuildCountForConfigurationBySummaryState(Guid configurationId, BuildSummaryState[] summaryState, bool excludePinnedBuilds = false);
        string UntagBuild(int buildId, string[] tags, BuildTagType type, bool removeAllTags);
        void AddBuildComment(int buildId, string text, bool appendComment = true);
        void AssociateChangeSets(Build build, BuildChangesetAssociationOptions associationOptions);
        void DecrementBuildNumber(Build build);
        void Refresh(Build build);
        void RegisterCodeCoverageMetrics(int buildId, Guid stageId, IList<Common.Services.DataTransferObjects.MetricTotalDTO> newMetricTotals);
        void ReleaseSharedResourceAndVariableLocks(int buildId);
        void SaveAndRefreshBuildCache(Build build);
        void SetBuildPin(int buildId, bool pinned, string pinComment, bool appendComment = false);
        void SetBuildStageStopStatus(Build build, bool updateBuildCache);
        void UpdateBuildVersion(int buildId, string value);
        void UpdateStageStatus(Stage stage, BuildState newState, bool updateBuildCache);
        /// <summary>
        /// Seven UpdateStatus overloads follow: five take a Build and a new BuildState, and two
        /// take only a build id with no BuildState.
        /// </summary>
        void UpdateStatus(Build build, BuildState newState);
        void UpdateStatus(Build build, BuildState newState, bool forceStateChange, bool updateStatusHistory, string message);
        /// <summary>
        /// The message is a format string whose items are filled from args.
        /// </summary>
        void UpdateStatus(Build build, BuildState newState, bool forceStateChange, string message, params object[] args);
        void UpdateStatus(Build build, BuildState newState, string message);
        void UpdateStatus(Build build, BuildState newState, string message, params object[] args);
        /// <summary>
        /// completed defaults to false.
        /// </summary>
        void UpdateStatus(int buildId, LogAction action, string message, bool completed = false);
        void UpdateStatus(int buildId, string message);
        void ValidateVariables(int buildId, Dictionary<string, string> variables);
    }
}
