/*
 * Loads changesets by revision and resets a repository's cached revision data. Both methods work
 * through the NHibernate session, which they get by casting Database to IDatabaseNH.
 */
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared.Data;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.Data.NHibernate
{
	public class ChangesetData : NHibernateData
	{
		#region Constructors/Destructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="database">Database connection to user</param>
		public ChangesetData(IDatabase database)
			: base(database)
		{ }

		#endregion

		#region Methods

		/// <summary>
		/// Queries in batches of 100 revisions. For 250 revisions that means batches of 100, 100
		/// and 50, so three queries; an empty array returns an empty list without querying. The
		/// repository filter runs in memory after each batch loads, so matching revisions from
		/// other repositories are fetched and then dropped.
		/// </summary>
		public IList<Changeset> GetChangesetsWithRevisionInList(Repository repository, string[] changesetRevisions)
		{
			var result = new List<Changeset>();
			while (changesetRevisions.Any())
			{
				var toRetrieve = changesetRevisions.Take(100).ToArray();
				changesetRevisions = changesetRevisions.Skip(100).ToArray();

				var queryOver = (Database as IDatabaseNH)
							  .QueryOver<Changeset>()
							  .WhereRestrictionOn(c => c.VCSRevision)
							  .IsIn(toRetrieve);
				var simpleChangesets = queryOver
							   .UnderlyingCriteria
							   .SetTimeout(120) // timeout of 2 minutes
							   .List<Changeset>()
							   .Where(c => c.Repository == repository)
							   .ToList();
				result.AddRange(simpleChangesets);
			}
			return result;
		}

		public void ClearRepositoryChangesetCacheRevisions(Guid repositoryId)
		{
			var session = Database as IDatabaseNH;
			// The HQL bulk update names the entity by its full type name and writes straight to
			// the table, so session objects that are already loaded keep their old values.
			const string query = "UPDATE " + _fullNameOfChangesetObject + " SET cacherevision = null, ordernumber = 0 WHERE repositoryId = :repoId";
			session.CreateQuery(query).SetParameter("repoId", repositoryId).ExecuteUpdate();
			session.SaveChanges();
		}

		#endregion

		#region Constants/Variables

		/// <summary>
		/// This must match the mapped class's full name, or the HQL entity lookup fails.
		/// </summary>
		private const string _fullNameOfChangesetObject = "Continua.Modules.Builds.Repositories.Changesets.Changeset";

		#endregion
	}
}
