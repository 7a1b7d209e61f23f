/*
 * Gathers repository statistics and changeset, build and archive lookups with raw SQL through
 * Dapper, with each method opening its own connection from the database factory. Queries that need
 * only the first row switch between SQL Server's TOP 1 and PostgreSQL's LIMIT 1 based on the
 * database type. GetArchivedRepositoryIds likewise inlines the database's own boolean literal.
 * GetStatistics runs up to five queries in sequence on one connection and fills a
 * RepositoryStatsDTO field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Dapper;

namespace Continua.Modules.Builds.Data.Dapper
{
    public class RepositoryData : DapperData
    {
        public RepositoryData(IDatabaseFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Gets a repositories statistics
        /// </summary>
        public RepositoryStatsDTO GetStatistics(Guid repositoryId)
        {
            // Only the id is set here. Any field that is not filled later keeps its default, for
            // example the latest-changeset fields when the repository has no changesets.
            var stats = new RepositoryStatsDTO(repositoryId);

            //Change statements based on database type
            var postgresTopString = this.DbType != DatabaseType.PostgreSQL ? $"TOP 1 " : string.Empty;
            var postgresLimitString = this.DbType == DatabaseType.PostgreSQL ? "LIMIT 1" : string.Empty;

            // COUNT is cast to int so that the value maps to int; PostgreSQL's COUNT otherwise
            // returns bigint.
            var sql = $@"SELECT CAST(COUNT(*) AS int)
								FROM builds_changeset
								WHERE repositoryid = @repoId;";

            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                //Get changeset count
                var tempCount = dbConnection.Connection.Query<int>(sql, new { repoId = repositoryId }).FirstOrDefault();

                // FirstOrDefault yields 0 when there is no row, and any negative value is clamped
                // to 0.
                stats.ChangesetCount = tempCount < 0 ? 0 : tempCount;

                // Get branch count
                sql = @"SELECT CAST(COUNT(*) AS int)
								FROM builds_repositorybranch
								WHERE repositoryid = @repoId;";

                tempCount = dbConnection.Connection.Query<int>(sql, new { repoId = repositoryId }).FirstOrDefault();

                stats.BranchCount = tempCount < 0 ? 0 : tempCount;

                // Get Tag count
                sql = @"SELECT CAST(COUNT(*) AS int)
								FROM builds_changesettag t
								INNER JOIN builds_changeset c ON t.ChangesetId = c.Id
								WHERE c.repositoryId = @repoId;";

                tempCount = dbConnection.Connection.Query<int>(sql, new { repoId = repositoryId }).FirstOrDefault();

                stats.TagCount = tempCount < 0 ? 0 : tempCount;

                //Get latest changeset id
                sql = @"SELECT " + postgresTopString + @" Id, Created, Comment, BranchId
								FROM builds_changeset
								WHERE repositoryid = @repoId
								ORDER BY created DESC " + postgresLimitString;

                var mostRecentChangeset =
                    dbConnection.Connection.Query<ChangesetInfo>(sql, new { repoId = repositoryId }, commandTimeout: 120).FirstOrDefault();

                // The branch lookup runs only when a changeset exists. LatestBranchDisplayName
                // stays null when no branch row has that BranchId.
                if (mostRecentChangeset != null)
                {
                    stats.LatestChangesetCreated = mostRecentChangeset.Created;
                    stats.LatestChangesetComment = mostRecentChangeset.Comment;

                    sql = @"SELECT DisplayName AS BranchDisplayName FROM builds_repositorybranch WHERE Id = @branchId";

                    var branch =
                        dbConnection.Connection.Query<string>(sql, new { branchId = mostRecentChangeset.BranchId }).FirstOrDefault();

                    stats.LatestBranchDisplayName = branch;
                }
            }

            return stats;
        }

        /// <summary>
        /// Returns changesets that have no repository and are not referenced by any build. The NOT
        /// EXISTS subquery needs at most one matching row, hence TOP or LIMIT 1.
        /// </summary>
        public List<Guid> GetChangesetIdsWithoutRepositories()
        {
            var limitStr = this.DbType.IsPostgreSQL() ? " LIMIT 1" : string.Empty;
            var topStr = this.DbType.IsPostgreSQL() ? string.Empty : " TOP 1";

            var sql = @"SELECT c.Id FROM builds_changeset c
					WHERE c.repositoryid IS NULL AND NOT EXISTS (
						SELECT" + topStr + @" 0
						FROM builds_buildchangeset bc
						WHERE bc.changesetid = c.ID" + limitStr + @"
					)";

            List<Guid> changesetIds;
            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                changesetIds = dbConnection.Connection.Query<Guid>(sql, commandTimeout: 120).ToList();
            }

            return changesetIds;
        }

        /// <summary>
        /// Applies the same build-reference test as the method above, limited to the changesets of
        /// the given repository.
        /// </summary>
        public List<Guid> GetChangesetIdsNotAssociatedWithBuildForRepository(Guid repositoryId)
        {
            var limitStr = this.DbType.IsPostgreSQL() ? " LIMIT 1" : string.Empty;
            var topStr = this.DbType.IsPostgreSQL() ? string.Empty : " TOP 1";

            var sql = @"SELECT c.Id FROM builds_changeset c
					WHERE c.repositoryid = @repositoryId AND NOT EXISTS (
						SELECT" + topStr + @" 0
						FROM builds_buildchangeset bc
						WHERE bc.changesetid = c.ID" + limitStr + @"
					)";

            List<Guid> changesetIds;
            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                changesetIds = dbConnection.Connection.Query<Guid>(sql, new { repositoryId }, commandTimeout: 120).ToList();
            }

            return changesetIds;
        }

        public List<Guid> GetArchivedRepositoryIds()
        {
            // The literal is inlined into the SQL: PostgreSQL uses "true", while other databases
            // compare against 1.
            var databaseTrue = this.DbType.IsPostgreSQL() ? "true" : "1";

            // The LEFT JOINs keep repositories that have no configuration or project. For those,
            // the null Archived columns never compare equal, so only the repository's own flag
            // counts. A live repository in an archived project is still returned.
            var sql = $@"	SELECT r.Id
	FROM builds_repository r
	LEFT JOIN builds_configuration c ON r.configurationid = c.id
	LEFT JOIN core_project p ON r.projectid = p.id
	WHERE r.Archived = {databaseTrue} OR c.Archived = {databaseTrue} OR p.Archived = {databaseTrue}";

            List<Guid> guids;
            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                guids = dbConnection.Connection.Query<Guid>(sql).ToList();
            }

            return guids;
        }

        /// <summary>
        /// The query returns at most one row, so Any is true exactly when the repository has at
        /// least one changeset.
        /// </summary>
        public bool GetRepositoryHasChangesets(Guid repositoryId)
        {
            var limitStr = this.DbType.IsPostgreSQL() ? " LIMIT 1" : string.Empty;
            var topStr = this.DbType.IsPostgreSQL() ? string.Empty : " TOP 1";

            var sql = $"SELECT" + topStr + $" id FROM builds_changeset WHERE repositoryid = @repositoryId" + limitStr;

            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                return dbConnection.Connection.Query<Guid>(sql, new { repositoryId }, commandTimeout: 120).Any();
            }
        }

        /// <summary>
        /// Uses the same single-row test, applied to the repository's links to builds.
        /// </summary>
        public bool GetRepositoryHasBuilds(Guid repositoryId)
        {
            var limitStr = this.DbType.IsPostgreSQL() ? " LIMIT 1" : string.Empty;
            var topStr = this.DbType.IsPostgreSQL() ? string.Empty : " TOP 1";

            var sql = $"SELECT" + topStr + $" id FROM builds_buildrepository WHERE repositoryid = @repositoryId" + limitStr;

            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                return dbConnection.Connection.Query<Guid>(sql, new { repositoryId }, commandTimeout: 120).Any();
            }
        }

        public List<int> GetBuildIdsAssociatedWithRepository(Guid repositoryId)
        {
            var sql = @"SELECT buildid FROM builds_buildrepository WHERE repositoryid = @repositoryId";

            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                return dbConnection.Connection.Query<int>(sql, new { repositoryId }, commandTimeout: 120).ToList();
            }
        }

        /// <summary>
        /// Holds the latest changeset's columns; BranchId is used for the follow-up lookup of the
        /// branch display name.
        /// </summary>
        private class ChangesetInfo
        {
            public Guid Id { get; set; }
            public DateTime? Created { get; set; }
            public string Comment { get; set; }
            public int BranchId { get; set; }
        }
    }
}
