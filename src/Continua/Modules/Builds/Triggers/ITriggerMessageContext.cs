/*
 * Declares what a trigger message handler may ask of its trigger. It can start builds from a
 * changeset or from a shared resource lock shelf and disable the trigger. It can also query
 * branches and repositories, check changeset files against patterns, expand expressions and detect
 * existing builds.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared;

namespace Continua.Modules.Builds.Triggers;

public interface ITriggerMessageContext
{
    Guid GetTriggerConfigurationId();
    void StartBuild(ChangesetDTO change);
    /// <summary>
    /// The int is a shared resource lock shelf id, the kind ShelveBuildLocks in
    /// ISharedResourceLockController returns.
    /// </summary>
    void StartBuild(int sharedResourceLockShelfId);
    void DisableTrigger();
    bool IsBranchAware(Guid repositoryId);
    string GetDefaultBranch(Guid repositoryId);
    string GetDefaultMappedBranch(Guid repositoryId);
    bool IsThisTriggerForConfiguration(Guid configurationId);
    bool ConfigurationContainsRepository(Guid configId);

    bool CheckChangesetFilesMatchTriggerPatterns(Guid changesetId, TriggerFileChangeAction[] triggerOnlyOnFileChangeTypes, IEnumerable<string> fileIncludePatterns,
        IEnumerable<string> fileExcludePatterns, bool ignoreCase, RepoTriggerFileExcludeType excludeWhere);
    string TriggerDescriptionWithConfigLink { get; }

    /// <summary>
    /// throwOnError defaults to true.
    /// </summary>
    string ExpandQueryExpression(string expression, bool throwOnError = true);
    bool BuildAlreadyExistsForChangeset(ChangesetDTO changeset, bool thisTriggerOnly);
}
