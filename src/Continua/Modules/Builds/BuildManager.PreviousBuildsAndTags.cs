namespace Continua.Modules.Builds
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Continua.Modules.Builds.Common;
    using Continua.Modules.Builds.Common.Services.DataTransferObjects;
    using Continua.Shared.Data;
    using Continua.Shared.Extensions;
    using Continua.Shared.Logging;
    using Continua.Shared.Messaging;
    using Continua.Membership;
    using Continua.Shared.Utils;
    using Continua.Shared.Constants;
    using Continua.Shared.Exceptions;
    using Continua.Core.Entities;

    internal partial class BuildManager : IBuildManager
    {
        // Register metrics for code coverage
        public void RegisterCodeCoverageMetrics(int buildId, Guid stageId, IList<Common.Services.DataTransferObjects.MetricTotalDTO> newMetricTotals)
        {
            // Failures here are only logged and never reach the caller, so a metric upload can
            // fail without failing the build step.
            try
            {
                // An unknown build id returns quietly, with nothing logged.
                var build = GetBuildById(buildId, false, true);
                if (build == null) return;
                var stage = _session.Database.Get<Stage>(stageId);
                Logging.ILogWriterSession writeLogSession = null;
                try
                {
                    // Get log writer session
                    writeLogSession = _logSessionManager.OpenSessionForWriting(build.Workspace.LocalLocation);
                    List<MetricTotalDTO> currentMetricTotals;

                    // Retrieve existing metrics
                    if (writeLogSession != null)
                    {
                        // Stored metrics carry their Id so that changed totals can later be
                        // updated in place rather than appended again.
                        currentMetricTotals = writeLogSession.GetMetrics(stage.Id).Select(metric => new MetricTotalDTO(metric.Category, metric.Name, metric.Value, metric.Type) { Id = metric.Id }).ToList();
                    }
                    else
                    {
                        currentMetricTotals = null;
                    }
                    // Without a log session, every incoming metric counts as new, but nothing is
                    // written because the save step below also needs the session.
                    if (currentMetricTotals == null)
                    {
                        currentMetricTotals = new List<MetricTotalDTO>();
                    }

                    // Update metrics, adding new ones to data transfer object
                    foreach (var newMetricTotal in newMetricTotals)
                    {
                        // Metrics are matched on Category and Name only; Type is not compared, so
                        // two metrics that differ only in Type are summed together.
                        var currentTotal = currentMetricTotals.FirstOrDefault(x =>
                            x.Category == newMetricTotal.Category && x.Name == newMetricTotal.Name);

                        if (currentTotal == null)
                        {
                            newMetricTotal.IsNew = true;
                            currentMetricTotals.Add(newMetricTotal);
                        }
                        else
                        {
                            currentTotal.HasChanged = true;
                            // Totals add up across calls for the same stage. For example, a stored
                            // value of 40 plus an incoming 15 gives 55.
                            currentTotal.Value += newMetricTotal.Value;
                        }
                    }

                    // Save metric totals to logs
                    if (writeLogSession != null)
                    {
                        var newMetrics = new List<Stepping.Common.Metric>();
                        var updatedMetrics = new List<(int Id, decimal Value)>();

                        // Only entries flagged IsNew or HasChanged are written; untouched stored
                        // totals are skipped.
                        foreach (var m in currentMetricTotals)
                        {
                            if (m.IsNew)
                            {
                                newMetrics.Add(new Stepping.Common.Metric(m.Category, m.Name, m.Value, m.Type));
                            }
                            else if (m.HasChanged)
                            {
                                updatedMetrics.Add((m.Id, m.Value));
                            }
                        }

                        // Updates are written before appends, so the Ids passed in refer to rows
                        // that existed before this call.
                        if (updatedMetrics.Count > 0)
                        {
                            writeLogSession.UpdateMetrics(updatedMetrics);
                        }

                        if (newMetrics.Count > 0)
                        {
                            writeLogSession.AppendMetrics(stageId, newMetrics);
                        }
                    }

                }
                finally
                {
                    // The session is closed on every path, including when the metric calls throw.
                    if (writeLogSession != null) _logSessionManager.CloseSession(writeLogSession);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Build Manager", "An error occurred while registering code coverage metrics: {0}", ex);
            }
        }

        // Returns the most recent finished build for the configuration
        public Build GetLastFinishedBuildForConfiguration(Guid configId)
        {
            // Returns null when the configuration has no finished build. Take(1) keeps the query
            // to a single row.
            return _session.Database.Query<Build>()
                .Where(b => b.Configuration.Id == configId)
                .Where(b => b.SummaryState == BuildSummaryState.Finished)
                .OrderByDescending(b => b.Finished)
                .Take(1)
                .FirstOrDefault();
        }

        /// <summary>
        /// Get the most recent finished build matching the specified repositories and their tracked branches
        /// </summary>
        /// <param name="configurationId">the build's configuration identifier</param>
        /// <param name="currentBuildRepositories">the current build's repositories</param>
        /// <returns>a previous build that's finished with that matches branch repo run criteria</returns>
        public Build GetLatestSuccessfulMatchingBuild(Guid configurationId, IList<BuildRepository> currentBuildRepositories)
        {
            // Only builds with a Finished time are considered, newest first, because the matcher
            // below takes the first full match in list order.
            var successfulBuildIds = BuildStatus.IsSuccessfulStateQuery(_session.Database.Query<Build>()
                .Where(b => b.Configuration != null && b.Configuration.Id == configurationId && b.Finished != null))
                .OrderByDescending(b => b.Finished)
                .Select(b => b.Id)
                .ToList();

            return GetLatestBuildWithMatchingRepositoryBranches(currentBuildRepositories, successfulBuildIds);
        }

        /// <summary>
        /// Get the last build matching the specified repositories and their tracked branches
        /// </summary>
        /// <param name="build">the build used to represent the same build from previous runs</param>
        /// <param name="stage">Use to return the particular stage from the last build</param>
        /// <returns>the last build that matches repo run criteria</returns>
        public Build GetPreviousCompletedBuild(Build build, Stage stage)
        {
            // Returns null when the build has no configuration or no stage is given, rather than
            // throwing.
            if (build?.Configuration == null || stage == null)
                return null;

            var configurationId = build.Configuration.Id;
            var stageDefinitionId = stage.StageDefinition.Id;

            // The lookup is retried once after any exception. If the retry also fails, that
            // exception reaches the caller.
            try
            {
                return TryGetPreviousMatchingCompletedBuild(configurationId, build, stageDefinitionId);
            }
            catch (Exception ex)
            {
                // The warning gives only the ids, and the full exception text goes to the debug
                // log.
                _log.Warning("UnitTests", $"Previously completed build retrieval for build with id '{build.Id}' and stage name '{stage?.Name}' re-tried");
                _log.Debug("UnitTests", $"Previously completed build retrieval for build with id '{build.Id}' and stage name '{stage?.Name}' re-tried after exception: {ex.ToDetailedString()}");
                return TryGetPreviousMatchingCompletedBuild(configurationId, build, stageDefinitionId);
            }
        }

        private Build TryGetPreviousMatchingCompletedBuild(Guid configurationId, Build currentBuild, Guid stageDefinitionId)
        {
            var buildId = currentBuild.Id;

            // Candidates are finished builds of the same configuration, excluding this build and
            // any superseded or superseding build. Each must have exactly one stage of the given
            // definition that ended Finished, Completed or Failed.
            var successfulBuildIds = _session.Database.Query<Build>()
                .Where(x => (x.Configuration.Id == configurationId))
                .Where(x => (x.SummaryState == BuildSummaryState.Finished))
                .Where(x => (x.State != BuildState.Superceded))
                .Where(x => (x.State != BuildState.Superceding))
                .Where(x => (x.Id != buildId))
                .Where(x => (x.Stages.Count(y => ((y.StageDefinition.Id == stageDefinitionId) && (y.State == BuildState.StageCompleted || y.State == BuildState.StageFailed))) == 1))
                .OrderByDescending(x => x.Finished)
                .Select(b => b.Id)
                .ToList();

            // Matching uses the current build's own repositories, so branches filled in during
            // matching are set on these same objects.
            var currentBuildRepositories = currentBuild.BuildRepositories;

            return GetLatestBuildWithMatchingRepositoryBranches(currentBuildRepositories, successfulBuildIds);
        }

        /// <summary>
        /// Populates a missing branch of the build repository from the changeset of its revision, its tag or
        /// the last changeset on the default branch.
        /// </summary>
        /// <param name="buildRepository"></param>
        private void PopulateBuildRepositoryBranchFromBuildChangeset(BuildRepository buildRepository)
        {
            // Runs only when the branch is missing, so an existing branch is never overwritten.
            if (!String.IsNullOrEmpty(buildRepository?.Branch))
                return;

            var repo = buildRepository.Repository;

            Repositories.Changesets.Changeset changeset;
            // The source is chosen in priority order: revision first, then tag, then the latest
            // changeset on the default branch.
            if (!String.IsNullOrEmpty(buildRepository.Revision))
            {
                changeset = _changesetManager.GetRevisionChangeset(repo.Id, buildRepository.Revision, buildRepository.Branch);
            }
            else if (!String.IsNullOrEmpty(buildRepository.TagName))
            {
                changeset = _changesetManager.GetTagChangeset(repo, buildRepository.TagName);
            }
            else
            {
                changeset = _changesetManager.GetLastChangesetOnDefaultBranch(repo);
            }

            // If no changeset or branch is found, the branch stays empty. It will then match only
            // saved repositories whose branch is also empty.
            if (changeset?.Branch == null)
                return;
            
            buildRepository.Branch = changeset.Branch.Path;
            buildRepository.BranchDisplayName = changeset.Branch.DisplayName;
        }

        /// <summary>
        /// The candidate ids must be ordered newest first. A full match returns at once, and the
        /// first partial match is kept when later ones tie with it.
        /// </summary>
        private Build GetLatestBuildWithMatchingRepositoryBranches(IList<BuildRepository> currentBuildRepositories, List<int> successfulBuildIds)
        {
            var repositoryBranchString = currentBuildRepositories
                .Select(br =>
                $"{br.Repository?.Name} ({br.Repository.Id}):{br.Branch}")
                .ToCommaDelimitedList(IEnumerableExtensions.Quotes.Single);

            _log.Debug("Build Manager",
                $"Getting latest build with matching repositories from a list of {successfulBuildIds?.Count ?? 0} successful build ids. Matching with the following repo branches {repositoryBranchString}");

            // Full match means every current repository is found in the candidate with the same
            // branch. With no current repositories, the first candidate is a full match.
            var repoCount = currentBuildRepositories.Count;
            Build partialMatch = null;
            int lastPartialMatchRepos = 0;

            foreach (var successfulBuildId in successfulBuildIds)
            {
                // Each candidate's repositories are loaded with one query, so the cost grows with
                // the number of candidates.
                var brs = _session.Database.Query<BuildRepository>().Where(br => br.Build.Id == successfulBuildId).ToList();
                var match = 0;
                var mismatch = false;
                Build successfulBuild = null;
                foreach (var repository in currentBuildRepositories)
                {
                    var repoId = repository.Repository.Id;
                    var savedRepo = brs.FirstOrDefault(br => br.Repository.Id == repoId);
                    // A repository missing from the candidate counts neither as a match nor as a
                    // mismatch. It only lowers the match count.
                    if (savedRepo != null)
                    {
                        // Populate missing branch from changeset metadata if possible, 
                        // because the build configuration might only have revision/changeset set rather than branch.
                        if (String.IsNullOrWhiteSpace(repository.Branch))
                            PopulateBuildRepositoryBranchFromBuildChangeset(repository);

                        // Branches are compared as exact strings, including case.
                        if (savedRepo.Branch != repository.Branch)
                        {
                            mismatch = true;
                            // A single differing branch rules the candidate out completely, even
                            // when other repositories match.
                            break;
                        }

                        // The build is taken from the first matching saved repository, which
                        // avoids a separate load.
                        if (successfulBuild == null)
                            successfulBuild = savedRepo.Build;

                        match++;
                    }
                }

                if (mismatch)
                {
                    var savedRepositoryBranchesString = brs
                        .Select(br =>
                        $"{br.Repository?.Name} ({br.Repository.Id}):{br.Branch}")
                        .ToCommaDelimitedList(IEnumerableExtensions.Quotes.Single);

                    _log.Debug("Build Manager", $"Build with id {successfulBuildId} does not match current repositories. Repository branches are {savedRepositoryBranchesString}");
                }
                else
                {
                    if (match == repoCount)
                    {
                        // Full match
                        if (successfulBuild == null)
                            successfulBuild = _session.Database.Get<Build>(successfulBuildId);

                        return successfulBuild;
                    }
                    else
                    {
                        var savedRepositoryBranchesString = brs
                        .Select(br =>
                        $"{br.Repository?.Name} ({br.Repository.Id}):{br.Branch}")
                        .ToCommaDelimitedList(IEnumerableExtensions.Quotes.Single);

                        _log.Debug("Build Manager", $"Build with id {successfulBuildId} partially matches current repositories. Repository branches are {savedRepositoryBranchesString}. Number of matching branches is {match}");

                        // Partial match, so far, so record it and try to find a better match but hold in reserve
                        if (match > lastPartialMatchRepos)
                        {
                            _log.Debug("Build Manager", $"Build with id {successfulBuildId} partially matches current repositories better than any previous partial match.");

                            partialMatch = successfulBuild;
                            lastPartialMatchRepos = match;
                        }
                    }
                }                
            }

            // Returns null when no candidate matched at least one repository without a mismatch.
            return partialMatch;
        }

        /// <summary>
        /// Returns the number of builds currently running
        /// </summary>
        public int RunningBuildCount
        {
            get {
                // This is counted in the database on every read, so it is not cached.
                return _session.Database.Query<Build>()
                .Where(x => x.SummaryState == BuildSummaryState.Running)
                .Count();
            }
        }

        public IEnumerable<Metrics.BuildsMetric> GetMetricsForBuilds(IEnumerable<int> buildIds)
        {
            // The subquery limits results to ids that exist as build summaries, not just the ids
            // passed in.
            var sub = NHibernate.Criterion.DetachedCriteria
                .For<BuildUI.BuildSummary>()
                .SetProjection(NHibernate.Criterion.Projections.Property("Id"))
                .Add(NHibernate.Criterion.Restrictions.In("Id", buildIds.ToArray()));

            var crit = (_session.Database as IDatabaseNH).CreateCriteria<Metrics.BuildsMetric>("bmetrics");
            crit.Add(NHibernate.Criterion.Subqueries.PropertyIn("bmetrics.BuildId", sub));

            return crit.List<Metrics.BuildsMetric>();
        }

        public void SetArtifactViewType(Guid id, string viewType)
        {
            Artifact artifact = _session.Database.Get<Artifact>(id);
            // An unknown artifact id is ignored without error.
            if (artifact != null)
            {
                artifact.ViewerType = viewType;
                _session.Database.SaveChanges();
            }
        }

        /// <summary>
        /// Get previous build that ran before the specified build and that ended successfully or partially
        /// successfully, optionally only getting one that matches the tracked branch of each repository retrieved in
        /// the associated changesets of the specified build.
        /// </summary>
        /// <param name="build">The build to find an earlier build for</param>
        /// <param name="ensureBranchesMatch">Optional. Defaults to false. When true then the previous finished build
        /// must have used the exact same tracked branch of each repository that an associated changeset of the
        /// specified build was retrieved from.</param>
        /// <returns></returns>
        public Build GetPreviousBuild(Common.Services.DataTransferObjects.BuildDTO build, bool ensureBranchesMatch = false)
        {

            // Candidates are finished builds of the same configuration that finished strictly
            // earlier than the given build, newest first.
            var query = _session.Database.Query<Build>();
            query = BuildStatus.IsFinishedStateQuery(query);
            query = query
                .Where(x =>
                    x.Configuration.Id == build.Configuration.Id &&
                    x.Finished < build.Finished
                )
                .OrderByDescending(x => x.Finished);

            if (ensureBranchesMatch)
            {
                // When branch matching is required, the check is added as query filters, so the
                // newest build that passes all of them is returned.
                return EnsureBranchesMatch(build, query);
            }
            return query.FirstOrDefault();
        }

        private static Build EnsureBranchesMatch(Common.Services.DataTransferObjects.BuildDTO build, System.Linq.IQueryable<Build> query)
        {
            var repoBranches = new List<Tuple<Guid, string>>();

            // Take the repository and branch of each changeset and stick it on the list
            var changesets = build.Changesets;

            // An empty changeset list adds no filter, so the plain previous build is returned.
            foreach (var changeset in changesets)
            {
                repoBranches.Add(new Tuple<Guid, string>(changeset.RepositoryId, changeset.Branch));
            }

            // Go through the list of repo branches and add a where clause for each one
            foreach (var repoBranch in repoBranches.Distinct())
            {
                var repoId = repoBranch.Item1;
                var branch = repoBranch.Item2;

                // Refine query so it returns a result that used the same branch of the same repo 
                query = query
                    .Where(b =>
                        b
                            .BuildRepositories
                            .Count(r => r.Repository.Id == repoId && r.Branch == branch) == 1
                    );
            }

            return query.FirstOrDefault();
        }

        public IList<BuildTag> GetTagsForBuild(int id)
        {
            // Get tags, and create it using lazy loading
            Build b = GetBuildById(id, true, true);
            // Expects a build for the id; a null result is not handled here.
            return b.Tags.ToList();
        }

        public IList<BuildTag> GetTagsForConfiguration(Configuration config, bool distinct = true)
        {
            List<BuildTag> tags = new List<BuildTag>();
            var q = _session.Database.Query<BuildTag>().Where(x => x.Configuration == config);
            foreach (var t in q)
            {
                // Only return distinct ones, so only check a tag once
                if (!distinct || !tags.Any(x => x.Name == t.Name && x.Type == t.Type))
                {
                    tags.Add(t);
                }
            }
            return tags;
        }

        /// <summary>
        /// Tags a build with the specified tags of the specified type. Note by default the tags will be appended
        /// to any existing tags. To replace any existing tags you must set appendTags to false.
        /// </summary>
        /// <param name="buildId">Id of the build to tag</param>
        /// <param name="tags">Tags to apply</param>
        /// <param name="appendTags">Whether to append the new tags to any existing tags (true), or remove any 
        /// existing tags before appending the new ones (false)</param>
        /// <param name="type">Whether the tags should be generic (default) or technology specific</param>
        /// <returns>the tags currently on this build following the operation</returns>
        public IEnumerable<BuildTag> TagBuild(int buildId, string[] tags, bool appendTags, BuildTagType type)
        {
            // Get build and create it using lazy loading
            Build b = GetBuildById(buildId, true, true);

            // Permission is checked before the arguments are looked at, so an unauthorised call
            // fails even with no tags.
            _authorizationManager.EnsureHasAllPermissions(b.Configuration, new[] { "Builds.Tag" });

            // Unless append is false (replace all tags), ignore empty tag arrays
            if (tags == null)
            {
                // A null array is treated as empty. In replace mode this removes every tag of this
                // type.
                tags = new string[] { };
            }
            if (appendTags && tags.Length == 0) return b.Tags;

            // Trim all the tags
            for (int i = 0; i < tags.Length; i++)
            {
                // Trimming writes back into the caller's array.
                tags[i] = tags[i]?.Trim();
            }

            var errors = new List<string>();
            foreach (var name in tags)
            {
                // Length is checked after trimming, and blank names are exempt because they are
                // skipped later.
                if (!string.IsNullOrWhiteSpace(name) && name.Length > 128)
                {
                    errors.Add($"Tag name '{name.Snip()}' is {name.Length} characters which longer than the maximum of {128} characters.");
                }
            }

            // All names are validated before any tag is removed, so a rejected call leaves the
            // build unchanged.
            if (errors.Count > 0)
            {
                throw new ValidationException(string.Join("\n", errors));
            }

            // If not appending, remove any tags not in collection (old ones)
            if (!appendTags)
            {
                foreach (BuildTag t in b.Tags.ToList())
                {
                    // Note must match tag name and be of this type of tag
                    if (t.Type == type && !tags.Any(tt => tt == t.Name))
                    {
                        b.Tags.Remove(t);
                    }
                }
            }

            foreach (string tagname in tags)
            {
                if (!string.IsNullOrWhiteSpace(tagname))
                {
                    // Note must match tag name and be of this type of tag
                    if (!b.Tags.Any(t => t.Name == tagname && t.Type == type))
                    {
                        var t = new BuildTag(tagname, b, type);
                        b.Tags.Add(t);
                    }
                }
            }

            _session.Database.SaveChanges();

            var comparer     = new NaturalComparer();
            // The notification carries the first tag in natural order, so "v2" sorts before "v10".
            // It also carries the count of tags of all types.
            var firstTag     = b.Tags.OrderBy(t => t.Name, comparer).FirstOrDefault();
            string tagName   = null;
            if (firstTag != null)
            {
                tagName   = firstTag.Name;
            }

            _messaging.Publish(new BuildTaggedMessage(b.Configuration.Id, b.Id, tagName, b.Tags.Count));

            return b.Tags;
        }

        /// <summary>
        /// Removes tags of a specified type (generic or technology specific) from a build.
        /// </summary>
        /// <param name="buildId">The build whose tags to remove</param>
        /// <param name="tags">The tags to remove</param>
        /// <param name="type">Whether to remove tags of that type</param>
        /// <param name="removeAllTags">Whether to remove all the tags (true), or only those specified (false, default). 
        /// Note this takes precedence over tags, so if this parameter is true, all tags will be removed</param>
        /// <returns></returns>
        public string UntagBuild(int buildId, string[] tags, BuildTagType type, bool removeAllTags)
        {
            // Get build and create it using lazy loading
            Build b = GetBuildById(buildId, true, true);

            _authorizationManager.EnsureHasAllPermissions(b.Configuration, new[] { "Builds.Tag" });

            var removedTags = string.Empty;
            // Remove-all covers only tags of the given type.
            if (removeAllTags)
            {
                foreach (BuildTag t in b.Tags.ToList())
                {
                    if (t.Type == type)
                    {
                        removedTags += t.Name + " ";
                        b.Tags.Remove(t);
                    }
                }
            }
            else
            {
                // Nothing was removed here, so the method returns without saving or sending a
                // notification.
                if (tags == null || tags.Length == 0) return removedTags;

                foreach (BuildTag t in b.Tags.ToList())
                {
                    // Names are compared exactly and are not trimmed, unlike in TagBuild.
                    if (t.Type == type && tags.Any(tt => tt == t.Name))
                    {
                        removedTags += t.Name + " ";
                        b.Tags.Remove(t);
                    }
                }
            }

            _session.Database.SaveChanges();

            var comparer = new NaturalComparer();
            var firstTag = b.Tags.OrderBy(t => t.Name, comparer).FirstOrDefault();
            string tagName = null;
            if (firstTag != null)
            {
                tagName = firstTag.Name;
            }

            _messaging.Publish(new BuildTaggedMessage(b.Configuration.Id, b.Id, tagName, b.Tags.Count));

            // Removed names are joined by single spaces, for example "beta rc1".
            return removedTags.Trim();
        }

        /// <summary>
        /// Pin (or unpin) a build. By default, the comment will be replaced by the new value provided. If append on the other
        /// hand is set to true, the comment will be appended to the current one, with only one space between the two strings.
        /// </summary>
        /// <param name="buildId">Id of the build to set pinned or unpinned</param>
        /// <param name="pinned">True to set the build to pinned, false to unpin it</param>
        /// <param name="pinComment">optional, text to associate with pinned state (can pass empty string to only clear previous comment)</param>
        /// <param name="appendComment">optional, whether to append to the current comment or replace, default to just replace it</param>
        public void SetBuildPin(int buildId, bool pinned, string pinComment, bool appendComment = false)
        {
            // Get build and create it using lazy loading
            Build b = GetBuildById(buildId, true, true);

            _authorizationManager.EnsureHasAllPermissions(b.Configuration, new[] { "Builds.Pin" });

            // A null comment is treated as empty, so unpinning or re-pinning without text clears
            // the stored comment.
            if (pinComment == null) pinComment = string.Empty;

            // Append comments
            if (appendComment && !string.IsNullOrEmpty(b.PinComment) && !string.IsNullOrEmpty(pinComment))
            {
                // Exactly one space joins the two parts. For example, "old " and " new" give "old
                // new".
                pinComment = b.PinComment.TrimEnd(' ') + " " + pinComment.TrimStart(' ');
            }
            // Line endings are normalised before the length check, so each CRLF counts as one
            // character.
            pinComment = pinComment.Trim().Replace("\r\n", "\n");

            // The limit applies to the combined text, so appending can exceed it even when the new
            // part alone is short.
            if (pinComment.Length > 256)
            {
                throw new ValidationException(string.Format("Pin comment is {0} characters long, maximum length is {1}",
                    pinComment.Length, 256));
            }

            b.PinComment = pinComment;

            // Setting or removing pin date
            b.Pinned = pinned ? DateTime.UtcNow : (DateTime?)null;

            // Are we pinning and is the user known and not the system user?
            if (pinned && _session.CurrentUser != null && !_session.CurrentUser.IsSystem)
            {
                // Setting user that set pin on the build or removing the pin user
                b.PinUser = pinned ? _session.CurrentUser : null;
            }
            else
            {
                // If System set the pin we make user null
                b.PinUser = null;
            }

            _session.Database.SaveChanges();

            // User details are sent only for a pin set by a known non-system user. Otherwise they
            // stay null.
            Guid? pinUserId = null;
            string pinUserFirstName = null;
            string pinUserLastName = null;
            string pinUserEmail = null;
            string pinUserUsername = null;

            if (pinned && b.PinUser != null)
            {
                pinUserId = b.PinUser.Id;
                pinUserFirstName = b.PinUser.FirstName;
                pinUserLastName = b.PinUser.LastName;
                pinUserEmail = b.PinUser.Email;
                pinUserUsername = b.PinUser.UserName;
            }

            _messaging.Publish(new BuildPinnedUnPinnedMessage(b.Configuration.Id, b.Id, b.Pinned, pinUserId, pinUserFirstName, pinUserLastName, pinComment, pinUserUsername, pinUserEmail));
        }
    }
}
