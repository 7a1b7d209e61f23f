/*
 * Finds configuration and stage shared-resource locks by item id, loads non-archived
 * configurations in batches, and bulk-updates cleanup policies' last-executed time. Every query
 * runs on the NHibernate session obtained by casting Database to IDatabaseNH.
 */
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Shared.Data;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.Data.NHibernate
{
	public class ConfigurationData : NHibernateData
	{
		#region Fields

		/// <summary>
		/// This is used as the HQL entity name, so it must equal the mapped class's full name.
		/// </summary>
		string _fullNameOfBuildCleanupPolicyObject = "Continua.Modules.Builds.BuildCleanupPolicy";

		#endregion

		#region Constructors/Destructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="database">Database connection to user</param>
		public ConfigurationData(IDatabase database) : base(database) { }

		#endregion

		#region Methods

		/// <summary>
		/// A detached subquery projects the ids of SharedResourceItems in the given list. Locks are
		/// returned when their SharedResourceItem is in that set.
		/// </summary>
		public IList<ConfigurationSharedResourceLock> GetConfigurationSharedResourceLocks(List<Guid> sharedResourceItemIds)
		{
			var sharedResourceItemCriteria = DetachedCriteria.For<Continua.SharedResources.SharedResourceItem>()
				.SetProjection(Projections.Property<Continua.SharedResources.SharedResourceItem>(s => s.Id))
				.Add(Restrictions.In("Id", sharedResourceItemIds.ToArray<Guid>()));

			return (Database as IDatabaseNH).CreateCriteria<ConfigurationSharedResourceLock>("sharedresourcelock")
				.Add(Subqueries.PropertyIn("sharedresourcelock.SharedResourceItem", sharedResourceItemCriteria))
				.List<ConfigurationSharedResourceLock>();
		}

		/// <summary>
		/// This has the same shape as the configuration-lock query, with only the lock type
		/// changed, so a change to one probably belongs in both.
		/// </summary>
		public IList<StageSharedResourceLock> GetStageSharedResourceLocks(List<Guid> sharedResourceItemIds)
		{
			var sharedResourceItemCriteria = DetachedCriteria.For<Continua.SharedResources.SharedResourceItem>()
				.SetProjection(Projections.Property<Continua.SharedResources.SharedResourceItem>(s => s.Id))
				.Add(Restrictions.In("Id", sharedResourceItemIds.ToArray<Guid>()));

			return (Database as IDatabaseNH).CreateCriteria<StageSharedResourceLock>("sharedresourcelock")
				.Add(Subqueries.PropertyIn("sharedresourcelock.SharedResourceItem", sharedResourceItemCriteria))
				.List<StageSharedResourceLock>();
		}

		/// <summary>
		/// Loads in batches of 300 ids; 650 ids run as batches of 300, 300 and 50. Archived
		/// configurations are excluded, so the result can hold fewer items than the ids passed in.
		/// </summary>
		public IList<Configuration> GetConfigurationsInList(IEnumerable<Guid> configurationIds)
		{
			var result = new List<Configuration>();
			while (configurationIds.Count() > 0)
			{
				var toRetrieve = configurationIds.Take(300).ToArray();
				// ToArray materialises what remains. Each loop then counts and takes from a plain
				// array instead of a growing chain of deferred Skip calls.
				configurationIds = configurationIds.Skip(300).ToArray();

				var queryOver = (Database as IDatabaseNH)
							  .QueryOver<Configuration>()
							  .Where(c => !c.Archived)
							  .WhereRestrictionOn(c => c.Id)
							  .IsIn(toRetrieve);
				result.AddRange(queryOver.List());
			}
			return result;
		}

		/// <summary>
		/// Updates all the policies in the list to have the same last-executed time, returning the number of policies updated
		/// </summary>
		/// <param name="policyIds">List of policies to update</param>
		/// <param name="lastExecuted">Time to update to</param>
		/// <returns>Number of policies updated</returns>
		public int UpdateLastExecutedForPolicyList(List<Guid> policyIds, DateTime lastExecuted)
		{
			// Returning early with zero avoids running an update that has an empty IN list.
			if (policyIds.Count < 1)
				return 0;

			var session = Database as IDatabaseNH;
			var query = "UPDATE " + _fullNameOfBuildCleanupPolicyObject + " p SET p.LastExecuted = :lastExecuted WHERE p.Id IN (:policyIds)";
			// The time is converted to UTC before binding. ExecuteUpdate returns the number of
			// rows changed, and that number is the method's result.
			return session.CreateQuery(query).SetDateTime("lastExecuted", lastExecuted.ToUniversalTime()).SetParameterList("policyIds", policyIds).ExecuteUpdate();
		}

		#endregion
	}
}
