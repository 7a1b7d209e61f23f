/*
 * Reads, counts and deletes changesets for the builds module with Dapper, writing its SQL one way
 * for PostgreSQL and another way for SQL Server. The two list queries validate sort terms through
 * GetValidSortTerm and FormatSortTerm, and the repository list and count also share
 * SplitChangesetFilters. PostgreSQL pages with OFFSET/LIMIT; the other path numbers rows with
 * ROW_NUMBER and keeps one range. After a list query, rows get their issues attached and their tag
 * JSON decoded in memory. Deletion runs in one transaction per attempt and retries on timeouts:
 * file rows go first in batches, then tag references, tags, issues and the changeset row, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Dapper;
using static Continua.Modules.Builds.Common.BuildConstants.Database;
using TableViews = Continua.Modules.Builds.Common.BuildConstants.Database.ViewNames;
namespace Continua.Modules.Builds.Data.Dapper
{
    /// <summary>
    /// Keeps no per-call state; the sort and filter tables are only read after construction, and
    /// each public method opens and disposes its own connection.
    /// </summary>
    public class ChangesetData : DapperData
    {
        /// <summary>
        /// Used only by the deletion methods, for debug messages.
        /// </summary>
        private readonly ILogger _log;

        // Defines valid sorting terms.
        private readonly List<string> _allowedSortTerms =
            new List<string>
                {
                    "RepositoryChangeId",
                    "RepositoryName",
                    "RepositoryUserName",
                    "Branch",
                    "Comment",
                    "Created"
                };

        // Defines valid filter prefixes and the column name to use when filtering.
        private readonly Dictionary<string, string> _allowedFilterPrefixes =
            new Dictionary<string, string>
                {
                    { $"{ChangesetFilters.GetKey(ChangesetFilterType.Default)}:", string.Empty },
                    { $"{ChangesetFilters.GetKey(ChangesetFilterType.Id)}:", "repositorychangeid" },
                    { $"{ChangesetFilters.GetKey(ChangesetFilterType.Branch)}:", "branchdisplayname" },
                    { "comment:", "comment" },
                    { $"{ChangesetFilters.GetKey(ChangesetFilterType.Message)}:", "comment" },
                    { $"{ChangesetFilters.GetKey(ChangesetFilterType.User)}:", "repositoryusername" },
                    { "repo:", "repositoryname" },
                    { $"{ChangesetFilters.GetKey(ChangesetFilterType.Repository)}:", "repositoryname" }
                };

        public ChangesetData(IDatabaseFactory factory, ILogger log)
            : base(factory)
        {
            _log = log;
        }

        /// <summary>
        /// Returns one page of changesets for the repositories, with issue connector, issues and
        /// tag fields filled. repoIdList goes into the IN clause as given, so it must already be a
        /// comma-separated list of SQL literals. moreThanOneRepo picks the default order: creation
        /// time when several repositories are mixed, ordernumber within a single one.
        /// </summary>
        public List<ChangesetDTO> GetListForRepositories(Paging paging, string repoIdList, bool moreThanOneRepo)
        {
            // Get filterKey which represents a table-specific word followed by the filter term
            (string filterKey, string filter) = SplitChangesetFilters(paging);

            // Default is newest first; a sort string may change it, and the same direction is then
            // applied to every ORDER BY key.
            string direction = "desc";
            // The second default key breaks ties on the first; for one repository that gives
            // ordernumber, then created.
            string orderby = moreThanOneRepo ? "created" : "ordernumber";
            string orderby1 = moreThanOneRepo ? "ordernumber" : "created";
            string orderby2 = null;

            // The SQL Server query selects from the view under alias p, so the default keys are
            // qualified to match.
            bool isPostgreSQL = DbType.IsPostgreSQL();
            if (!isPostgreSQL)
            {
                // Fully qualify primary table name
                orderby = moreThanOneRepo ? "p.created" : "p.ordernumber";
                orderby1 = moreThanOneRepo ? "p.ordernumber" : "p.created";
            }

            // Check if we have a sort so that we can override default sorting behavior.
            if (!string.IsNullOrEmpty(paging.Sort))
            {
                direction = isAscending(paging.Sort);
                var term = paging.Sort.Split(' ')[0]; // Get text before the space which will be the column name
                term = GetValidSortTerm(term); // Get validated column name

                // The defaults move down to become tie-breakers behind the requested key. Trace,
                // one repository on PostgreSQL, Sort "Created asc": orderby ordernumber→Created,
                // orderby1 created→ordernumber, orderby2 null→created, giving ORDER BY created
                // ASC, ordernumber ASC, created ASC.
                orderby2 = orderby1;
                orderby1 = orderby;
                orderby = FormatSortTerm(term, isPostgreSQL); // Set new sort term
            }

            // orderby2 stays null when no sort was given, which is why the null-conditional calls
            // are needed and why the later order strings check for empty.
            direction = direction.ToUpper();
            orderby = orderby?.ToLower();
            orderby1 = orderby1?.ToLower();
            orderby2 = orderby2?.ToLower();

            string sql;

            if (isPostgreSQL)
            {
                // This code is only PostgreSQL

                string order1 = string.IsNullOrEmpty(orderby1) ? string.Empty : $", {TableViews.ChangesetView}.{orderby1} {direction}";
                // Each extra key becomes ", view.column DIR", or nothing when the key is empty, so
                // the ORDER BY has one to three keys.
                string order2 = string.IsNullOrEmpty(orderby2) ? string.Empty : $", {TableViews.ChangesetView}.{orderby2} {direction}";

                // LEFT JOIN keeps changesets that have no issue connector; their connector object
                // comes back as null in the mapping lambda.
                sql = $"SELECT * FROM {TableViews.ChangesetView} LEFT JOIN {TableNames.IssueConnector} ON {TableViews.ChangesetView}.IssueConnectorId = {TableNames.IssueConnector}.Id";

                // Only rows with a non-negative ordernumber are listed.
                sql += $" WHERE {TableViews.ChangesetView}.ordernumber >= 0 AND {TableViews.ChangesetView}.repositoryid IN (" + repoIdList + ")\n";

                if (!string.IsNullOrWhiteSpace(filterKey))
                {
                    // A prefixed filter searches a single column; ILIKE makes the match
                    // case-insensitive.
                    sql += $"AND ({TableViews.ChangesetView}.{filterKey} ILIKE @f)\n";
                }
                else if (!string.IsNullOrWhiteSpace(filter))
                {
                    // Without a column, the pattern is tried against change id, comment and user
                    // name.
                    sql += $"AND ({TableViews.ChangesetView}.repositorychangeid ILIKE @f OR {TableViews.ChangesetView}.comment ILIKE @f OR {TableViews.ChangesetView}.repositoryusername ILIKE @f)\n";
                }

                // Paging trace: SkipCount 40 and PageSize 20 give offset 40 limit 20, rows 41 to
                // 60.
                sql += $@"ORDER BY {TableViews.ChangesetView}.{orderby} {direction}{order1}{order2} offset {paging.SkipCount} limit {paging.PageSize};";
            }
            else
            {
                // These keys are used inside the ROW_NUMBER window, so they keep the p. prefix.
                string newOrderby = orderby;

                string newOrderby1 = string.IsNullOrEmpty(orderby1) ? string.Empty : ", " + orderby1 + " " + direction;
                string newOrderby2 = string.IsNullOrEmpty(orderby2) ? string.Empty : ", " + orderby2 + " " + direction;

                // The filter lines are appended inside this subquery, so rows are numbered after
                // filtering and the numbers are contiguous over matching rows.
                sql = $@"SELECT * FROM
(
	SELECT *,
	ROW_NUMBER() OVER (ORDER BY {newOrderby} {direction}{newOrderby1}{newOrderby2}) AS RowNumber
	FROM {TableViews.ChangesetView} as p
	WHERE p.ordernumber >= 0 AND p.repositoryid in (" + repoIdList + ")\r\n";

                if (!string.IsNullOrWhiteSpace(filterKey))
                {
                    // LOWER on the column lets LIKE compare against the pattern without regard to
                    // the column's case.
                    sql += "AND (LOWER(" + filterKey + ") LIKE @f)\n";
                }
                else if (!string.IsNullOrWhiteSpace(filter))
                {
                    sql += "AND (LOWER(repositorychangeid) LIKE @f OR LOWER(comment) LIKE @f OR LOWER(repositoryusername) LIKE @f)\n";
                }

                // Same page as the PostgreSQL path: SkipCount 40, PageSize 20 gives BETWEEN 41 AND
                // 60, both ends inclusive.
                int start = paging.SkipCount + 1;
                int end = paging.SkipCount + paging.PageSize;

                // The connector join runs after the page is cut, so it only touches the page's
                // rows; ORDER BY RowNumber restores the window order.
                sql += $@") AS c
	LEFT JOIN {TableNames.IssueConnector} ON c.IssueConnectorId = {TableNames.IssueConnector}.Id
	WHERE c.RowNumber BETWEEN {start} AND {end}
	ORDER BY c.RowNumber";
            }

            // Stays null when no row on the page has a connector, and then the Issues property of
            // each changeset is left as the DTO set it.
            List<IssueDTO> issues = null;
            List<ChangesetDTO> changesets;
            using (var idb = DatabaseFactory.NewConnection())
            {
                // The same @f parameter serves the single-column and the three-column filters;
                // when no filter applies it is an empty string that the SQL never references.
                changesets = idb.Connection.Query<ChangesetDTO, IssueConnectorDTO, ChangesetDTO>(sql,
                        (c, ic) =>
                        {
                            c.IssueConnector = ic;
                            return c;
                        }, new { f = filter })
                    .ToList();

                string changesetIds = string.Empty;

                // Only changesets with a connector can have issues, so only their ids are
                // collected.
                foreach (ChangesetDTO c in changesets.Where(c => c.IssueConnector != null))
                {
                    // Each id is written as a quoted literal; two ids give 'id1','id2', after the
                    // trailing comma is removed below.
                    changesetIds += $"'{c.Id}',";
                }

                if (!string.IsNullOrEmpty(changesetIds))
                {
                    changesetIds = changesetIds.Substring(0, changesetIds.Length - 1);

                    // Runs on the same connection as the page query and loads every issue row for
                    // the collected ids in one query.
                    sql = "SELECT * FROM " + TableNames.ChangesetIssue + " WHERE changesetId IN (" + changesetIds + ")\n";

                    var results = idb.Connection.Query<IssueDTO>(sql);

                    issues = results.ToList();
                }
            }

            foreach (ChangesetDTO changeset in changesets)
            {
                if (issues != null)
                {
                    // Issues are grouped in memory by ChangesetId; a changeset with none gets an
                    // empty list.
                    changeset.Issues = issues.Where(i => i.ChangesetId == changeset.Id).ToList();
                }

                // TagChangeInfo carries tag JSON; an empty value marks an ordinary changeset.
                if (string.IsNullOrEmpty(changeset.TagChangeInfo))
                {
                    continue;
                }

                TagInfo tagInfo = null;
                try
                {
                    // Parse errors are swallowed so one bad row does not fail the page; that row
                    // keeps its tag fields at their defaults.
                    tagInfo = ObjectToJson.FromJson<TagInfo>(changeset.TagChangeInfo);
                }
                catch
                {
                    // pass
                }

                if (tagInfo == null)
                {
                    continue;
                }

                changeset.IsTagChange = true;
                changeset.TagChangeType = tagInfo.ChangeType;
                changeset.ChangedTagName = tagInfo.Name;
            }

            return changesets;
        }

        /// <summary>
        /// Turns the raw filter into a column name and a LIKE pattern. Trace: "repo: main" matches
        /// "repo:", giving ("repositoryname", "%main%"). A blank filter gives two empty strings.
        /// The Default prefix maps to an empty column, so after stripping it the search falls back
        /// to the three-column match.
        /// </summary>
        private (string filterKey, string filter) SplitChangesetFilters(Paging paging)
        {
            string filter = paging.Filter;

            string filterKey = string.Empty;

            if (string.IsNullOrWhiteSpace(filter))
            {
                filter = string.Empty;
                return (filterKey, filter);
            }

            // Check if we have a filter so that we can override default filtering behavior.
            foreach (var filterPrefix in _allowedFilterPrefixes)
            {
                var prefix = filterPrefix.Key;
                var keyName = filterPrefix.Value;

                // StartsWith here is case-sensitive, so "Repo:" matches no prefix and the whole
                // text is searched as-is.
                if (!paging.Filter.StartsWith(prefix)) continue;

                filterKey = keyName;
                filter = filter.Substring(prefix.Length).Trim();
            }

            // A prefix with nothing after it, such as "repo:", drops the filter entirely instead
            // of matching everything in one column.
            if (string.IsNullOrWhiteSpace(filter))
            {
                filterKey = string.Empty;
                return (filterKey, filter);
            }

            // Wrapping in % makes the match a substring search: "main" becomes "%main%".
            filter = $"%{filter}%";

            return (filterKey, filter);
        }

        /// <summary>
        /// Returns every changeset of the repository, oldest first, with revision, branch path and
        /// ordernumber. The tag flag is built from bound boolean parameters, which both databases
        /// accept since SQL Server has no true/false literals. The inner join leaves out changesets
        /// whose branch row is missing.
        /// </summary>
        public List<ChangesetOrderingInfo> GetChangetOrderingInfoForRepository(Guid repoId)
        {
            string sql = @"SELECT c.id, revision as VCSRevision, created, CASE WHEN tagchangeinfo IS NULL THEN @falsey ELSE @truthy END AS IsTagChange, b.Path AS BranchPath, ordernumber 
							FROM builds_changeset c
							INNER JOIN builds_repositorybranch b ON c.branchid = b.id
							WHERE c.repositoryid = @repoId
							ORDER BY created";

            // The using declaration disposes the connection at method end, after ToList has read
            // the rows.
            using var b = DatabaseFactory.NewConnection();
            var results =
                b.Connection.Query<ChangesetOrderingInfo>(sql, new
                {
                    repoId,
                    falsey = false,
                    truthy = true
                });

            return results.ToList();
        }

        /// <summary>
        /// Counts the changesets matching the same filter rules as GetListForRepositories, so a
        /// pager can pair the two; repoIdList has the same literal-list precondition.
        /// </summary>
        public int GetCountForRepositories(Paging paging, string repoIdList)
        {
            (string filterKey, string filter) = SplitChangesetFilters(paging);

            // PostgreSQL's COUNT returns bigint; the cast makes both databases return a value that
            // maps to int.
            string sql = $"SELECT CAST(COUNT(*) AS int) FROM {TableViews.ChangesetView} WHERE repositoryid IN (" + repoIdList + ")";

            if (DbType.IsPostgreSQL())
            {
                if (!string.IsNullOrWhiteSpace(filterKey))
                {
                    sql += "AND (" + filterKey + " ILIKE @f)\n";
                }
                else if (!string.IsNullOrWhiteSpace(filter))
                {
                    sql += "AND (repositorychangeid ILIKE @f OR comment ILIKE @f OR repositoryusername ILIKE @f)\n";
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(filterKey))
                {
                    sql += "AND (LOWER(" + filterKey + ") LIKE @f)\n";
                }
                else if (!string.IsNullOrWhiteSpace(filter))
                {
                    sql += "AND (LOWER(repositorychangeid) LIKE @f OR LOWER(comment) LIKE @f OR LOWER(repositoryusername) LIKE @f)\n";
                }
            }

            using var b = DatabaseFactory.NewConnection();
            // FirstOrDefault gives 0 if no row comes back.
            return b.Connection.Query<int>(sql, new { f = filter }).FirstOrDefault();
        }

        /// <summary>
        /// Counts link rows between the build and its changesets; build.Id is written into the SQL
        /// text rather than bound.
        /// </summary>
        public int GetCountForBuild(Build build)
        {
            var sql = $"SELECT CAST(COUNT(*) as int) FROM {TableNames.BuildChangeset} WHERE buildid = {build.Id}";

            using var b = DatabaseFactory.NewConnection();
            return b.Connection.Query<int>(sql, new { }).FirstOrDefault();
        }

        /// <summary>
        /// Returns one page of a build's changesets with tag fields decoded. Unlike the repository
        /// list, it has no filter, no tie-breaker keys and does not attach issues.
        /// </summary>
        public List<ChangesetDTO> GetListForBuild(Build build, Paging paging)
        {
            string sql;
            bool isPostgreSQL = DbType.IsPostgreSQL();

            string direction = "desc";
            string orderby = "created";
            if (!isPostgreSQL)
            {
                // Fully qualify primary table name
                orderby = "p.created";
            }

            // Check if we have a sort so that we can override default sorting behavior.
            if (!string.IsNullOrEmpty(paging.Sort))
            {
                direction = isAscending(paging.Sort);
                var term = paging.Sort.Split(' ')[0]; // Get text before the space which will be the column name
                term = GetValidSortTerm(term); // Get validated column name

                // The requested column replaces the default outright, so rows with equal values
                // have no defined secondary order.
                orderby = FormatSortTerm(term, isPostgreSQL); // Set new sort term
            }

            if (isPostgreSQL)
            {
                // Same offset/limit paging as the repository list: SkipCount 0, PageSize 25 gives
                // the first 25 rows.
                sql = $@"SELECT * FROM {TableViews.BuildChangesetView} WHERE ordernumber >= 0 AND buildid = {build.Id} ORDER BY {orderby.ToLower()} {direction.ToUpper()} offset {paging.SkipCount} limit {paging.PageSize};";
            }
            else
            {
                // Numbers rows inside the subquery and keeps the inclusive range SkipCount+1 to
                // SkipCount+PageSize.
                sql = $@"SELECT * 
									FROM 
									(
										SELECT *,
										ROW_NUMBER() OVER (ORDER BY {orderby.ToLower()} {direction}) AS RowNumber
										FROM {TableViews.BuildChangesetView} as p
										WHERE p.ordernumber >= 0 AND p.buildid = {build.Id}
									) AS c     
									WHERE c.RowNumber BETWEEN {paging.SkipCount + 1} AND {paging.SkipCount + paging.PageSize}
									ORDER BY c.RowNumber";
            }

            List<ChangesetDTO> changesets;
            using (var b = DatabaseFactory.NewConnection())
            {
                changesets = b.Connection.Query<ChangesetDTO>(sql).ToList();
            }

            // Same tag decoding as in GetListForRepositories; rows with missing or unreadable JSON
            // stay plain changesets.
            foreach (ChangesetDTO changeset in changesets)
            {
                if (string.IsNullOrEmpty(changeset.TagChangeInfo))
                {
                    continue;
                }

                TagInfo tagInfo = null;
                try
                {
                    tagInfo = ObjectToJson.FromJson<TagInfo>(changeset.TagChangeInfo);
                }
                catch
                {
                    // pass
                }

                if (tagInfo == null)
                {
                    continue;
                }

                changeset.IsTagChange = true;
                changeset.TagChangeType = tagInfo.ChangeType;
                changeset.ChangedTagName = tagInfo.Name;
            }

            return changesets;
        }

        /// <summary>
        /// Returns the SQL keyword, not a flag. Matching is case-sensitive: "Created asc" gives
        /// "asc", while "Created ASC" or a bare "Created" gives "desc".
        /// </summary>
        private static string isAscending(string direction)
        {
            return direction.EndsWith("asc") ? "asc" : "desc";
        }

        /// <summary>
        /// Compares case-insensitively but returns the caller's spelling; any unknown term, such as
        /// "Foo", becomes RepositoryChangeId.
        /// </summary>
        private string GetValidSortTerm(string sort)
        {
            if (_allowedSortTerms.Any(s => s.Equals(sort, StringComparison.OrdinalIgnoreCase)))
            {
                // Allowed sort term passed in
                return sort;
            }

            // Default sort term
            return "RepositoryChangeId";
        }

        /// <summary>
        /// On SQL Server the term must carry the p. alias used inside the ROW_NUMBER subquery;
        /// PostgreSQL queries the view without an alias.
        /// </summary>
        private static string FormatSortTerm(string sort, bool isPostgreSQL)
        {
            if (isPostgreSQL)
            {
                return sort;
            }

            // Add fully qualified primary table name
            return $"p.{sort}";
        }

        /// <param name="tagNameList">The list of tag names to keep as a comma separated string, each wrapped in quotes (eg. 'v2.2.1','v2.3','v2.4.0').</param>
        public void ResetBuildRepositoryLatestTagsNotInList(Guid repositoryId, string tagNameList, bool caseSensitiveTagNames)
        {
            // Clears the latest-tag pointer on this repository's build repository rows when that
            // tag's name is not in the keep list; tagNameList is placed into NOT IN as given.
            string sql;
            if (DbType.IsPostgreSQL())
            {
                if (caseSensitiveTagNames)
                {
                    sql = $"UPDATE {TableNames.BuildRepository} br SET LatestBranchTagId = NULL FROM {TableNames.ChangesetTag} t " +
                          $"WHERE t.Id = br.LatestBranchTagId AND br.repositoryId = @repoId AND t.Name NOT IN ({tagNameList}) ";
                }
                else
                {
                    // Case-insensitive mode lowers both sides: a kept 'V2.0' becomes 'v2.0' and
                    // keeps a tag named "v2.0".
                    sql = $"UPDATE {TableNames.BuildRepository} br SET LatestBranchTagId = NULL FROM {TableNames.ChangesetTag} t " +
                          $"WHERE t.Id = br.LatestBranchTagId AND br.repositoryId = @repoId AND LOWER(t.Name) NOT IN ({tagNameList.ToLowerInvariant()}) ";
                }
            }
            else
            {
                // This code is only SQL Server
                string caseSensitive = caseSensitiveTagNames ? " Collate SQL_Latin1_General_CP1_CS_AS" : string.Empty;
                // SQL Server updates through a join; the explicit collation forces case-sensitive
                // names, otherwise the column's own collation decides.
                sql = $"UPDATE {TableNames.BuildRepository} SET LatestBranchTagId = NULL FROM {TableNames.ChangesetTag} t " +
                      $"INNER JOIN {TableNames.BuildRepository} br ON t.Id = br.LatestBranchTagId " +
                      $"WHERE br.repositoryId = @repoId AND t.Name {caseSensitive} NOT IN ({tagNameList})";
            }

            using var idb = DatabaseFactory.NewConnection();
            // Allows up to two minutes, since the update can touch many rows.
            idb.Connection.Execute(sql, new { repoId = repositoryId }, commandTimeout: 2 * 60);
        }

        /// <param name="tagNameList">The list of tag names to keep as a comma separated string, each wrapped in quotes (eg. 'v2.2.1','v2.3','v2.4.0').</param>
        public void DeleteRepositoryTagsNotInList(Guid repositoryId, string tagNameList, bool caseSensitiveTagNames)
        {
            // Deletes this repository's tag rows whose names are not in the keep list, with the
            // same case rules as ResetBuildRepositoryLatestTagsNotInList. It leaves build
            // repository pointers alone; that method clears those for the same list.
            string sql;
            if (DbType.IsPostgreSQL())
            {
                if (caseSensitiveTagNames)
                {
                    sql = $"DELETE FROM {TableNames.ChangesetTag} t USING {TableNames.Changeset} c " +
                          $"WHERE c.Id = t.ChangesetId AND c.repositoryId = @repoId AND t.Name NOT IN ({tagNameList}) ";
                }
                else
                {
                    sql = $"DELETE FROM {TableNames.ChangesetTag} t USING {TableNames.Changeset} c " +
                          $"WHERE c.Id = t.ChangesetId AND c.repositoryId = @repoId AND LOWER(t.Name) NOT IN ({tagNameList.ToLowerInvariant()}) ";
                }
            }
            else
            {
                // This code is only SQL Server
                string caseSensitive = caseSensitiveTagNames ? " Collate SQL_Latin1_General_CP1_CS_AS" : string.Empty;
                // A SQL Server delete with a join names the target table before FROM.
                sql = $"DELETE builds_changesettag FROM {TableNames.ChangesetTag} t INNER JOIN {TableNames.Changeset} c " +
                      $"ON c.Id = t.ChangesetId WHERE c.repositoryId = @repoId AND t.Name {caseSensitive} NOT IN ({tagNameList})";
            }

            using var idb = DatabaseFactory.NewConnection();
            idb.Connection.Execute(sql, new { repoId = repositoryId }, commandTimeout: 2 * 60);
        }

        /// <summary>
        /// Returns up to batchSize distinct ids of this repository's changesets that no build links
        /// to; batchSize is written into the SQL text.
        /// </summary>
        public List<Guid> GetChangesetIdsNotAssociatedWithBuilds(Guid repositoryId, int batchSize, int commandTimeout)
        {
            string sql;

            if (DbType.IsPostgreSQL())
            {
                // PostgreSQL caps rows with LIMIT; the SQL Server form below uses TOP for the same
                // cap.
                sql = $@"SELECT DISTINCT id FROM {TableNames.Changeset}
WHERE repositoryid = @repoId
AND NOT EXISTS
(SELECT changesetid FROM {TableNames.BuildChangeset} WHERE {TableNames.Changeset}.id = {TableNames.BuildChangeset}.changesetid)
LIMIT {batchSize}";
            }
            else
            {
                sql = $@"SELECT DISTINCT TOP {batchSize} id FROM {TableNames.Changeset}
WHERE repositoryid = @repoId
AND NOT EXISTS
(SELECT changesetid FROM {TableNames.BuildChangeset} WHERE {TableNames.Changeset}.id = {TableNames.BuildChangeset}.changesetid)";
            }

            using var idb = DatabaseFactory.NewConnection();
            var results = idb.Connection.Query<Guid>(sql, new { repoId = repositoryId }, commandTimeout: commandTimeout);
            return results.ToList();
        }

        /// <summary>
        /// Deletes one changeset and everything keyed by it, retrying on timeouts with longer
        /// command timeouts. One connection serves all attempts, each in its own transaction.
        /// Trace: attempt 1 at 120 s times out, retry=1 so 1200 s; attempt 2 times out, 2400 s;
        /// attempt 3 fails and retry 3 is not below 3, so it rethrows. Any error whose message
        /// lacks "timeout" rethrows at once.
        /// </summary>
        public void DeleteChangesetAndFiles(Guid changesetId)
        {
            using var idb = DatabaseFactory.NewConnection();

            int defaultTimeout = 120;  // seconds
            int increment = 20 * 60; // seconds: 20 minutes
            int retry = 0;
            int retryCount = 3;

            bool done = false;
            while (done == false)
            {
                using (IDbTransaction dbTransaction = idb.Connection.BeginTransaction())
                {
                    try
                    {
                        retry++;
                        int totalUpdated = DeleteChangesetPlusFilesInBatches(changesetId, idb.Connection, dbTransaction, defaultTimeout);
                        // Commit comes only after every step, so a failure leaves no partial
                        // delete behind.
                        dbTransaction.Commit();
                        _log.Debug("DeleteChangesetAndFiles", $"Deleted changeset with id '{changesetId}' and {totalUpdated} associated files.");
                        done = true;
                    }
                    catch (Exception ex)
                    {
                        _log.Debug("DeleteChangesetAndFiles", $"An error occurred while deleting changeset with id '{changesetId}'. Rolling back changes. Details: {ex.ToDetailedString()}");
                        try
                        {
                            // A rollback error is logged and swallowed so the original exception
                            // decides between retry and rethrow.
                            dbTransaction.Rollback();
                        }
                        catch (Exception rex)
                        {
                            _log.Debug("DeleteChangesetAndFiles", $"An error occurred while rolling back transaction while deleting changeset with id '{changesetId}'. Details: {rex.ToDetailedString()}");
                        }

                        if (retry < retryCount && ex.Message != null && ex.Message.Contains("timeout"))
                        {
                            // Increment command timeout to avoid timeout errors for very large numbers of updates
                            defaultTimeout = increment * retry;
                            _log.Debug("DeleteChangesetAndFiles", $"Retrying deleting changeset with id '{changesetId}' with increased command timeout of {defaultTimeout}.");
                            // 20 minutes, 40 minutes, etc
                            // retry
                        }
                        else
                        {
                            // Rethrows with the original stack trace once retries run out or the
                            // error is not a timeout.
                            throw;
                        }
                    }
                }
            }
        }

        // This method deletes changesetfiles in batches of 200 within the given transaction,
        // then clears references to the changeset's tags and deletes its tags, issues and the changeset itself.
        private int DeleteChangesetPlusFilesInBatches(Guid changesetId, IDbConnection connection,
            IDbTransaction transaction, int? commandTimeout)
        {
            // Timed per phase and restarted after each log line, so each message shows that phase
            // alone.
            Stopwatch stopwatch = Stopwatch.StartNew();

            // Set batchsize to 200
            int batchSize = 200;

            // Bind the delete to specific changesetid
            // The 'top' clause prevents causing a table lock on SQL Server when locking a single row is preferred.
            // 'LIMIT' clause is specific to Postgres, which does not support SQL Server 'Top' clause.
            int deleteResult;
            int totalUpdated = 0;
            do
            {
                Stopwatch batchWatch = Stopwatch.StartNew();
                try
                {
                    string changesetFileDeleteSql;
                    if (DatabaseFactory.DbType == DatabaseType.PostgreSQL)
                    {
                        // PostgreSQL's DELETE has no row limit, so the physical row ids (ctid) of
                        // up to batchSize rows are selected and only those are deleted.
                        changesetFileDeleteSql =
                            $@"DELETE FROM {TableNames.ChangesetFile} WHERE ctid = ANY(ARRAY(SELECT ctid FROM {TableNames.ChangesetFile} WHERE changesetid = @changesetid LIMIT {batchSize}))";
                    }
                    else
                    {
                        changesetFileDeleteSql =
                            $@"DELETE TOP ({batchSize}) FROM {TableNames.ChangesetFile} WHERE changesetId = @changesetId";
                    }

                    // Runs in the caller's transaction, so every batch is undone if a later step
                    // fails.
                    deleteResult = connection.Execute(changesetFileDeleteSql, new { changesetId }, transaction, commandTimeout);
                    totalUpdated += deleteResult;
                }
                catch (Exception ex)
                {
                    // Logs the batch time and rethrows so DeleteChangesetAndFiles can retry with a
                    // longer timeout.
                    if (ex.Message.Contains("timeout"))
                    {
                        _log.Debug("DeleteChangesetAndFiles", $"Timeout occurred during delete on table '{TableNames.ChangesetFile}' for changeset with id {changesetId}. Elapsed time: {batchWatch.ElapsedMilliseconds}ms. Message: {ex.Message}");
                    }
                    throw;
                }

            } while (deleteResult == batchSize); // If the deleteResult is batchsize, there are more to delete

            _log.Debug("DeleteChangesetAndFiles", $"Delete on table '{TableNames.ChangesetFile}' for changeset with id {changesetId} was successful. Number of rows updated: {totalUpdated}. Elapsed time: {stopwatch.ElapsedMilliseconds}ms.");
            stopwatch.Restart();

            // Must run before the tag delete: its subquery finds the tags by changeset id, and
            // once they are gone nothing would match and build repositories would still point at
            // removed tags.
            string clearLatestBranchTagIdSql =
                $"UPDATE {TableNames.BuildRepository} SET latestbranchtagid = NULL WHERE latestbranchtagid IN (SELECT id FROM {TableNames.ChangesetTag} WHERE changesetid = @changesetid)";

            deleteResult = connection.Execute(clearLatestBranchTagIdSql, new { changesetId }, transaction, commandTimeout);

            _log.Debug("DeleteChangesetAndFiles", $"Update of latestbranchtagidon table '{TableNames.BuildRepository}' for changeset with id {changesetId} was successful. Number of rows updated: {deleteResult}. Elapsed time: {stopwatch.ElapsedMilliseconds}ms.");
            stopwatch.Restart();


            var changeSetTagDeleteSql = $"DELETE FROM {TableNames.ChangesetTag} WHERE changesetid = @changesetid";

            deleteResult = connection.Execute(changeSetTagDeleteSql, new { changesetId }, transaction, commandTimeout);

            _log.Debug("DeleteChangesetAndFiles", $"Delete on table '{TableNames.ChangesetTag}' for changeset with id {changesetId} was successful. Number of rows updated: {deleteResult}. Elapsed time: {stopwatch.ElapsedMilliseconds}ms.");
            stopwatch.Restart();


            // Issue rows are removed before the changeset row they reference.
            var issueDeleteSql = "DELETE FROM " + TableNames.ChangesetIssue + " WHERE changesetid = @changesetid";

            deleteResult = connection.Execute(issueDeleteSql, new { changesetId }, transaction, commandTimeout);

            _log.Debug("DeleteChangesetAndFiles", $"Delete on table '{TableNames.ChangesetIssue}' for changeset with id {changesetId} was successful. Number of rows updated: {deleteResult}. Elapsed time: {stopwatch.ElapsedMilliseconds}ms.");
            stopwatch.Restart();


            // The changeset row goes last, after all rows keyed by its id.
            var changesetDeleteSql = $"DELETE FROM {TableNames.Changeset} WHERE id = @changesetid";

            deleteResult = connection.Execute(changesetDeleteSql, new { changesetId }, transaction, commandTimeout);

            _log.Debug("DeleteChangesetAndFiles", $"Delete on table '{TableNames.Changeset}' for changeset with id {changesetId} was successful. Number of rows updated: {deleteResult}. Elapsed time: {stopwatch.ElapsedMilliseconds}ms.");

            // Returns only the file row count, which the caller logs; e.g. 450 files run as
            // batches of 200, 200 and 50, the short batch ending the loop, and the result is 450.
            return totalUpdated;
        }
    }
}
