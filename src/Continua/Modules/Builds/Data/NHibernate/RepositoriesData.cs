   /*
    * Runs raw SQL on the builds tables through the NHibernate session to prune branches, repoint
    * or reset build-repository rows, and delete changesets or whole repositories. Methods that
    * take a changeset id list run one statement per batch from BatchBy(1000) and skip SaveChanges.
    * The Remove methods return affected row counts and leave ordering to the caller: any delete
    * that finds rows through another table must run before that table is cleared.
    */
   using System;
using System.Collections.Generic;
using NHibernate;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared.Data;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Data.NHibernate
{
	public class RepositoriesData : NHibernateData
	{
		/// <summary>
		/// Timeout in seconds. UpdateRepositoryBranchBuildDate and UpdateBuildRepositories don't
		/// set it, so they run with the default.
		/// </summary>
		private const int _deleteCommandTimeout = 120;

		public RepositoriesData(IDatabase database) : base(database) { }

		/// <summary>
		/// Deletes this repository's branches that nothing points at: no changeset of this
		/// repository, no default-branch setting and no linkage on either side. Only the changeset
		/// check is limited to this repository; the other three look across all repositories.
		/// </summary>
		public void DeleteUnusedRepositoryBranches(Guid repositoryId)
		{
			var db = Database as IDatabaseNH;
			string query = $@"DELETE FROM {BuildConstants.Database.TableNames.RepositoryBranch}
											WHERE repositoryid = :repoId
											AND id NOT IN
											(
												SELECT branchid
												FROM {BuildConstants.Database.TableNames.Changeset}
												WHERE repositoryid = :repoId
											)
											AND id NOT IN
											(
												SELECT repositorybranchid
												FROM {BuildConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch}
											)
											AND id NOT IN
											(
												SELECT triggeringrepositorybranchid
												FROM {BuildConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage} 
											)
											AND id NOT IN
											(
												SELECT otherrepositorybranchid
												FROM {BuildConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage}
											)";

			db.CreateSQLQuery(query)
				.SetParameter("repoId", repositoryId)
				.SetTimeout(_deleteCommandTimeout)
				.ExecuteUpdate();

			Database.SaveChanges();
		}

		/// <summary>
		/// Sets lastbuilddate on every branch of the repository whose path equals branchPath. If
		/// nothing matches, nothing changes and no error is raised.
		/// </summary>
		public void UpdateRepositoryBranchBuildDate(Guid repositoryId, string branchPath, DateTime lastBuildDate)
		{
			var db = Database as IDatabaseNH;
			string query = $@"UPDATE {BuildConstants.Database.TableNames.RepositoryBranch}
											SET lastbuilddate = :lastBuildDate
											WHERE repositoryid = :repoId
											AND path = :branchPath";

			db.CreateSQLQuery(query)
				.SetParameter("lastBuildDate", lastBuildDate)
				.SetParameter("repoId", repositoryId)
				.SetParameter("branchPath", branchPath)
				.ExecuteUpdate();

			Database.SaveChanges();
		}

		/// <summary>
		/// Moves every build-repository row from oldRepositoryId to newRepositoryId.
		/// </summary>
		public void UpdateBuildRepositories(Guid oldRepositoryId, Guid newRepositoryId)
		{
			var db = Database as IDatabaseNH;
			string query = $@"UPDATE {BuildConstants.Database.TableNames.BuildRepository}
											SET repositoryid = :newRepositoryId
											WHERE repositoryid = :oldRepositoryId";

			db.CreateSQLQuery(query)
				.SetParameter("oldRepositoryId", oldRepositoryId)
				.SetParameter("newRepositoryId", newRepositoryId)
				.ExecuteUpdate();

			Database.SaveChanges();
		}

		/// <summary>
		/// Clears LatestBranchTagId and zeroes CommitsSinceLatestBranchTag on build-repository rows
		/// whose tag belongs to one of the given changesets. The subquery finds tags by
		/// changesetId, so this must run before DeleteChangesetTagsForChangesetIdList; after that
		/// it matches nothing and the pointers stay.
		/// </summary>
		public void UpdateTagsInBuildRepositoriesForChangesetIdList(List<Guid> changesetIds)
		{
			var db = Database as IDatabaseNH;
			string query = $@"
				UPDATE {BuildConstants.Database.TableNames.BuildRepository} SET LatestBranchTagId = null, CommitsSinceLatestBranchTag = 0
				WHERE LatestBranchTagId IN
				(
					SELECT ct.Id FROM {BuildConstants.Database.TableNames.ChangesetTag} ct
					WHERE changesetId IN (:changesetIds)
				)";

			// Each batch is its own statement, so if a later batch fails, the earlier ones remain
			// applied unless the caller's transaction rolls them back.
			foreach (var IDs in changesetIds.BatchBy(1000))
			{
				db.CreateSQLQuery(query)
					.SetParameterList("changesetIds", IDs)
					.SetTimeout(_deleteCommandTimeout)
					.ExecuteUpdate();
			}
		}

		public void DeleteChangesetIssuesForChangesetIdList(List<Guid> changesetIds)
		{
			var db = Database as IDatabaseNH;
			string query = $"DELETE FROM {BuildConstants.Database.TableNames.ChangesetIssue} WHERE changesetId IN (:changesetIds)";

			foreach (var IDs in changesetIds.BatchBy(1000))
			{
				db.CreateSQLQuery(query)
					.SetParameterList("changesetIds", IDs)
					.SetTimeout(_deleteCommandTimeout)
					.ExecuteUpdate();
			}
		}

		/// <summary>
		/// Deletes straight from the table, so the AllDeleteOrphan cascade in the Changeset mapping
		/// plays no part.
		/// </summary>
		public void DeleteChangesetFilesForChangesetIdList(List<Guid> changesetIds)
		{
			var db = Database as IDatabaseNH;
			string query = $@"DELETE FROM {BuildConstants.Database.TableNames.ChangesetFile} WHERE changesetId IN (:changesetIds)";

			foreach (var IDs in changesetIds.BatchBy(1000))
			{
				db.CreateSQLQuery(query)
					.SetParameterList("changesetIds", IDs)
					.SetTimeout(_deleteCommandTimeout)
					.ExecuteUpdate();
			}
		}

		/// <summary>
		/// Files, issues and tags are keyed by changesetId. Delete them with the other list methods
		/// first, or their rows still point at the removed ids.
		/// </summary>
		public void DeleteChangesets(List<Guid> changesetIds)
		{
			var db = Database as IDatabaseNH;
			string query = $@"DELETE FROM {BuildConstants.Database.TableNames.Changeset} WHERE Id IN (:changesetIds)";

			foreach (var IDs in changesetIds.BatchBy(1000))
			{
				db.CreateSQLQuery(query)
					.SetParameterList("changesetIds", IDs)
					.SetTimeout(_deleteCommandTimeout)
					.ExecuteUpdate();
			}
		}

		/// <summary>
		/// Run UpdateTagsInBuildRepositoriesForChangesetIdList first, as noted there.
		/// </summary>
		public void DeleteChangesetTagsForChangesetIdList(List<Guid> changesetIds)
		{
			var db = Database as IDatabaseNH;
			string query = $@"DELETE FROM {BuildConstants.Database.TableNames.ChangesetTag} WHERE changesetId IN (:changesetIds)";

			foreach (var IDs in changesetIds.BatchBy(1000))
			{
				db.CreateSQLQuery(query)
					.SetParameterList("changesetIds", IDs)
					.SetTimeout(_deleteCommandTimeout)
					.ExecuteUpdate();
			}
		}

		public int RemoveRepositoryFromAgentCacheList(Guid archivedRepositoryId)
		{
			string removeQuery =
				$@"DELETE FROM {BuildConstants.Database.TableNames.AgentCachedRepository} WHERE repositoryid = :repositoryId";
			var db = Database as IDatabaseNH;
			return db.CreateSQLQuery(removeQuery)
				.SetParameter("repositoryId", archivedRepositoryId)
				.SetTimeout(_deleteCommandTimeout)
				.ExecuteUpdate();
		}

		/// <summary>
		/// Uses the literal table name rather than a constant. Returns 0 when no row has this id.
		/// </summary>
		public int RemoveRepository(Guid archivedRepositoryId)
		{
			string removeQuery = "DELETE FROM builds_repository WHERE id = :repositoryId";
			var db = Database as IDatabaseNH;
			return db.CreateSQLQuery(removeQuery)
				.SetParameter("repositoryId", archivedRepositoryId)
				.SetTimeout(_deleteCommandTimeout)
				.ExecuteUpdate();
		}

		/// <summary>
		/// Deletes the row whose id equals the repository id, in the same literal table that
		/// RepositoryDataMapping maps.
		/// </summary>
		public int RemoveRepositoryData(Guid archivedRepositoryId)
		{
			string removeQuery = "DELETE FROM builds_repositorydata WHERE id = :repositoryId";
			var db = Database as IDatabaseNH;
			return db.CreateSQLQuery(removeQuery)
				.SetParameter("repositoryId", archivedRepositoryId)
				.SetTimeout(_deleteCommandTimeout)
				.ExecuteUpdate();
		}

		public int RemoveRepositoryLinksFromConfigurations(Guid archivedRepositoryId)
		{
			string removeQuery =
				$@"DELETE FROM {BuildConstants.Database.TableNames.ConfigurationRepository} WHERE repositoryId = :repositoryId";
			var db = Database as IDatabaseNH;
			return db.CreateSQLQuery(removeQuery)
				.SetParameter("repositoryId", archivedRepositoryId)
				.SetTimeout(_deleteCommandTimeout)
				.ExecuteUpdate();
		}

		public int RemoveRepositoryLinksFromConfigurationVersions(Guid archivedRepositoryId)
		{
			string removeQuery =
				$@"DELETE FROM {BuildConstants.Database.TableNames.ConfigurationVersionRepository} WHERE repositoryId = :repositoryId";
			var db = Database as IDatabaseNH;
			return db.CreateSQLQuery(removeQuery)
				.SetParameter("repositoryId", archivedRepositoryId)
				.SetTimeout(_deleteCommandTimeout)
				.ExecuteUpdate();
		}

		/// <summary>
		/// Deletes all of the repository's branches whether used or not, unlike
		/// DeleteUnusedRepositoryBranches. Call RemoveConfigurationRepositoryBranchLink first,
		/// because it finds its rows by joining on these branches.
		/// </summary>
		public int RemoveRepositoryBranches(Guid archivedRepositoryId)
		{
			string removeQuery =
				$@"DELETE FROM {BuildConstants.Database.TableNames.RepositoryBranch} WHERE repositoryId = :repositoryId";
			var db = Database as IDatabaseNH;
			return db.CreateSQLQuery(removeQuery)
				.SetParameter("repositoryId", archivedRepositoryId)
				.SetTimeout(_deleteCommandTimeout)
				.ExecuteUpdate();
		}

		public int RemoveRepositoryDefaultBranches(Guid archivedRepositoryId)
		{
			string removeQuery =
				$@"DELETE FROM {BuildConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch} WHERE repositoryId = :repositoryId";
			var db = Database as IDatabaseNH;
			return db.CreateSQLQuery(removeQuery)
				.SetParameter("repositoryId", archivedRepositoryId)
				.SetTimeout(_deleteCommandTimeout)
				.ExecuteUpdate();
		}

		/// <summary>
		/// Deletes linkage rows whose triggering or other branch belongs to the repository, found
		/// by joining branches on repositoryId. PostgreSQL does not accept the T-SQL-style DELETE
		/// target FROM ... JOIN, so there the same join picks rows by their physical ctid. It needs
		/// the branch rows, so call it before RemoveRepositoryBranches.
		/// </summary>
		public int RemoveConfigurationRepositoryBranchLink(Guid archivedRepositoryId)
		{
			var db = Database as IDatabaseNH;
			string deleteQuery = db.DatabaseType == DatabaseType.PostgreSQL
				? $@"DELETE FROM {BuildConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage} WHERE ctid = ANY(ARRAY(SELECT L.ctid FROM {BuildConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage} L INNER JOIN {BuildConstants.Database.TableNames.RepositoryBranch} B ON L.TriggeringRepositoryBranchId = B.Id OR L.OtherRepositoryBranchId = B.Id WHERE B.repositoryId = :repositoryId))"
				: $@"DELETE {BuildConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage} FROM {BuildConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage} L INNER JOIN {BuildConstants.Database.TableNames.RepositoryBranch} B ON L.TriggeringRepositoryBranchId = B.Id OR L.OtherRepositoryBranchId = B.Id WHERE B.repositoryId = :repositoryId";

			return db.CreateSQLQuery(deleteQuery)
				.SetParameter("repositoryId", archivedRepositoryId)
				.SetTimeout(_deleteCommandTimeout)
				.ExecuteUpdate();
		}
	}
}
