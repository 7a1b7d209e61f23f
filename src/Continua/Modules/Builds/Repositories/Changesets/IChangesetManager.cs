/*
 * Declares the contract for storing, tagging and querying changesets recorded for repositories,
 * and for matching a changeset's files against trigger file patterns. Lookups go by id, VCS
 * revision, branch, tag, user or build. Some return whole lists, while others take a Paging
 * argument and return a pageable enumeration. Several calls return DTOs rather than Changeset
 * entities.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Expressions;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Shared.Messaging;
using Continua.Shared;

namespace Continua.Modules.Builds.Repositories.Changesets;

public interface IChangesetManager
{
    /// <summary>
    /// throwIfMissing defaults to true, so a caller that must tolerate an absent revision has to
    /// pass false explicitly; GetChangesetById follows the same pattern.
    /// </summary>
    Changeset GetChangesetByVcsRevision(string vcsRevision, bool throwIfMissing = true);
    (string LastRevision, string CommitComment) GetLatestRevisionAndComment(Guid repositoryId);
    /// <summary>
    /// Three flags steer tag handling while adding: tag name case sensitivity, ignoring tags
    /// entirely, and persisting tag changesets.
    /// </summary>
    IEnumerable<Changeset> AddChangesets(IEnumerable<Changeset> changesets, bool caseSensitiveTagNames, bool ignoreTags, bool persistTagChangesets);
    void DeleteChangesets(Repository repository);
    void ClearChangesetsCacheRevision(Repository repository);
    Changeset GetLastChangesetOnDefaultBranch(Repository repository);
    Changeset GetLastChangesetOnBranch(Repository repository, string branch);
    Changeset GetTagChangeset(Repository repository, string tagName);
    Changeset GetRevisionChangeset(Guid repositoryId, string revision, string branchPath);
    List<Changeset> GetChangesetsForRepositorySinceBuild(Build comparisionBuild, Repository currentRepository, string currentRepositoryBranchPath, DateTime? endDateTime = null);
    IEnumerable<Changeset> GetChangesetsForRepository(Repository repository);
    /// <summary>
    /// Paged overload of the method above; it returns an IPageableEnumeration instead of a plain
    /// IEnumerable.
    /// </summary>
    IPageableEnumeration<Changeset> GetChangesetsForRepository(Repository repository, Paging paging);
    /// <summary>
    /// Spans several repositories at once and yields ChangesetDTO objects rather than Changeset
    /// entities.
    /// </summary>
    IPageableEnumeration<ChangesetDTO> GetChangesetsForRepositories(IEnumerable<Repository> repositories, Paging paging);
    IPageableEnumeration<SourceFile> GetFilesForChangeset(Guid id, Paging paging);
    Changeset GetChangesetById(Guid id, bool throwIfMissing = true);
    IEnumerable<Changeset> GetChangesetsForUser(Guid userId);
    /// <summary>
    /// repositoryId is optional and null by default, unlike the unpaged overload, which takes only
    /// the user id.
    /// </summary>
    IPageableEnumeration<Changeset> GetChangesetsForUser(Guid userId, Paging paging, Guid? repositoryId = null);
    IPageableEnumeration<ChangesetDTO> GetChangesetsForBuild(Build build, Paging paging);
    void UpdateChangesetErrorMessage(Changeset changeset, string message);
    List<string> GetTagsFromChangesetsFor(Guid repositoryId);
    List<string> GetMatchingTagsFromChangesets(Guid repositoryId, bool sortTagsByModifiedDate, string queryString);
    List<ChangesetQueryInfoDTO> GetMatchingCommitCommentsFromChangesets(Guid id, string queryString);
    List<ChangesetTag> GetTagsForChangeset(Guid changesetId);

    void UpdateTags(Repository repository, List<RevisionTag> tags, List<Changeset> changesets, bool caseSensitiveTagNames);

    void ValidateRepositoryBranchesAndTags(IDictionary<Guid, ChangesetIdentifier> repoBranchesOrTags);
    void UpdateChangesetOrdering(Repository repository, Dictionary<string, int> changesetOrderingUpdates, int orderingRevisionLength);
    /// <summary>
    /// Yields one bool for the whole changeset from file change types, include and exclude
    /// patterns, case handling and an excludeWhere mode; ITriggerMessageContext declares the same
    /// signature.
    /// </summary>
    bool CheckChangesetFilesMatchTriggerPatterns(Guid changesetId, TriggerFileChangeAction[] triggerOnlyOnFileChangeTypes, IEnumerable<string> fileIncludePatterns,
        IEnumerable<string> fileExcludePatterns, bool ignoreCase, RepoTriggerFileExcludeType excludeWhere);

    /// <summary>
    /// Returns the tag and also a distance count through the out parameter, so one call yields
    /// both.
    /// </summary>
    ChangesetTag GetLatestTagForChangesetBranch(Changeset changeset, out int distance);
}
