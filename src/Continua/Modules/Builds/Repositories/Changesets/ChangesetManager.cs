/*
 * Stores and queries version-control changesets for repositories, together with their files,
 * issues and tags, and keeps tags and order numbers in step with what each repository reports.
 * AddChangesets is the main write path: it updates changesets already in the database, removes
 * duplicates from the new ones, inserts those through a stateless NHibernate session (bulk-loading
 * files when there are many), evicts cached entities and queries, and then applies tag changes.
 * Reads and small updates go through the shared `_session.Database` and finish with SaveChanges,
 * while bulk reads, deletes and file inserts go through ChangesetData or database-specific data
 * classes built from `_databaseFactory`. Other methods validate branch, tag and revision
 * identifiers, count distance to the latest tag, and test changeset files against trigger
 * patterns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Data;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Modules.Builds.Data.SqlServer;
using Continua.Modules.Builds.Data.PostgreSql;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Shared.Data.Hibernate;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using NHibernate;
using NHibernateChangesetData = Continua.Modules.Builds.Data.NHibernate.ChangesetData;
using RepositoriesData = Continua.Modules.Builds.Data.NHibernate.RepositoriesData;

namespace Continua.Modules.Builds.Repositories.Changesets
{
    /// <summary>
    /// Holds no state beyond the injected session, database factory and logger plus fixed batch
    /// sizes, so each call works only on what the database and the session currently hold.
    /// </summary>
    internal class ChangesetManager : IChangesetManager
    {
        internal const string ResolvingErrorMessage = "Attempting to resolve changeset error...";
        private readonly ISession _session;
        private readonly IDatabaseFactory _databaseFactory;
        private readonly ILogger _log;
        /// <summary>
        /// InsertNewChangesets switches to the bulk file path only when the files of all new
        /// changesets together number more than this, so 31 files are bulk inserted while 30 are
        /// inserted one by one.
        /// </summary>
        private readonly int _minimumBulkInsertCount = 30;
        /// <summary>
        /// Batch size for the stateless insert session; it is applied only when the database is not
        /// PostgreSQL.
        /// </summary>
        private readonly int _changesetInsertBatchSize = 30;
        /// <summary>
        /// Number of source files passed to each bulk insert call in BatchInsert; after a
        /// connection-like failure a batch is retried in chunks one tenth as large.
        /// </summary>
        private readonly int _changesetFilesBatchSize = 10000;
        /// <summary>
        /// The session supplies both the `Database` abstraction used for queries and saves and the
        /// service resolution used to reach IRepositoryManager.
        /// </summary>
        public ChangesetManager(ISession session, IDatabaseFactory databaseFactory, ILogger log)
        {
            _session = session;
            _databaseFactory = databaseFactory;
            _log = log;
        }

        /// <summary>
        /// Applies the tag changes carried by tag-change changesets to the stored ChangesetTag
        /// rows. An Update passes through both blocks below: the old tag with that name is removed
        /// first, then the tag is placed on the changeset its reference hash points to. All changes
        /// are saved once at the end, and only if something changed.
        /// </summary>
        private void UpdateChangesetTags(IEnumerable<Changeset> changesets, bool caseSensitiveTagNames)
        {
            var changesDone = false;
            foreach (Changeset changeset in changesets)
            {
                var tagInfo = changeset.TagChangeInfo;
                // Only changesets flagged as tag changes that carry tag info of a real type are
                // handled; all others are passed over.
                if (changeset.IsTagChange && tagInfo != null && changeset.TagInformationType != TagInfoType.None)
                {
                     if(tagInfo.ChangeType == ChangesetTagChangeType.Delete || tagInfo.ChangeType == ChangesetTagChangeType.Update)
                     {
                         // a tag is being deleted/moved - remove any existing tag with the same name anywhere in matching repository
                         var lcTagName = tagInfo.Name.ToLower();
                         // Both sides are lowercased so case variants of the name are found in the
                         // database; the loop below narrows them to an exact match when names are
                         // case sensitive.
                         var matches =
                             _session.Database.Query<ChangesetTag>()
                                 .Where(x => x.Changeset.Repository == changeset.Repository && x.Name.ToLower() == lcTagName);

                         foreach(var match in matches)
                         {
                             // Example: with case-sensitive names, a stored "v1.0" is left alone
                             // when the incoming tag is "V1.0"; with case-insensitive names it is
                             // removed.
                             if (!caseSensitiveTagNames || match.Name.Equals(tagInfo.Name,StringComparison.Ordinal))
                             {
                                 //A Tag was deleted or moved, remove the match if the case matches
                                 ResetLatestBranchTagsOnBuildRepositories(changeset.Repository.Id, match.Id);
                                 match.Changeset.RemoveTag(match);
                                 _session.Database.Delete<ChangesetTag>(match);

                                 // For a moved tag, details of the removed tag carry over to the
                                 // incoming info: Modified always, Message only when the incoming
                                 // one is empty, and tagger name and email together only when the
                                 // incoming tagger name is empty. With several matches the last
                                 // one processed wins.
                                 if (tagInfo.ChangeType == ChangesetTagChangeType.Update)
                                 {
                                     tagInfo.Modified = match.Modified;

                                     if(string.IsNullOrEmpty(tagInfo.Message))
                                         tagInfo.Message = match.Message;

                                     if (string.IsNullOrEmpty(tagInfo.TaggerName))
                                     {
                                         tagInfo.TaggerName = match.TaggerName;
                                         tagInfo.TaggerEmail = match.TaggerEmail;
                                     }
                                 }
                                 changesDone = true;
                             }
                         }
                     }
                     // Finds the changeset in the same repository whose revision equals the tag's
                     // reference hash; when several share that revision, the steps below narrow
                     // the choice.
                     if(tagInfo.ChangeType == ChangesetTagChangeType.Insert || tagInfo.ChangeType == ChangesetTagChangeType.Update)
                     {
                         //A Tag was added or moved, Find and tag the appropriate Changeset
                         var matchesQuery = _session.Database.Query<Changeset>()
                             .Where(x => x.Repository == changeset.Repository && x.VCSRevision == tagInfo.ReferenceHash);

                         var match = matchesQuery.FirstOrDefault();
                         // Each Count, Any and FirstOrDefault runs the query again. If a branch
                         // path is given but no candidate is on that branch, the query becomes
                         // empty, so match keeps the first overall candidate and the step that
                         // prefers changesets without tag info is skipped.
                         if (matchesQuery.Count() > 1 && !string.IsNullOrWhiteSpace(tagInfo.ReferenceBranchPath))
                         {
                             matchesQuery = matchesQuery.Where(x => (x.Branch != null && x.Branch.Path == tagInfo.ReferenceBranchPath));
                             if (matchesQuery.Any())
                                 match = matchesQuery.FirstOrDefault();
                         }
                         // Among several remaining candidates, one whose stored tag change info is
                         // null is preferred; if there is none, the earlier pick stands.
                         if(matchesQuery.Count() > 1)
                         {
                             //Try again for tag with no info
                             matchesQuery = matchesQuery.Where(x => x.TagChangeInfoStored == null);
                             if (matchesQuery.Any())
                                 match = matchesQuery.FirstOrDefault();
                         }

                         if (match != null)
                         {
                            // The comparison follows the repository's case rule; for example,
                            // "Release" and "release" name the same tag unless names are case
                            // sensitive.
                            StringComparison tagComparison = caseSensitiveTagNames? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                             // The tags are loaded into memory first so the StringComparison is
                             // applied by .NET rather than by the query.
                             var tag = match.Tags.ToList().FirstOrDefault(t => t.Name.Equals(tagInfo.Name, tagComparison));

                             // A changeset holds at most one tag of a given name here: a missing
                             // tag is created and added, while an existing one has its tagger,
                             // date and message overwritten from the incoming info.
                             if (tag == null)
                             {
                                 tag = new ChangesetTag(match, tagInfo.Name, tagInfo.TaggerName, tagInfo.TaggerEmail, tagInfo.Modified, tagInfo.Message);
                                 match.AddTag(tag);
                             }
                             else
                             {
                                 tag.TaggerName = tagInfo.TaggerName;
                                 tag.TaggerEmail = tagInfo.TaggerEmail;
                                 tag.Modified = tagInfo.Modified;
                                 tag.Message = tagInfo.Message;
                             }
                             changesDone = true;
                         }
                     }
                }
            }
            // A single SaveChanges also persists the LatestBranchTag resets made by
            // ResetLatestBranchTagsOnBuildRepositories, which does not save by itself.
            if (changesDone)
            {
                _session.Database.SaveChanges();
            }
        }

        /// <summary>
        /// Sets LatestBranchTag to null on every build repository of the given repository that
        /// refers to the given tag. The change is only made to tracked entities, so it reaches the
        /// database only when the caller saves.
        /// </summary>
        private void ResetLatestBranchTagsOnBuildRepositories(Guid repositoryId, Guid changesetTagId)
        {
            var buildRepositories =
                _session.Database.Query<BuildRepository>()
                    .Where(x => x.Repository.Id == repositoryId && x.LatestBranchTag.Id == changesetTagId);

            var repositoriesToUpdate = buildRepositories.ToList();
            foreach (var buildRepository in repositoriesToUpdate)
            {
                buildRepository.LatestBranchTag = null;
            }
        }

        /// <summary>
        /// Splits the incoming changesets into existing ones (updated in place) and new ones
        /// (deduplicated and inserted), then optionally applies tag changes. It returns the new
        /// changesets that were inserted, or the empty list when none were new; changesets that
        /// were only updated are never returned.
        /// </summary>
        public IEnumerable<Changeset> AddChangesets(IEnumerable<Changeset> changesets, bool caseSensitiveTagNames, bool ignoreTags, bool persistTagChangesets)
        {
            var newChangesets = new List<Changeset>();
            var overallStopwatch = Stopwatch.StartNew();
            int updateCount = 0;
            string longLogonString;
            string newChangesetsInsertString = string.Empty;
            string changesetTagsInsertString = string.Empty;

            foreach (Changeset changeset in changesets)
            {
                Changeset existingChangeset;
                // A changeset is treated as existing when repository, revision, creation time and
                // branch match in the database and, checked in memory, the tag change type and tag
                // name match as well. Two changesets without tag info compare equal there, because
                // both sides give null.
                var changesetsForUpdating =
                    _session.Database.Query<Changeset>()
                        .Where(x => x.Repository == changeset.Repository && x.VCSRevision == changeset.VCSRevision && x.Created == changeset.Created && x.Branch == changeset.Branch).ToList().Where(c => c.TagChangeInfo?.ChangeType == changeset.TagChangeInfo?.ChangeType && c.TagChangeInfo?.Name == changeset.TagChangeInfo?.Name);

                existingChangeset = changesetsForUpdating.FirstOrDefault();
                if (existingChangeset == null)
                {
                    //New Changeset, add it
                    if ((changeset.HasFileCommits || !changeset.IsTagChange) | persistTagChangesets) //ignore tags if there are no file commits
                        newChangesets.Add(changeset);
                }
                else
                {
                    _log.Debug("AddChangesets", "Updating changeset: {0}", changeset.ToDetailedString());
                    //Existing Changeset, update it - we never update the Files, Tags or Issues anymore
                    //as these do not change for existing changesets or are no longer necessary

                    //If CacheRevision is null then the cache revision cannot be changed or removed
                    if (changeset.CacheRevision != null)
                    {
                        // A null incoming CacheRevision leaves the stored one unchanged, so an
                        // update can set a cache revision but never clear it.
                        existingChangeset.CacheRevision = changeset.CacheRevision;
                    }
                    // The state is copied unconditionally, even when the incoming value is the
                    // same.
                    existingChangeset.ChangesetStateStored = changeset.ChangesetStateStored;
                    updateCount++;
                }
            }
            // SaveChanges runs only when at least one existing changeset was changed.
            if (updateCount > 0)
            {
                _session.Database.SaveChanges();
            }
            // The stopwatch is restarted after each phase, so each logged time covers only that
            // phase.
            longLogonString = $"Time taken to update {updateCount} changesets {overallStopwatch.ElapsedMilliseconds}ms";
            _log.Debug("AddChangesets", longLogonString);
            overallStopwatch.Restart();
            List<Changeset> newChangesetsInserted = null;
            if (newChangesets.Count > 0)
            {
                _log.Debug("AddChangesets", "Inserting {0} new changesets", newChangesets.Count);
                newChangesetsInserted = new List<Changeset>();

                // The changesets are walked latest first, so when two new changesets share the
                // same key the first in that order is inserted and every later one is discarded.
                foreach (var newChangeset in newChangesets.OrderByLatestDescending())
                {
                    // The key matches the one used for existing changesets: repository, revision,
                    // creation time, branch, tag change type and tag name.
                    if (newChangesetsInserted.Any(c => c.Repository == newChangeset.Repository &&
                                                       c.VCSRevision == newChangeset.VCSRevision &&
                                                       c.Created == newChangeset.Created &&
                                                       c.Branch == newChangeset.Branch &&
                                                       c.TagChangeInfo?.ChangeType == newChangeset.TagChangeInfo?.ChangeType &&
                                                       c.TagChangeInfo?.Name == newChangeset.TagChangeInfo?.Name))
                    {
                        // skip duplicate changesets (can occur if the changeset appears twice in either a hg or git log)
                        _log.Debug("AddChangesets", "Discarded duplicate changeset: " + newChangeset.ToDetailedString());
                    }
                    else
                    {
                        newChangesetsInserted.Add(newChangeset);
                    }
                }

                // The deduplicated list is what is inserted and also what is returned.
                var insertedCount = InsertNewChangesets(newChangesetsInserted);
                newChangesetsInsertString = $"Time taken to insert {insertedCount} changesets {overallStopwatch.ElapsedMilliseconds}ms";
                _log.Debug("AddChangesets", newChangesetsInsertString);
                overallStopwatch.Restart();
            }

            // Tags are applied after the insert so that the changesets the tags refer to can be
            // found by query. The full input list is passed, so tag changesets that were updated
            // or skipped are still processed.
            if (!ignoreTags)
            {
                UpdateChangesetTags(changesets, caseSensitiveTagNames);
                changesetTagsInsertString = $"Time taken to update changeset tags {overallStopwatch.ElapsedMilliseconds}ms";
                _log.Debug("AddChangesets", changesetTagsInsertString);
            }
            // When there were no new changesets, newChangesetsInserted stays null and the empty
            // newChangesets list is returned instead.
            return newChangesetsInserted ?? newChangesets;
        }

        /// <summary>
        /// Inserts the changesets with their issues, tags and (for small sets) files in one
        /// transaction through a stateless session, then bulk inserts files if there are many, and
        /// finally evicts cache entries so later queries see the new rows. Returns the number of
        /// changesets inserted. It expects `_session.Database` to be an NHibernateDatabase.
        /// </summary>
        private int InsertNewChangesets(List<Changeset> newChangesets)
        {
            int insertedCount = 0;
            var nHibernateDatabase = _session.Database as NHibernateDatabase;

            var sessionFactory = nHibernateDatabase.Session.SessionFactory;
            var stopwatch = Stopwatch.StartNew();
            // All files are collected before insertion, and their total count decides between the
            // inline and the bulk path for the whole call.
            var changesetFiles = newChangesets.SelectMany(c => c.Files).ToList();
            var useBulkInsert = changesetFiles.Count > _minimumBulkInsertCount;

            using (var session = sessionFactory.OpenStatelessSession())
            {
                // The batch size is left unset for PostgreSQL, so there the stateless session uses
                // its default batching.
                if (_session.Database.DatabaseType != DatabaseType.PostgreSQL)
                {
                    session.SetBatchSize(_changesetInsertBatchSize);
                }

                using (ITransaction transaction = session.BeginTransaction())
                {
                    foreach (var changeset in newChangesets)
                    {
                        _log.Debug("Changeset Manager", "Inserting changesets: {0}", changeset.ToDetailedString());

                        // A stateless session does not cascade, so issues, tags and files each
                        // have to be inserted explicitly after their changeset.
                        session.Insert(changeset);

                        foreach (Issue i in changeset.Issues)
                            session.Insert(i);

                        foreach (ChangesetTag ct in changeset.Tags)
                            session.Insert(ct);

                        if (!useBulkInsert)
                        {
                            // Files are inserted with the changesets here only when they are not bulk inserted below
                            foreach (var f in changeset.Files)
                            {
                                // On databases other than PostgreSQL, names longer than 850
                                // characters are truncated to 850 with an ellipsis before
                                // insertion; a null name is only treated as empty for this length
                                // check and is itself left as it is.
                                var name = f.Name ?? string.Empty;
                                if (_session.Database.DatabaseType != DatabaseType.PostgreSQL)
                                {
                                    if (name.Length > 850)
                                        f.Name = name.Truncate(850, "…");
                                }
                                session.Insert(f);
                            }
                        }

                        insertedCount++;
                    }
                    // Changesets, issues, tags and inline files are committed together. On the
                    // bulk path the files are written only after this commit, by separate calls.
                    transaction.Commit();
                }
            }
            var longLogString = $"Time taken to insert {insertedCount} changesets was {stopwatch.ElapsedMilliseconds}ms";
            _log.Debug(nameof(InsertNewChangesets), longLogString);
            stopwatch.Restart();
            // BatchInsert handles its own failures by logging them, so a failed file batch does
            // not undo the changesets committed above.
            if (useBulkInsert)
            {
                BatchInsert(changesetFiles, _changesetFilesBatchSize);
            }
            longLogString = $"Time taken to insert changeset files was {stopwatch.ElapsedMilliseconds}ms";
            _log.Debug(nameof(InsertNewChangesets), longLogString);
            stopwatch.Restart();
            // Rows written by the stateless session did not pass through the main session, so each
            // new changeset's cached entity is evicted and then all cached queries are cleared;
            // without this, queries such as those in UpdateChangesetTags could return stale
            // results.
            foreach (var changeset in newChangesets)
            {
                nHibernateDatabase.CacheEvictEntity<Changeset>(changeset.Id);
            }

            longLogString = $"Time taken to evict changesets was {stopwatch.ElapsedMilliseconds}ms";
            _log.Debug(nameof(InsertNewChangesets), longLogString);
            stopwatch.Restart();

            nHibernateDatabase.CacheEvictQueries();

            longLogString = $"Time taken to evict queries was {stopwatch.ElapsedMilliseconds}ms";
            _log.Debug(nameof(InsertNewChangesets), longLogString);

            return insertedCount;
        }

        /// <summary>
        /// Writes the files in chunks of batchSize through the data class for the current database
        /// (SqlServerData for every type other than PostgreSQL). A failing chunk that looks like a
        /// connection problem is retried recursively in chunks one tenth its size; other failures,
        /// and chunks that cannot be split further, are logged as warnings and the loop moves on to
        /// the next chunk.
        /// </summary>
        private void BatchInsert(List<SourceFile> changesetFiles, int batchSize)
        {
            var batches = changesetFiles.BatchBy(batchSize);
            foreach(var batch in batches)
            {
                var batchStopwatch = Stopwatch.StartNew();
                var countToBatch = batch.Count;
                try
                {
                    _log.Debug("Changeset Manager", $"Inserting batch of {countToBatch} changeset files into database.");
                    IDatabaseSpecificData data;
                    // A new data object is created for each chunk, using the same database factory
                    // and logger.
                    if (_session.Database.DatabaseType != DatabaseType.PostgreSQL)
                        data = new SqlServerData(_databaseFactory, _log);
                    else
                        data = new PostgreSqlData(_databaseFactory, _log);
                    data.InsertChangesetFiles(batch);
                }
                catch (Exception exception)
                {
                    _log.Debug("Changeset Manager", $"Time taken to fail inserting {batch.Count} changeset files using NpgsqlCopyIn was {batchStopwatch.ElapsedMilliseconds}ms. Error is {exception.Message}");
                    var switchBack = false;

                    // A failure counts as connection-related when its inner exception is an
                    // IOException or its message contains "stream" or "connection".
                    if (exception.InnerException is IOException || exception.Message.Contains("stream") || exception.Message.Contains("connection"))
                    {
                        // looks like a connection failure!  try again with a smaller batch size
                        var newBatchSize = countToBatch / 10;
                        if (newBatchSize > 9)
                        {
                            // When a retry happens, the warning for this chunk is suppressed
                            // because the smaller chunks report their own failures.
                            switchBack = true;
                            _log.Debug("Changeset Manager", $"Retrying batch changeset files insert with new batch size of {newBatchSize}");
                            BatchInsert(batch, newBatchSize);
                        }
                    }

                    if (!switchBack)
                    {
                        // we couldn't figure out what changesets where in this batch, so we'll do our best guess by looking at what we sent
                        string changesetNamesAndRepositories = string.Empty;
                        // The warning lists every revision in the list passed to this call,
                        // grouped by repository name, rather than only the chunk that failed;
                        // files whose changeset or repository is null fall into a group with a
                        // null key.
                        foreach (var repositoryGroup in changesetFiles.GroupBy(f => f.Changeset?.Repository?.Name))
                        {
                            var repositoryName = repositoryGroup.Key;
                            var changesetNames = repositoryGroup.Select(x => x.Changeset?.VCSRevision).Distinct().ToCommaDelimitedList(quotes: IEnumerableExtensions.Quotes.Single);
                            // A separator is added only once the text already holds an entry, so
                            // the first group is not preceded by a comma.
                            if (changesetNamesAndRepositories.Length > 1)
                                changesetNamesAndRepositories += ", ";
                            changesetNamesAndRepositories += $"{changesetNames} for repository {repositoryName}";
                        }
                        _log.Warning("Changeset Manager", $"Failed to save changeset files to the database for changesets: {changesetNamesAndRepositories}. Current Batch Size: {countToBatch}. Error Details: {exception.ToDetailedString()}");
                    }
                }
            }
        }

        /// <summary>
        /// Checks that each repository's branch, tag or revision identifier matches at least one
        /// stored changeset, comparing case-insensitively. The check runs inside the loop, so a
        /// ValidationException is thrown as soon as one repository fails and repositories after it
        /// are not checked. Identifier types other than Tag, Branch and Revision pass without any
        /// check.
        /// </summary>
        public void ValidateRepositoryBranchesAndTags(IDictionary<Guid, ChangesetIdentifier> repoChangesetIdentifiers)
        {
            var invalidMessage = string.Empty;

            // The repository manager is used only to put repository names into the error text; an
            // unknown id gives an empty name.
            var repoManager = _session.Resolve<IRepositoryManager>();

            foreach (var repositoryId in repoChangesetIdentifiers.Keys)
            {
                var changesetIdentifier = repoChangesetIdentifiers[repositoryId];

                // A tag passes when any stored tag of any changeset in the repository has that
                // name, ignoring case.
                if (changesetIdentifier.Type == ChangesetIdentifierType.Tag)
                {
                    var tagName = changesetIdentifier.Value;

                    if (_session.Database.Query<ChangesetTag>().Where(ct => ct.Changeset.Repository.Id == repositoryId).Where(ct => ct.Name != null && ct.Name.ToLower() == tagName.ToLower()).Count() == 0)
                    {
                        var repository = repoManager.GetRepositoryById(repositoryId);
                        var repositoryName = repository == null ? string.Empty : repository.Name;
                        invalidMessage += "There are no changesets listed in the database for tag with '" + tagName + "' in repository '" + repositoryName + "'<br />";
                    }

                }
                else if (changesetIdentifier.Type == ChangesetIdentifierType.Branch)
                {
                    var branchPath = changesetIdentifier.Value;
                    // A branch passes when any changeset in the repository lies on a branch whose
                    // path equals the value, ignoring case.
                    if (_session.Database.Query<Changeset>().Where(c => c.Repository.Id == repositoryId).Where(c => c.Branch != null && c.Branch.Path.ToLower() == branchPath.ToLower()).Count() == 0)
                    {
                        var repository = repoManager.GetRepositoryById(repositoryId);
                        var repositoryName = repository == null ? string.Empty : repository.Name;
                        invalidMessage += "There are no changesets listed in the database for branch '" + branchPath + "' in repository '" + repositoryName + "'<br />";
                    }
                }
                else if (changesetIdentifier.Type == ChangesetIdentifierType.Revision)
                {
                    var revision = changesetIdentifier.Value;
                    var lcRevision = revision.ToLower();//Lowercase revision
                    // A revision passes on an exact match ignoring case, or otherwise when it is a
                    // prefix of a stored revision, so an abbreviated hash such as "3f2a9c" is
                    // accepted if some stored revision starts with it.
                    if (_session.Database.Query<Changeset>().Where(c => c.Repository.Id == repositoryId).Where(c => c.VCSRevision.ToLower() == lcRevision).Count() == 0)
                    {
                        //See if this is a short revision
                        var changesetLikeRevision = _session.Database.Query<Changeset>().Where(c => c.Repository.Id == repositoryId).Where(c => c.VCSRevision.ToLower().StartsWith(lcRevision)).OrderByDescending(c => c.Created)
                                                        .FirstOrDefault();
                        if (changesetLikeRevision != null) //The first one, so it is the latest
                        {
                            revision = changesetLikeRevision.VCSRevision;
                        }
                        else
                        {
                            var repository = repoManager.GetRepositoryById(repositoryId);
                            var repositoryName = repository == null ? string.Empty : repository.Name;
                            invalidMessage += "There are no changesets listed in the database with revision '" + revision + "' in repository '" + repositoryName + "'<br />";
                        }
                    }
                }
                // Messages end with an HTML line break so that several of them can be shown on
                // separate lines.
                if (!string.IsNullOrEmpty(invalidMessage))
                    throw new ValidationException(invalidMessage);
            }
        }

        /// <summary>
        /// Picks the branch to look on from the repository's plug-in and returns the latest
        /// changeset there. A branch-aware plug-in that does not ignore branches gives its single
        /// branch when monitoring a single branch and its default branch otherwise; a single-branch
        /// plug-in gives its branch and overrides that choice. With neither, the branch stays null
        /// and all branches are searched.
        /// </summary>
        public Changeset GetLastChangesetOnDefaultBranch(Repository repository)
        {
            string defaultBranch = null;

            var branchAwarePlugIn = repository.PlugIn as BranchAwareVersionControlPlugIn;
            if (branchAwarePlugIn != null && !branchAwarePlugIn.IgnoreBranches)
            {
                defaultBranch = branchAwarePlugIn.BranchMonitorType == BranchMonitorType.SingleBranch
                                    ? branchAwarePlugIn.Branch
                                    : branchAwarePlugIn.DefaultBranch;
            }

            var singleBranchRepository = repository.PlugIn as ISingleBranchRepositoryPlugIn;
            if (singleBranchRepository != null)
            {
                defaultBranch = singleBranchRepository.Branch;
            }

            return GetLastChangesetOnBranch(repository, defaultBranch);
        }

        /// <summary>
        /// Returns the latest changeset in the repository with a non-negative order number,
        /// optionally restricted to a branch whose path matches ignoring case; null or empty means
        /// any branch, and null is returned when nothing matches.
        /// </summary>
        public Changeset GetLastChangesetOnBranch(Repository repository, string branch)
        {
            var query = _session.Database.Query<Changeset>().Where(c => c.Repository.Id == repository.Id && c.OrderNumber >= 0);
            if (!string.IsNullOrEmpty(branch))
            {
                query = query.Where(x => x.Branch != null && x.Branch.Path.ToLower() == branch.ToLower());
            }
            return query.OrderByLatestDescending()
                                           .FirstOrDefault();
        }

        /// <summary>
        /// Unlike the branch lookups this does not filter on order number; both values are null
        /// when the repository has no changesets.
        /// </summary>
        public (string LastRevision, string CommitComment) GetLatestRevisionAndComment(Guid repositoryId)
        {
            var lastChangeset = _session.Database.Query<Changeset>()
                                        .Where(c => c.Repository.Id == repositoryId)
                                        .OrderByLatestDescending()
                                        .FirstOrDefault();

            return (lastChangeset?.VCSRevision, lastChangeset?.Comment);
        }

        /// <summary>
        /// The name is matched exactly in the database, then repository and non-negative order
        /// number are checked in memory, and the changeset of the earliest-modified matching tag is
        /// returned, or null when there is none.
        /// </summary>
        public Changeset GetTagChangeset(Repository repository, string tagName)
        {
            return _session.Database.Query<ChangesetTag>()
                                    .Where(x => x.Name == tagName)
                                    .ToList()
                                    .Where(ct => ct.Changeset.Repository.Id == repository.Id && ct.Changeset.OrderNumber >= 0)
                                    .OrderBy(ct => ct.Modified)
                                    .FirstOrDefault()?
                                    .Changeset;
        }

        /// <summary>
        /// Looks up changesets with this exact revision and a non-negative order number, latest
        /// first. When several exist and a branch path is given, the first on that exact branch
        /// path is returned; otherwise, or when none is on that branch, the latest one is returned,
        /// or null when there are none.
        /// </summary>
        public Changeset GetRevisionChangeset(Guid repositoryId, string revision, string branchPath)
        {
            var changesets =
                _session.Database.Query<Changeset>().Where(x => x.Repository.Id == repositoryId && x.VCSRevision == revision && x.OrderNumber >= 0)
                    .OrderByLatestDescending().ToList();

            if (branchPath != null && changesets.Count > 1)
            {
                var matchingBranchChangeset = changesets.Where(x => x.Branch?.Path == branchPath).FirstOrDefault();
                if (matchingBranchChangeset != null)
                    return matchingBranchChangeset;
            }
            return changesets.FirstOrDefault();
        }

        /// <summary>
        /// Lists the repository's changesets on one branch that are newer than a comparison build.
        /// Without a build the window is the last five days by date. With a build it starts at the
        /// build's creation time, or, if the build includes changesets from this repository, at the
        /// latest of those, and then also uses its order number.
        /// </summary>
        public List<Changeset> GetChangesetsForRepositorySinceBuild(Build comparisionBuild, Repository currentRepository, string currentRepositoryBranchPath, DateTime? endDateTime = null)
        {
            //default from date is the last 5 days
            DateTime? fromDateTime = DateTime.UtcNow.AddDays(-5);
            int fromOrderNumber = 0;

            if (comparisionBuild != null)
            {
                fromDateTime = comparisionBuild.Created;

                // Ordered plug-ins rank the build's changesets by latest ordering, others by
                // creation time only; either way only changesets of this repository with a
                // non-negative order number count.
                var buildChangesets =
                    _session.Database.Query<BuildChangesetAssociation>().Where(bc => bc.Build == comparisionBuild);

                //Note that this is not specific to repository Branch - if the changeset does not belong to a branch,
                // then it is still selected if the order number and repository is correct
                var changesetsQuery =
                    currentRepository.PlugIn is IOrderedChangesetRepositoryPlugIn
                        ? buildChangesets.Select(bc => bc.Changeset)
                            .Where(x => x.Repository == currentRepository && x.OrderNumber >= 0)
                            .OrderByLatestDescending()
                        : buildChangesets.Select(bc => bc.Changeset)
                            .Where(x => x.Repository == currentRepository && x.OrderNumber >= 0)
                            .OrderByDescending(c => c.Created);

                var latestChangeset = changesetsQuery.FirstOrDefault();

                // When the build has no changesets from this repository, the window starts at the
                // build's creation time and the order number stays 0.
                if (latestChangeset != null)
                {
                    fromDateTime = latestChangeset.Created;
                    fromOrderNumber = latestChangeset.OrderNumber;
                }
            }
            var query = _session.Database.Query<Changeset>().Where(c => c.Repository == currentRepository && c.OrderNumber >= 0);

            //Allow for the fact that changesets may not always have sequential dates, taking into account imports and being able to display the Latest Changesets on Build Repositories page if the Changesets - added before the latest - were not included in any builds
            query = fromOrderNumber > 0 ? query.Where(c => 
                                c.Created > fromDateTime || 
                                c.OrderNumber > fromOrderNumber ||
                                (c.Branch != null && c.Branch.HeadRevision != null && c.Branch.HeadRevision.Length > 0 && c.Branch.HeadRevision == c.VCSRevision)) : query.Where(x => x.Created > fromDateTime);

            // The end time is inclusive: changesets created exactly at endDateTime are kept.
            if (endDateTime.HasValue)
                query = query.Where(c => c.Created <= endDateTime.Value);

            // A null branch path selects only changesets without a branch or whose branch has no
            // path; any other path must match ignoring case.
            if (currentRepositoryBranchPath == null)
                query = query.Where(c => c.Branch == null || c.Branch.Path == null);
            else
            {
                var branchPath = currentRepositoryBranchPath.ToLower();
                query = query.Where(c => c.Branch != null && c.Branch.Path.ToLower() == branchPath);
            }

            return query.OrderByLatestDescending().ToList();
        }

        /// <summary>
        /// Builds the repository's changeset query with an optional filter and sort. The filter is
        /// compared against lowercased revision and comment text without being lowercased itself,
        /// so only lowercase filter text can match. A non-blank sort string is passed to the
        /// string-based OrderBy; otherwise the latest changesets come first.
        /// </summary>
        private IQueryable<Changeset> GetChangesetsForRepositoryQueryable(Repository repository, string filter = null, string sort = null)
        {
            var repoChangesets = _session.Database.Query<Changeset>().Where(c => c.Repository.Id == repository.Id);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                repoChangesets = repoChangesets.Where(c => c.VCSRevision.ToLower().Contains(filter) || c.Comment.ToLower().Contains(filter));
            }

            if (!string.IsNullOrWhiteSpace(sort))
            {
                repoChangesets = repoChangesets.OrderBy(sort);
            }
            else
            {
                repoChangesets = repoChangesets.OrderByLatestDescending();
            }

            return repoChangesets;
        }

        /// <summary>
        /// Runs the query with no filter and the default latest-first order, and materializes every
        /// changeset of the repository at once.
        /// </summary>
        public IEnumerable<Changeset> GetChangesetsForRepository(Repository repository)
        {
            return GetChangesetsForRepositoryQueryable(repository).ToArray();
        }

        /// <summary>
        /// Filter and sort come from the paging request, and only the requested page is returned.
        /// </summary>
        public IPageableEnumeration<Changeset> GetChangesetsForRepository(Repository repository, Paging paging)
        {
            return GetChangesetsForRepositoryQueryable(repository, paging.Filter, paging.Sort).Paged(paging);
        }

        /// <summary>
        /// Same shape as the repository query, but selects by user, optionally also by repository.
        /// Here a sort is applied when it is non-empty, so a whitespace-only sort is passed on to
        /// OrderBy, whereas the repository version treats whitespace as no sort.
        /// </summary>
        private IQueryable<Changeset> GetChangesetsForUserQueryable(Guid userId, string filter = null, string sort = null, Guid? repositoryId = null)
        {
            var userChangesets = _session.Database.Query<Changeset>().Where(c => c.User.Id == userId);

            if(repositoryId != null)
            {
                userChangesets = userChangesets.Where(c => c.Repository.Id == repositoryId);
            }

            if (!string.IsNullOrWhiteSpace(filter))
            {
                userChangesets = userChangesets.Where(c => c.VCSRevision.ToLower().Contains(filter) || c.Comment.ToLower().Contains(filter)); ;
            }

            if (!string.IsNullOrEmpty(sort))
            {
                userChangesets = userChangesets.OrderBy(sort);
            }
            else
            {
                userChangesets = userChangesets.OrderByLatestDescending();
            }

            return userChangesets;
        }

        public IEnumerable<Changeset> GetChangesetsForUser(Guid userId)
        {
            return GetChangesetsForUserQueryable(userId).ToArray();
        }

        public IPageableEnumeration<Changeset> GetChangesetsForUser(Guid userId, Paging paging, Guid? repositoryId = null)
        {
            return GetChangesetsForUserQueryable(userId, paging.Filter, paging.Sort, repositoryId).Paged(paging);
        }

        /// <summary>
        /// Gets the count first and fetches the page only when there are results, returning an
        /// empty page with a zero count otherwise.
        /// </summary>
        public IPageableEnumeration<ChangesetDTO> GetChangesetsForBuild(Build build, Paging paging)
        {
            var changesets = new List<ChangesetDTO>();
            var changesetData = new ChangesetData(_databaseFactory, _log);

            var count = changesetData.GetCountForBuild(build);
            if (count > 0)
            {
                changesets = changesetData.GetListForBuild(build, paging);
            }
            return new PageableEnumeration<ChangesetDTO>(changesets, count, paging);
        }

        /// <summary>
        /// Returns a page of changeset DTOs across the given repositories, each marked with whether
        /// its plug-in lists all changeset files and with the plug-in's placeholder values. An
        /// empty repository list returns an empty enumeration without touching the database.
        /// </summary>
        public IPageableEnumeration<ChangesetDTO> GetChangesetsForRepositories(IEnumerable<Repository> repositories, Paging paging)
        {
            var repositoryIds = repositories.Select(x => x.Id.ToString()).ToArray();
            if (repositoryIds.Length == 0) return new PageableEnumeration<ChangesetDTO>();
            var idList= string.Join(",", repositoryIds);
            // Turns the ids into a quoted SQL list, for example ids a and b become "a,b" and then
            // "'a','b'"; GUID text contains no commas or quotes, so the replace is exact.
            idList = "'" + idList.Replace(",", "','") + "'";
            var changesets = new List<ChangesetDTO>();
            var changesetData = new ChangesetData(_databaseFactory, _log);

            int count = changesetData.GetCountForRepositories(paging, idList);
            if (count > 0)
            {
                // The data call is told whether more than one repository is involved.
                var selectAllRepoChangesets = repositories.Count() > 1;
                changesets = changesetData.GetListForRepositories(paging, idList, selectAllRepoChangesets);
                // The DTOs are grouped by repository id so each repository's plug-in is queried
                // once rather than once per DTO.
                var repoChangesetsDictionary = changesets.GroupBy(x=>x.RepositoryId).ToDictionary(g=> g.Key, g=> g.ToList());

                foreach (var repository in repositories)
                {
                    var repositoryId = repository.Id;
                    // Repositories with no DTOs on this page, or without a plug-in, leave their
                    // DTOs with default values.
                    if (repoChangesetsDictionary.ContainsKey(repositoryId) && repository.PlugIn != null)
                    {
                        bool listsAll = repository.PlugIn.SupportsListingAllChangesetFiles;
                        Dictionary<string, string> repositoryPlaceholdersAndValues = repository.PlugIn.GetPlaceholdersAndValues();
                        foreach (var changesetDto in repoChangesetsDictionary[repositoryId])
                        {
                            changesetDto.SupportsListingAllChangesetFiles =listsAll;
                            changesetDto.PlaceholdersAndValues = repositoryPlaceholdersAndValues;
                        }
                    }
                }
            }
            return new PageableEnumeration<ChangesetDTO>(changesets, count, paging);
        }

        /// <summary>
        /// With throwIfMissing false, a missing id gives null instead of a
        /// ResourceNotFoundException.
        /// </summary>
        public Changeset GetChangesetById(Guid id, bool throwIfMissing = true)
        {
            var changeset = _session.Database.Get<Changeset>(id);

            if (throwIfMissing && changeset == null)
            {
                throw new ResourceNotFoundException("changeset", "id", id);
            }

            return changeset;
        }

        /// <summary>
        /// The revision is matched ignoring case across all repositories, and the first match is
        /// returned with no ordering, so with several repositories sharing a revision the database
        /// decides which one comes back.
        /// </summary>
        public Changeset GetChangesetByVcsRevision(string vcsRevision, bool throwIfMissing = true)
        {
            var lcVcsRevision = vcsRevision.ToLowerInvariant();
            var changeset = _session.Database.Query<Changeset>().FirstOrDefault(c => c.VCSRevision.ToLowerInvariant() == lcVcsRevision);

            if (throwIfMissing && changeset == null)
            {
                throw new ResourceNotFoundException("changeset", "vcsRevision", vcsRevision);
            }

            return changeset;
        }

        /// <summary>
        /// Clears the stored cache revisions of every changeset in the repository, then deletes the
        /// repository's branches that are no longer in use.
        /// </summary>
        public void ClearChangesetsCacheRevision(Repository repository)
        {
            if (repository == null) throw new ArgumentNullException(nameof(repository));

            Guid repositoryId = repository.Id;
            var changesetData = new NHibernateChangesetData(_session.Database);
            changesetData.ClearRepositoryChangesetCacheRevisions(repositoryId);

            var repositoryData = new RepositoriesData(_session.Database);
            repositoryData.DeleteUnusedRepositoryBranches(repositoryId);
        }

        /// <summary>
        /// Deletes the repository's changesets that no build refers to, then clears cache revisions
        /// on the remaining ones, then removes unused branches. Branches freed by the deleted
        /// changesets only become unused after the first step, so this order matters.
        /// </summary>
        public void DeleteChangesets(Repository repository)
        {
            if (repository == null) throw new ArgumentNullException(nameof(repository));

            var stopwatch = Stopwatch.StartNew();
            int count = DeleteChangesetsInBatches(repository);
            _log.Debug("Changeset Manager","Time taken to delete {0} changesets which are not associated with builds for repo '{1}' was {2}ms", count, repository.Name, stopwatch.ElapsedMilliseconds);
            stopwatch.Restart();

            //Clear the cached revisions for ALL changesets of the repository as the repository may be changed to a different repository with different changesets for the branches currently used by changesets
            Guid repositoryId = repository.Id;
            _log.Debug("Changeset Manager", "Clearing cache revisions in all changesets for repo '{0}' ", repository.Name);
            var changesetData = new NHibernateChangesetData(_session.Database);
            changesetData.ClearRepositoryChangesetCacheRevisions(repositoryId);
            _log.Debug("Changeset Manager", "Time taken to clear cache revisions for all changesets for repo '{0}' was {1}ms", repository.Name, stopwatch.ElapsedMilliseconds);
            stopwatch.Restart();

            _log.Debug("Changeset Manager", "Deleting unused branches for repo '{0}' ", repository.Name);
            var repoData = new RepositoriesData(_session.Database);

            //also delete the repository branches which are not being used by any (other) associated changesets
            repoData.DeleteUnusedRepositoryBranches(repositoryId);
            _log.Debug("Changeset Manager", "Time taken to delete unused branches for repo '{0}' was {1}ms", repository.Name, stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Repeatedly fetches ids of changesets not linked to any build and deletes each one with
        /// its files, until a fetch returns fewer ids than the batch size. Returns the total number
        /// of ids fetched for deletion.
        /// </summary>
        private int DeleteChangesetsInBatches(Repository repository)
        {
            var data = new ChangesetData(_databaseFactory, _log);
            int totalDeletedResults = 0;
            var originalCommandTimeoutInSecs = 120;
            var retryCommandTimeout = 1200;
            var originalBatchSize = 50000;
            var retryBatchSize = 5000;
            // attemptNumber counts every fetch, successful or not, so once three fetches have run,
            // any further timeout is rethrown.
            int attemptNumber = 0;
            int totalAttempts = 4;

            bool done = false;
            var repositoryId = repository.Id;
            while (!done)
            {
                IList<Guid> changesetIdsToDeleteBatch;
                try
                {
                    attemptNumber++;
                    changesetIdsToDeleteBatch =
                        data.GetChangesetIdsNotAssociatedWithBuilds(repositoryId, originalBatchSize, originalCommandTimeoutInSecs);
                    // A short batch is the last one; an empty batch returns at once with the total
                    // so far.
                    if (changesetIdsToDeleteBatch.Count < originalBatchSize) done = true;
                    if (changesetIdsToDeleteBatch.Count == 0) return totalDeletedResults;
                    totalDeletedResults += changesetIdsToDeleteBatch.Count;
                }
                catch (Exception exception)
                {
                    // Only timeouts are retried. The first halves the load by cutting the batch
                    // from 50000 to 5000; later ones raise the timeout to 1200 seconds times the
                    // attempt number. Example: timeouts on attempts 1, 2 and 3 give batch 5000,
                    // then 2400 s, then 3600 s, and a fourth timeout is rethrown.
                    if (attemptNumber < totalAttempts && exception.Message != null && exception.Message.Contains("timeout"))
                    {
                        if (originalBatchSize != retryBatchSize)
                        {
                            originalBatchSize = retryBatchSize;
                            _log.Debug("Changeset Manager", $"Retrying getting changesets which are not associated with builds for repo {repositoryId}' with decreased batch size of {originalBatchSize}.");
                        }
                        else
                        {
                            originalCommandTimeoutInSecs = retryCommandTimeout * attemptNumber;
                            _log.Debug("Changeset Manager", $"Retrying getting changesets which are not associated with builds for repo {repositoryId}' with increased command timeout of {originalCommandTimeoutInSecs}.");
                        }
                        //If we are retrying, try again with longer timeout or smaller batch
                        continue;
                    }
                    throw;
                }
                if (changesetIdsToDeleteBatch != null)
                {
                    _log.Debug("Changeset Manager", $"Deleting {changesetIdsToDeleteBatch.Count} changesets which are not associated with builds for repo '{repository.Name}'");

                    foreach (var changesetId in changesetIdsToDeleteBatch)
                    {
                        // The entity is loaded before the direct delete so that, if the session
                        // holds it, it can be evicted afterwards and not be flushed back or served
                        // stale.
                        var changeset = _session.Database.Get<Changeset>(changesetId);
                        data.DeleteChangesetAndFiles(changesetId);
                        if (changeset != null)
                        {
                            _session.Database.Evict(changeset);
                        }
                    }
                }

            }
            return totalDeletedResults;
        }


        /// <summary>
        /// Returns a page of one changeset's files, filtered case-insensitively on action name,
        /// relative path and name. Without a sort, files are ordered by action descending, then
        /// path and name. A sort string mentioning "relativepath" or "action" is mapped to fixed
        /// orderings, ascending when it contains " asc" and descending otherwise; any other sort
        /// string is passed through as given.
        /// </summary>
        public IPageableEnumeration<SourceFile> GetFilesForChangeset(Guid id, Paging paging)
        {
            var allChangesetFilesForChangeset = _session.Database.Query<SourceFile>(true, null, 100, false)
                              .Where(x => x.Changeset.Id == id);

            if (!string.IsNullOrWhiteSpace(paging.Filter))
            {
                string filter = paging.Filter.ToLower();


                allChangesetFilesForChangeset = allChangesetFilesForChangeset.Where(f =>
                    f.ActionName.ToLower().Contains(filter) ||
                    f.RelativePath.ToLower().Contains(filter) ||
                    f.Name.ToLower().Contains(filter)
                    );

            }

            if (string.IsNullOrWhiteSpace(paging.Sort))
            {
                allChangesetFilesForChangeset = allChangesetFilesForChangeset.OrderByDescending(c => c.Action)
                    .ThenBy(c => c.RelativePath)
                    .ThenBy(c => c.Name);
            }
            else
            {
                string sort = paging.Sort.ToLower();
                //first fixup the field name for sorting purposes
                if (sort.Contains("relativepath"))
                {
                    if (sort.Contains(" asc"))
                    {
                        allChangesetFilesForChangeset = allChangesetFilesForChangeset.OrderBy(c => c.RelativePath)
                            .ThenBy(c => c.Name);
                    }
                    else
                    {
                        // Descending by path also sorts names descending, whereas the descending
                        // action sort below keeps path and name ascending.
                        allChangesetFilesForChangeset = allChangesetFilesForChangeset.OrderByDescending(c => c.RelativePath)
                            .ThenByDescending(c => c.Name);
                    }
                }
                else if (sort.Contains("action"))
                {
                    if (sort.Contains(" asc"))
                    {
                        allChangesetFilesForChangeset = allChangesetFilesForChangeset.OrderBy(c => c.ActionName)
                            .ThenBy(c => c.RelativePath)
                            .ThenBy(c => c.Name);
                    }
                    else
                    {
                        allChangesetFilesForChangeset = allChangesetFilesForChangeset.OrderByDescending(c => c.ActionName)
                            .ThenBy(c => c.RelativePath)
                            .ThenBy(c => c.Name);
                    }
                }
                else
                {
                    allChangesetFilesForChangeset = allChangesetFilesForChangeset.OrderBy(paging.Sort);
                }
            }
            return allChangesetFilesForChangeset.Paged(paging);
        }

        /// <summary>
        /// Returns the distinct tag names in the repository, optionally narrowed to names
        /// containing queryString. That test is case-sensitive.
        /// </summary>
        public List<string> GetMatchingTagsFromChangesets(Guid repositoryId, bool sortTagsByModifiedDate, string queryString)
        {
            //Note that for GIT repositories there can be duplicate tag names across the WHOLE repository - if they point to different commits, this is rare though
            //For HG repositories, there can be duplicate tag names but only within the SAME branch
            //The controller will group the results by branch so this is not an issue
            var orderedQuery = _session.Database.Query<ChangesetTag>()
                             .Where(ct => ct.Changeset.Repository.Id == repositoryId);

            // With sortTagsByModifiedDate, recently modified tags come first and ties are broken
            // by name; otherwise the names are in alphabetical order.
            var query = sortTagsByModifiedDate
                ? orderedQuery.OrderByDescending(ct => ct.Modified).ThenBy(ct => ct.Name)
                : orderedQuery.OrderBy(ct => ct.Name);

            // The names are loaded before Distinct, so duplicates are removed in memory after the
            // database ordering.
            var tags = query.Select(ct => ct.Name)
                .ToList()
                .Distinct()
                .ToList();

            return string.IsNullOrWhiteSpace(queryString) ? tags : tags.Where(t => t.Contains(queryString)).ToList();

        }

        /// <summary>
        /// Returns revision and comment pairs for the repository, newest first, keeping those whose
        /// revision starts with queryString or whose comment contains it, both ignoring case; a
        /// blank queryString keeps all of them.
        /// </summary>
        public List<ChangesetQueryInfoDTO> GetMatchingCommitCommentsFromChangesets(Guid repositoryId, string queryString)
        {
            IEnumerable<ChangesetQueryInfoDTO> matches;
            var orderedQuery = _session.Database.Query<Changeset>()
                             .Where(c => c.Repository.Id == repositoryId)
                             .OrderByDescending(c => c.Created);

            matches = orderedQuery.Select(c => new ChangesetQueryInfoDTO(c.VCSRevision, c.Comment)).ToList().Distinct();

            return string.IsNullOrWhiteSpace(queryString) ? matches.ToList() : matches.Where(x => x.Revision.StartsWith(queryString, StringComparison.OrdinalIgnoreCase) || x.Comment.IndexOf(queryString, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }
        /// <summary>
        /// Returns the distinct tag names in the repository in the order given by OrderByLatest,
        /// with duplicates removed in memory.
        /// </summary>
        public List<string> GetTagsFromChangesetsFor(Guid repositoryId)
        {
            return
                _session.Database.Query<ChangesetTag>()
                    .Where(ct => ct.Changeset.Repository.Id == repositoryId)
                    .OrderByLatest()
                    .Select(ct => ct.Name).ToList()
                    .Distinct()
                    .ToList();
        }

        /// <summary>
        /// Tags of one changeset, earliest modified first.
        /// </summary>
        public List<ChangesetTag> GetTagsForChangeset(Guid changesetId)
        {
            return _session.Database.Query<ChangesetTag>().Where(x => x.Changeset.Id == changesetId).OrderBy(t=>t.Modified).ToList();
        }

        /// <summary>
        /// Finds the most recent tag on the changeset's branch (or across the repository if the
        /// changeset has no branch) and sets distance to how many changesets separate the given one
        /// from the tagged one. Returns null with distance 0 when no tagged changeset or tag is
        /// found, and distance stays 0 when the given changeset carries the tag itself.
        /// </summary>
        public ChangesetTag GetLatestTagForChangesetBranch(Changeset changeset, out int distance)
        {
            distance = 0;
            var stopwatch = Stopwatch.StartNew();
            var repositoryId = changeset.Repository.Id;
            int? branchId = changeset.Branch?.Id;

            // TagCount > 0 limits the search to changesets that carry at least one tag; the latest
            // of them by ordering is the candidate.
            var latestTagChangesetQuery = _session.Database.Query<Changeset>().Where(c => c.Repository.Id == repositoryId).Where(c => c.TagCount > 0);
            if (branchId != null)
                latestTagChangesetQuery = latestTagChangesetQuery.Where(c => c.Branch != null && c.Branch.Id == branchId.Value);

            var latestTaggedChangeset = latestTagChangesetQuery.OrderByLatestDescending().FirstOrDefault();

             var logString = $"Time taken to get latest tagged changeset was {stopwatch.ElapsedMilliseconds}ms";
                if(latestTaggedChangeset == null)
                {
                    Log.Write.Debug("Changeset Manager", "GetLatestTagForChangesetBranch > " + logString);
                    return null;
                }

                stopwatch.Restart();
                // When the changeset carries several tags, the one modified most recently is
                // returned.
                var latestTagChangeset = _session.Database.Query<ChangesetTag>().Where(ct => ct.Changeset.Id == latestTaggedChangeset.Id).OrderByDescending(ct => ct.Modified).FirstOrDefault();
                logString += $"\nTime taken to get latest changeset tag was {stopwatch.ElapsedMilliseconds}ms";

                if(latestTagChangeset == null)
                {
                    Log.Write.Debug("Changeset Manager", "GetLatestTagForChangesetBranch > " + logString);
                    return null;
                }

                var lastTaggedChangeset = latestTagChangeset.Changeset;
                if (changeset.Id == lastTaggedChangeset.Id) return latestTagChangeset;

                stopwatch.Restart();
                var matching = _session.Database.Query<Changeset>().Where(c => c.Repository.Id == repositoryId);
                if (branchId != null)
                    matching = matching.Where(c => c.Branch != null && c.Branch.Id == branchId.Value);

                //Allow for the fact that changesets may not always have sequential dates, taking into account imports and being able to display the Latest Changesets on Build Repositories page if the Changesets - added before the latest - were not included in any builds
                matching =  matching.Where(c =>
                        (c.OrderNumber == lastTaggedChangeset.OrderNumber && c.Created >= lastTaggedChangeset.Created) ||
                        (c.OrderNumber == changeset.OrderNumber && c.Created <= changeset.Created) ||
                        (c.OrderNumber > lastTaggedChangeset.OrderNumber && c.OrderNumber < changeset.OrderNumber));
                var count = matching.Count();

                logString += $"\nTime taken to get changeset count was {stopwatch.ElapsedMilliseconds}ms";
                Log.Write.Debug("Changeset Manager", "GetLatestTagForChangesetBranch > " + logString);
                // -1 because we need to the distance between the revisions in the branch
                distance = count - 1;
                return latestTagChangeset;
        }

        /// <summary>
        /// Resets order numbers for all changesets of the repository from a map of revision to new
        /// order number. Revisions missing from the map get 0, except tag changes, which take the
        /// order of the last changeset processed on the same branch path, or else of the previous
        /// changeset. Only changed rows are loaded and updated, then saved once. The result depends
        /// on the order in which the ordering info is returned.
        /// </summary>
        public void UpdateChangesetOrdering(Repository repository, Dictionary<string, int> changesetOrderingUpdates, int orderingRevisionLength)
        {
            var overallStopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Use the faster Dapper query to retrieve the ordering info of all changesets in the repository
            var changesetData = new ChangesetData(_databaseFactory, _log);
            // Uses lightweight ordering rows rather than full entities, so the whole repository
            // can be scanned without loading every changeset.
            var changesets = changesetData.GetChangetOrderingInfoForRepository(repository.Id);
            _log.Debug("Changeset Manager", "Time taken to get list of changesets in repository was {0}ms", overallStopwatch.ElapsedMilliseconds);
            overallStopwatch.Restart();

            var changesetCount = 0;
            int newOrderNumber;
            var previousOrderNumber = 0;
            var branchChangesetsProcessed = new Dictionary<string, int>();
            var changesetsToUpdate = new List<ChangesetOrderingInfo>();
            foreach (ChangesetOrderingInfo c in changesets)
            {
                var revision = c.VCSRevision;
                // Rows with no revision are skipped and do not change the previous or per-branch
                // order numbers.
                if (string.IsNullOrEmpty(revision))
                    continue;

                var branchPath = c.BranchPath ?? string.Empty;
                //If the ordering revision length is not 0, the revision is shortened to that length before it is matched against the ordering updates
                var revisionWithoutContinuaHint = orderingRevisionLength > 0 && revision.Length > orderingRevisionLength ? revision.Substring(0, orderingRevisionLength) : revision;
                // A mapped value of 0 is handled the same way as a missing revision.
                newOrderNumber = changesetOrderingUpdates.ContainsKey(revisionWithoutContinuaHint) ? changesetOrderingUpdates[revisionWithoutContinuaHint] : 0;

                if (newOrderNumber == 0)
                {
                    if (c.IsTagChange)
                    {
                        //if there is no match, this means there is no command in the export corresponding to the changeset hash for the tag
                        newOrderNumber = branchChangesetsProcessed.ContainsKey(branchPath)
                                             ? branchChangesetsProcessed[branchPath] //Taking into account most recent change per branch path
                                             : previousOrderNumber; //otherwise take the order number of the previous changeset

                        // Example: a tag changeset not in the map that follows a changeset of
                        // order 57 on branch "main" gets 57 and sorts together with it.
                        if (c.OrderNumber != newOrderNumber)
                        {
                            _log.Debug("Changeset Manager", $"Setting order of tag change changeset with revision {c.VCSRevision} from {c.OrderNumber} to the previous order number {newOrderNumber} as it is not listed in the log for the current repository.");
                            c.OrderNumber = newOrderNumber;
                            changesetsToUpdate.Add(c);
                        }
                    }
                    else
                    {
                        if (c.OrderNumber != 0)
                        {
                            _log.Debug("Changeset Manager", $"Setting order of changeset with revision {c.VCSRevision} from {c.OrderNumber} to 0 as it is not listed in the log for the current repository.");
                            c.OrderNumber = 0;
                            changesetsToUpdate.Add(c);
                        }
                    }
                }
                else if (c.OrderNumber != newOrderNumber)
                {
                    _log.Debug("Changeset Manager", $"Setting order of changeset with revision {c.VCSRevision} from {c.OrderNumber} to {newOrderNumber}");
                    c.OrderNumber = newOrderNumber;
                    changesetsToUpdate.Add(c);
                }
                // The order number is recorded even when unchanged, so the next tag change on this
                // branch, or after it overall, inherits it.
                branchChangesetsProcessed[branchPath] = c.OrderNumber;
                previousOrderNumber = c.OrderNumber;
                changesetCount++;                    
            }

            _log.Debug("Changeset Manager", "Time taken to reorder {0} out of {1} changesets was {2}ms", changesetsToUpdate.Count, changesetCount, overallStopwatch.ElapsedMilliseconds);
            overallStopwatch.Restart();
            if (changesetsToUpdate.Count > 0)
            {
                foreach (var changesetOrderingInfo in changesetsToUpdate)
                {
                    // Changesets that can no longer be loaded are skipped; a single SaveChanges
                    // writes all the new order numbers.
                    var changeset = _session.Database.Get<Changeset>(changesetOrderingInfo.Id);
                    if (changeset != null)
                    {
                        changeset.OrderNumber = changesetOrderingInfo.OrderNumber;
                    }
                }
                _session.Database.SaveChanges();
            }
            _log.Debug("Changeset Manager", "Time taken to save updated order numbers for {0} out of {1} changesets was {2}ms", changesetsToUpdate.Count, changesetCount, overallStopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Reconciles stored tags with the full current tag list for a repository. Tags missing
        /// from the list are deleted, after build repositories pointing at them are reset. Tags not
        /// yet stored are created, and stored tags whose revision changed are moved. Target
        /// changesets come from the passed list or, for other revisions, from the database. A
        /// failure on one tag is logged and does not stop the others.
        /// </summary>
        public void UpdateTags(Repository repository, List<RevisionTag> tags, List<Changeset> changesets, bool caseSensitiveTagNames)
        {
            _log.Debug("Changeset Manager", $"Updating a list of {tags.Count} tags for a list of {changesets.Count} changesets for repository '{repository.Name}'. caseSensitiveTagNames={caseSensitiveTagNames}");
            StringComparison tagComparison = caseSensitiveTagNames? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // Names are quoted for SQL with single quotes doubled, so O'Brien becomes 'O''Brien'
            // and two tags give 'v1','O''Brien'.
            IEnumerable<string> tagNameCommaList = tags.Select(t => "'" + t.Name.Replace("'", "''") + "'");
            var existingTagsToUpdate = string.Join(",", tagNameCommaList);
            var data = new ChangesetData(_databaseFactory, _log);
            _log.Debug("Changeset Manager", "Resetting any build repository latest tags not in current tag list");

            // Build repository references are reset before the tags are deleted, so no build
            // repository is left pointing at a removed tag.
            data.ResetBuildRepositoryLatestTagsNotInList(repository.Id, existingTagsToUpdate, caseSensitiveTagNames);
            _log.Debug("Changeset Manager", "Deleting any existing tags not in current tag list");

            data.DeleteRepositoryTagsNotInList(repository.Id, existingTagsToUpdate, caseSensitiveTagNames);
            //1. Get a list of existing changeset tags
            _log.Debug("Changeset Manager", "Getting a list of existing changeset tags");
            var existingChangesetTags =
                _session.Database.Query<ChangesetTag>().Where(ct => ct.Changeset.Repository.Id == repository.Id);

            var existingChangesetTagList = existingChangesetTags.ToList();
            _log.Debug("Changeset Manager", $"Found {existingChangesetTagList.Count} existing changeset tags");

            //2. Get a list of current tags that are not in the existing changeset tag list
            _log.Debug("Changeset Manager", "Getting a list of current tags not in existing tag list");
            // New tags are those whose name matches no stored tag under the chosen case rule.
            var newTags = tags.Where(newTag => !existingChangesetTagList.Exists(existingTag => existingTag.Name.Equals(newTag.Name, tagComparison))).ToList();

            _log.Debug("Changeset Manager", $"Found {newTags.Count} current tags not in existing tag list");

            //3. Get a list of current tags that are in the existing changeset tag list, but refer to a different Changeset
            _log.Debug("Changeset Manager", "Getting a list of current tags which are in existing tag list but refer to a different VCS revision");
            // Changed tags keep a stored name but now point at a revision other than that of the
            // stored tag's changeset; the revision comparison is exact.
            var changedTags = tags.Where(
                    newTag =>
                        existingChangesetTagList.Exists(
                            existingTag =>
                                existingTag.Name.Equals(newTag.Name, tagComparison)
                                && existingTag.Changeset.VCSRevision != newTag.VCSRevision)).ToList();
            _log.Debug("Changeset Manager", $"Found {changedTags.Count} current tags which are in existing tag list but refer to a different VCS revision");

            _log.Debug("Changeset Manager", "Getting list of tag changesets");
            // The tag-change changesets in the passed list supply tagger, date and message details
            // to CreateOrUpdateChangesetTag.
            var tagChangesets = changesets.Where(c => c.IsTagChange);
            _log.Debug("Changeset Manager", "Getting list of tag changeset revisions");
            var latestChangesetRevisions = changesets.Select(c => c.VCSRevision);
            _log.Debug("Changeset Manager", "Getting changeset revisions for tags");
            var tagRevisions = newTags.Select(t => t.VCSRevision).Concat(changedTags.Select(t2 => t2.VCSRevision));
            _log.Debug("Changeset Manager", "Getting changeset revisions not in latest changesets");
            // Revisions a tag points to that are not among the passed changesets are loaded from
            // the database, so tags can land on older changesets; the two sources do not overlap.
            var changesetRevisionsNotInLatestChangesets = tagRevisions.Where(r => !latestChangesetRevisions.Contains(r)).ToArray();
            _log.Debug("Changeset Manager", $"Found {changesetRevisionsNotInLatestChangesets.Length} changeset revisions not in latest changesets");

            _log.Debug("Changeset Manager", "Getting a list of changesets from database with revisions not in latest changesets");
            var allTaggableChangesetsList = new List<Changeset>();

            if (changesetRevisionsNotInLatestChangesets.Any())
            {
                var data2 = new NHibernateChangesetData(_session.Database);
                var extraChangesets = data2.GetChangesetsWithRevisionInList(repository, changesetRevisionsNotInLatestChangesets);
                _log.Debug("Changeset Manager", $"Found {extraChangesets.Count} changeset revisions not in latest changesets");
                allTaggableChangesetsList.AddRange(extraChangesets);
            }
            allTaggableChangesetsList.AddRange(changesets);
            _log.Debug("Changeset Manager", $"Total number of changesets to match tags to: {allTaggableChangesetsList.Count}");

            _log.Debug("Changeset Manager", "Inserting new changeset tags");

            // Insert the tag if all required changesets is available
            foreach (var newTag in newTags)
            {
                // A tag whose revision matches no available changeset is skipped without a log
                // entry.
                var changesetToTag = allTaggableChangesetsList.FirstOrDefault(c => c.VCSRevision == newTag.VCSRevision);

                if (changesetToTag != null)
                {
                    try
                    {
                        // A changeset loaded outside this session must be attached or merged
                        // before its tag collection is changed and the tag is inserted.
                        if (!_session.Database.Contains(changesetToTag))
                        {
                            _log.Debug("Changeset Manager", "Reattaching changeset to tag with revision " + changesetToTag.VCSRevision + " to session");
                            AttachOrMerge(changesetToTag, repository.Name);
                        }

                        _log.Debug("Changeset Manager", "Creating changeset tag with name '" + newTag.Name + "' on changeset with revision " + changesetToTag.VCSRevision);
                        // The tag is created, added to the changeset's collection and then
                        // inserted explicitly.
                        var createdChangesetTag = CreateOrUpdateChangesetTag(tagChangesets, changesetToTag, newTag.Name);

                        _session.Database.Insert(createdChangesetTag);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Changeset Manager", "An error occurred while creating changeset tag with name '" + newTag?.Name + "' on changeset with revision " + changesetToTag?.VCSRevision + ": " + ex.Message);
                    }
                }

            }

            // Update the tag if all required changesets is available
            _log.Debug("Changeset Manager", "Updating changed changeset tags");
            foreach (var changedTag in changedTags)
            {
                var changesetToTag = allTaggableChangesetsList.FirstOrDefault(c => c.VCSRevision == changedTag.VCSRevision);
                if (changesetToTag != null)
                {
                    try
                    {
                        if (!_session.Database.Contains(changesetToTag))
                        {
                            _log.Debug("Changeset Manager", "Reattaching changeset to tag with revision " + changesetToTag.VCSRevision + " to session");
                            AttachOrMerge(changesetToTag, repository.Name);
                        }

                        // The stored tag is looked up again by name under the same case rule; if
                        // none is found this tag is skipped.
                        var existingChangesetTag = existingChangesetTagList.FirstOrDefault(ct => ct.Name.Equals(changedTag.Name, tagComparison));
                        if (existingChangesetTag == null)
                        {
                            //its possible the changeset tag was just deleted
                            continue;
                        }

                        if (!_session.Database.Contains(existingChangesetTag))
                        {
                            _log.Debug("Changeset Manager", "Reattaching changeset tag with name '" + existingChangesetTag.Name + "' to session");
                            AttachOrMerge(existingChangesetTag, repository.Name);
                        }

                        _log.Debug("Changeset Manager", "Updating changeset tag with name '" + changedTag.Name + "' on changeset with revision " + changesetToTag.VCSRevision);
                        // An existing tag is moved to the new changeset and updated in place, so
                        // nothing is inserted here.
                        CreateOrUpdateChangesetTag(tagChangesets, changesetToTag, changedTag.Name, existingChangesetTag);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Changeset Manager", "An error occurred while updating changeset tag with name '" + changedTag?.Name + "' on changeset with revision " + changesetToTag?.VCSRevision + ": " + ex.Message);
                    }
                }

            }
            _log.Debug("Changeset Manager", $"Finished updating a list of {tags.Count} tags for a list of {changesets.Count} changesets for repository '{repository.Name}'. caseSensitiveTagNames={caseSensitiveTagNames}");
        }

        /// <summary>
        /// Attaches the changeset to the session. If another instance with the same id is already
        /// attached, NHibernate raises NonUniqueObjectException and a merge is attempted instead.
        /// Any failure of the merge, or any other attach failure, is rethrown as a
        /// DatabaseException naming the revision, id and repository.
        /// </summary>
        private void AttachOrMerge(Changeset changesetToTag, string repositoryName)
        {
            try
            {
                try
                {
                    _session.Database.Attach(changesetToTag);
                    return;
                }
                catch (NonUniqueObjectException nonUniqueObjectException)
                {
                    _log.Debug("Changeset Manager", $"Trying a merge after an error occurred while attaching changeset with revision {changesetToTag.VCSRevision} and id {changesetToTag.Id} changesets for repository '{repositoryName}': {nonUniqueObjectException.Message}");
                }

                _session.Database.Merge(changesetToTag);
            }
            catch (Exception ex)
            {
                throw new DatabaseException($"An error occurred while merging changeset with revision {changesetToTag.VCSRevision} and id {changesetToTag.Id} changesets for repository '{repositoryName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Same attach-then-merge sequence for a changeset tag, with tag name and id in the logged
        /// and thrown messages.
        /// </summary>
        private void AttachOrMerge(ChangesetTag changesetTag, string repositoryName)
        {
            try
            {
                try
                {
                   _session.Database.Attach(changesetTag);
                    return;
                }
                catch (NonUniqueObjectException nonUniqueObjectException)
                {
                    _log.Debug("Changeset Manager", $"Trying a merge after an error occurred while attaching changeset tag with name '{changesetTag.Name}' and id {changesetTag.Id} changesets for repository '{repositoryName}': {nonUniqueObjectException.Message}");
                }

                _session.Database.Merge(changesetTag);
            }
            catch (Exception ex)
            {
                throw new DatabaseException($"An error occurred while merging changeset tag with name '{changesetTag.Name}' and id {changesetTag.Id} changesets for repository '{repositoryName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a new tag, or moves an existing one onto changesetToTag, using details from
        /// candidate tag-change changesets. Candidates are taken from every tag-change changeset
        /// passed in, whatever tag name they carry, whenever their tag info type is None or
        /// GitLabMergeRequest, their change info is null, or their change type matches this insert
        /// or update.
        /// </summary>
        private ChangesetTag CreateOrUpdateChangesetTag(IEnumerable<Changeset> tagChangesets, Changeset changesetToTag, string tagName, ChangesetTag existingChangesetTag = null)
        {
            int commitCount;
            ChangesetTagChangeType tagChangeType = existingChangesetTag == null ? ChangesetTagChangeType.Insert : ChangesetTagChangeType.Update;
            var candidateChangesets = tagChangesets.Where(c => c.TagInformationType == TagInfoType.None 
                            || c.TagInformationType==TagInfoType.GitLabMergeRequest
                            || c.TagChangeInfo == null
                            || c.TagChangeInfo?.ChangeType == tagChangeType);
            var orderedChangesets =
                candidateChangesets.OrderByDescending(
                    c => c.Created)
                    .ThenByDescending(c => c.Created);

            // The list is newest first, so LastOrDefault gives the oldest candidate, or null when
            // there are none.
            var lastTagChangeset = orderedChangesets.LastOrDefault();
            var taggerName = string.Empty;
            var taggerEmail = string.Empty;
            var createdDate = DateTime.UtcNow;//Now
            var message = string.Empty;
            if (orderedChangesets != null)
            {
                // With exactly one candidate the tagger is its user, or failing that the tagger
                // from its tag change info, or empty; with several the name is "multiple possible
                // users" and the email empty.
                if (orderedChangesets.Count() == 1)
                {
                    taggerName = lastTagChangeset.User == null ? lastTagChangeset.TagChangeInfo == null ? string.Empty : lastTagChangeset.TagChangeInfo.TaggerName : lastTagChangeset.User.Name;
                    taggerEmail = lastTagChangeset.User == null ? lastTagChangeset.TagChangeInfo == null ? string.Empty : lastTagChangeset.TagChangeInfo.TaggerEmail : lastTagChangeset.User.Email;
                }
                else if (orderedChangesets.Count() > 1) { 
                    taggerName = "multiple possible users";
                    taggerEmail = string.Empty;
                }
                // The tag date is the oldest candidate's creation time, or the current UTC time
                // when there is no candidate.
                if (lastTagChangeset != null)
                    createdDate = lastTagChangeset.Created;
                // Only a single candidate supplies a message; its change type is also set to match
                // this operation.
                if (candidateChangesets.Count() == 1)
                {
                    if (lastTagChangeset != null)
                    {
                        message = lastTagChangeset.Comment;
                        if (lastTagChangeset.TagChangeInfo != null)
                            lastTagChangeset.TagChangeInfo.ChangeType = tagChangeType;
                    }
                    else
                    {
                        commitCount = 0;
                        foreach (var info in orderedChangesets)
                        {
                            var comment = message.ToLower();
                            if(tagChangeType == ChangesetTagChangeType.Insert && comment.Contains("added") || 
                                tagChangeType == ChangesetTagChangeType.Update && comment.Contains("updated") ||
                                tagChangeType == ChangesetTagChangeType.Update && comment.Contains("moved"))
                            {
                                commitCount = 2;
                                message = info.Comment;
                            }else if(tagChangeType == ChangesetTagChangeType.Insert && comment.Contains("new") && commitCount < 2 ||
                                    tagChangeType == ChangesetTagChangeType.Update && comment.Contains("changed") && commitCount < 2)
                            {
                                commitCount = 1;
                                message = info.Comment;
                            }
                            else if (commitCount == 0)
                                message = info.Comment;
                        }
                    }
                }
            }

            // A new tag is built from the derived values and added to the target changeset; the
            // caller inserts it.
            if (existingChangesetTag == null)
            {
                _log.Debug("Changeset Manager", $"Adding tag with name '{tagName}' on changeset with revision {changesetToTag.VCSRevision} and id {changesetToTag.Id}");
                var newChangesetTag = new ChangesetTag(changesetToTag, tagName, taggerName, taggerEmail, createdDate, message);

                changesetToTag.AddTag(newChangesetTag);
                return newChangesetTag;
            }
            else
            {
                _log.Debug("Changeset Manager", "Removing existing tag with name '" + existingChangesetTag.Name + "' from existing changeset with revision " + existingChangesetTag.Changeset.VCSRevision);
                // The tag is taken off its old changeset before being reassigned and added to the
                // new one, so it does not sit in both collections.
                existingChangesetTag.Changeset.RemoveTag(existingChangesetTag);

                existingChangesetTag.Changeset = changesetToTag;
                _log.Debug("Changeset Manager", $"Adding tag with name '{existingChangesetTag.Name}' to changeset with revision {changesetToTag.VCSRevision} and id {changesetToTag.Id}");
                changesetToTag.AddTag(existingChangesetTag);
                // Empty derived tagger, email or message values leave the stored ones in place,
                // while Modified is always overwritten.
                if (!string.IsNullOrEmpty(taggerName))
                    existingChangesetTag.TaggerName = taggerName;
                if (!string.IsNullOrEmpty(taggerEmail))
                    existingChangesetTag.TaggerEmail = taggerEmail;
                existingChangesetTag.Modified = createdDate;
                if (!string.IsNullOrEmpty(message))
                    existingChangesetTag.Message = message;
                return existingChangesetTag;
            }
        }

        /// <summary>
        /// Sets the message and saves at once through the session's database.
        /// </summary>
        public void UpdateChangesetErrorMessage(Changeset changeset, string message)
        {
            changeset.ErrorMessage = message;
            _session.Database.SaveChanges();
        }
        /// <summary>
        /// Unknown and any value not listed map to RepositoryAction.Unknown.
        /// </summary>
        private RepositoryAction MapTriggerFileChangeActionToRepositoryAction(TriggerFileChangeAction fileChangeType)
        {
            switch(fileChangeType)
            {
                case TriggerFileChangeAction.Added:     return RepositoryAction.Added;
                case TriggerFileChangeAction.Modified:  return RepositoryAction.Modified;
                case TriggerFileChangeAction.Deleted:   return RepositoryAction.Deleted;
                case TriggerFileChangeAction.Replaced:  return RepositoryAction.Replaced;
                case TriggerFileChangeAction.Unknown: default: return RepositoryAction.Unknown;
            }
        }

        /// <summary>
        /// Decides whether a changeset's files should fire a trigger. Files are first limited to
        /// the given change types; include and exclude patterns are regular expressions tested
        /// against each file's relative path. In the Any exclude mode, one file matching an exclude
        /// pattern blocks the trigger. In the All mode, one included file that matches no exclude
        /// pattern is enough.
        /// </summary>
        public bool CheckChangesetFilesMatchTriggerPatterns(Guid changesetId, TriggerFileChangeAction[] triggerOnlyOnFileChangeTypes, IEnumerable<string> fileIncludePatterns, IEnumerable<string> fileExcludePatterns, bool ignoreCase, RepoTriggerFileExcludeType excludeWhere)
        {
            // Include patterns are disregarded exactly when no file change types are given.
            bool ignoreIncludePatterns = triggerOnlyOnFileChangeTypes == null;
            var allChangesetFilesForChangeset = _session.Database.Query<SourceFile>().Where(f => f.Changeset.Id == changesetId);

            if (triggerOnlyOnFileChangeTypes != null)
            {
                var repositoryActions = triggerOnlyOnFileChangeTypes.Select(x => MapTriggerFileChangeActionToRepositoryAction(x));
                // Action names are mapped to repository actions so only files changed in those
                // ways are considered.
                allChangesetFilesForChangeset = allChangesetFilesForChangeset.Where(f => repositoryActions.Contains(f.Action));
            }

            //if there are no files associated with this changeset, then short circuit out
            if (!allChangesetFilesForChangeset.Any())
                return triggerOnlyOnFileChangeTypes == null;//really there is no case where we wouldn't want to check filenames - if someone didn't want to specify filenames they'd either leave both filetypes and filenames or switch action from triggering to scheduling

            // Blank patterns are dropped, and when include patterns are disregarded all of them
            // are dropped.
            fileIncludePatterns = fileIncludePatterns.Where(p => !ignoreIncludePatterns && !string.IsNullOrWhiteSpace(p));
            fileExcludePatterns = fileExcludePatterns.Where(p => !string.IsNullOrWhiteSpace(p));
            var hasIncludePatterns = fileIncludePatterns.Any();
            var hasExcludePatterns = fileExcludePatterns.Any();

            // With no patterns left, any changeset that reached this point triggers.
            if (!hasIncludePatterns && !hasExcludePatterns) 
                return true;

            bool foundInclusionMatch = false;
            bool foundValidExclusionMatch = false;

            var changesetFiles = allChangesetFilesForChangeset.ToList();

            Dictionary<string, Regex> includeRegexPatterns = null;
            Dictionary<string, Regex> excludeRegexPatterns = null;
            var regexOptions = RegexOptions.None;
            // Patterns are compiled only for more than 100 files, where the one-off compile cost
            // is spread over many matches.
            if (changesetFiles.Count > 100)
                regexOptions |= RegexOptions.Compiled;
            if (ignoreCase) 
                regexOptions |= RegexOptions.IgnoreCase;
            // Each Regex is built lazily on first use and cached by pattern text, so each pattern
            // is built at most once per call.
            foreach (var f in changesetFiles)
            {
                if (!foundInclusionMatch)
                {
                    if (hasIncludePatterns)
                    {
                        foreach (var includePattern in fileIncludePatterns)
                        {
                            if (includeRegexPatterns == null)
                                includeRegexPatterns = new Dictionary<string, Regex>();
                            if (!includeRegexPatterns.ContainsKey(includePattern))
                                includeRegexPatterns.Add(includePattern, new Regex(includePattern, regexOptions));
                            if (includeRegexPatterns[includePattern].IsMatch(f.RelativePathAndFile))
                            {
                                // Returns early when there are no exclude patterns, or in the All
                                // mode when an earlier file has already passed the exclusion test.
                                if (!hasExcludePatterns || foundValidExclusionMatch && excludeWhere == RepoTriggerFileExcludeType.AllFileAndFolderPathsDoNotMatchExcludePatterns)
                                    return true;
                                foundInclusionMatch = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        //if there are no include patterns, by definition any f.RelativePathAndFile will match
                        foundInclusionMatch = true;
                    }
                }

                if (hasExcludePatterns)
                {
                    bool exclusionMatch = false;
                    foreach (var excludePattern in fileExcludePatterns)
                    {
                        if (excludeRegexPatterns == null)
                            excludeRegexPatterns = new Dictionary<string, Regex>();
                        if (!excludeRegexPatterns.ContainsKey(excludePattern))
                            excludeRegexPatterns.Add(excludePattern, new Regex(excludePattern, regexOptions));
                        if (excludeRegexPatterns[excludePattern].IsMatch(f.RelativePathAndFile))
                        {
                            // In the Any mode an exclude match returns false at once. Since the
                            // Any mode never returns true early while exclude patterns exist,
                            // every file is checked, and an excluded file anywhere blocks the
                            // trigger.
                            if (excludeWhere == RepoTriggerFileExcludeType.AnyFileAndFolderPathsMatchExcludePatterns)
                                return false;
                            exclusionMatch = true;
                        }
                    }

                    if (!exclusionMatch)
                    {
                        //this file does not match any exclude pattern
                        if (foundInclusionMatch && excludeWhere == RepoTriggerFileExcludeType.AllFileAndFolderPathsDoNotMatchExcludePatterns)
                            return true;
                        // Records that at least one file matched no exclude pattern, which an
                        // include match on a later file can still turn into success.
                        foundValidExclusionMatch = true;
                    }
                }
            }

            //Didn't find any match at all
            if (!foundInclusionMatch)
                return false;

            //looked at all the files, but none passed the exclusion test
            return foundValidExclusionMatch;
        }
    }
}
