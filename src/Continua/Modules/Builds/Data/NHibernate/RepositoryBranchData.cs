/*
 * Deletes a repository's branch rows that nothing still references, and stamps a last-build date
 * on one branch found by path, both through raw SQL on the NHibernate database followed by
 * SaveChanges.
 */
using System;
using Continua.Modules.Builds.Common;
using Continua.Shared.Data;

namespace Continua.Modules.Builds.Data.NHibernate
{
	public class RepositoryBranchData : NHibernateData
	{
		public RepositoryBranchData( IDatabase database ) : base( database )
		{
		}

		public void DeleteUnusedRepositoryBranches(Guid repositoryId)
		{
			IDatabaseNH databaseNh = Database as IDatabaseNH;
			// Only the changeset subquery is limited to this repository, while the default-branch
			// and linkage subqueries check all rows, so a branch used by any configuration
			// survives; linkage is checked on both its triggering and other branch columns.
			string query = string.Format(@"DELETE FROM {0} 
											WHERE repositoryid = :repoId
											AND id NOT IN 
											(
												SELECT branchid 
												FROM {1} 
												WHERE repositoryid = :repoId
											)
											AND id NOT IN 
											(
												SELECT repositorybranchid 
												FROM {2} 
											)
											AND id NOT IN 
											(
												SELECT triggeringrepositorybranchid 
												FROM {3} 
											)
											AND id NOT IN 
											(
												SELECT otherrepositorybranchid 
												FROM {3} 
											)", "builds_repositorybranch", "builds_changeset", BuildConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch
												, BuildConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage);

			// The named parameter repoId is bound once and fills both places it appears.
			databaseNh.CreateSQLQuery(query).SetParameter("repoId", repositoryId).ExecuteUpdate();
			Database.SaveChanges();
		}

		public void UpdateRepositoryBranchBuildDate( Guid repositoryId, string branchPath, DateTime lastBuildDate )
		{
			IDatabaseNH databaseNh = Database as IDatabaseNH;
			string query = string.Format(@"UPDATE {0} 
											SET lastbuilddate = :lastBuildDate
											WHERE repositoryid = :repoId
											AND path = :branchPath", "builds_repositorybranch" );

			// The branch is matched by exact path within the repository; when no row matches,
			// nothing changes and no error is raised.
			databaseNh.CreateSQLQuery(query)
						.SetParameter("lastBuildDate", lastBuildDate )
						.SetParameter( "repoId", repositoryId )
						.SetParameter("branchPath", branchPath)
					  .ExecuteUpdate();
			Database.SaveChanges();
		}
	}
}
