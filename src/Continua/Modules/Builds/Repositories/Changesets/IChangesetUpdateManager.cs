/*
 * Declares how new changesets, tags, open branch details and ordering updates are saved for a
 * repository, and how a build gets linked to its repository changesets.
 */
using System.Collections.Generic;
using Continua.Common.Expressions;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.UnitTests;
using Continua.Shared.Messaging;
using Continua.Shared;

namespace Continua.Modules.Builds.Repositories.Changesets;

public interface IChangesetUpdateManager
{
    /// <summary>
    /// openBranches and changesetOrderingUpdates default to null and orderingRevisionLength to -1,
    /// so a caller may pass only the repository, changesets and tags.
    /// </summary>
    void AddChangesets(Repository repository, List<Changeset> changesets, List<RevisionTag> tags, Dictionary<string, OpenBranchInfo> openBranches = null, Dictionary<string, int> changesetOrderingUpdates = null, int orderingRevisionLength = -1);

    void AssociateAllRepositoryChangesetsSinceBuild(Build build, BuildRepository buildRepository, Build comparisonBuild);
    void AssociateLatestRepositoryChangeset(Build build, BuildRepository buildRepository);
}
