/*
 * Maps a registered build agent to its table, along with its network and capability flags, its
 * authorization and three child collections. Hostname carries a unique constraint, so one row
 * stands for each host. Faults and cached repositories are separate entities keyed by AgentId,
 * while conditions are value components kept in their own table.
 */
using Continua.Modules.Builds.Agents;
using Continua.Shared.Expressions;
using FluentNHibernate.Mapping;
using NHibernate.Type;
using Expression = Continua.Shared.Expressions.Expression;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class RegisteredAgentMap : ClassMap<RegisteredAgent>
	{
		public RegisteredAgentMap()
		{
			Table(Shared.Constants.Database.TableNames.EscapeTableName("builds_agent"));
			Id(x => x.Id).GeneratedBy.GuidComb();

			Map(x => x.Address).Length(128).Not.Nullable();
			Map(x => x.Hostname).Length(256).Not.Nullable().Unique();
			Map(x => x.Port);
			Map(x => x.Version).Not.Nullable().Length(128);
			Map(x => x.LastActive).CustomType<UtcDateTimeType>();
			Map(x => x.SSHAvailable).Not.Nullable();
			Map(x => x.UNCAvailable).Not.Nullable();
			Map(x => x.ForceSSH).Not.Nullable();
			Map(x => x.ConditionsEnabled).Not.Nullable();
			Map(x => x.PropertiesCollected);
			// ConcurrentStageLimit is stored in a column named MaxConcurrentStages.
			Map(x => x.ConcurrentStageLimit).Column("MaxConcurrentStages");

			// Cascade.All means saving or deleting an agent also saves or deletes its
			// authorization record.
			References(x => x.Authorization)
				.Column("AgentAuthorizationId")
				.Nullable()
				.Cascade.All();

			// AllDeleteOrphan deletes a fault row once it is removed from the Faults collection.
			HasMany(x => x.Faults)
				.KeyColumn("AgentId")
				.Not.KeyNullable()
				.Cascade.AllDeleteOrphan();

			// With Cascade.All but no orphan delete, removing a cached repository from the
			// collection does not delete its row.
			HasMany(x => x.CachedRepositories)
				.KeyColumn("AgentId")
				.Not.KeyNullable()
				.Cascade.All();

			// Conditions have no identity of their own, and each one is a Left, Operator and Right
			// row owned by the agent.
			HasMany(x => x.Conditions)
				.Table("builds_agentcondition")
				.Cascade.AllDeleteOrphan()
				.KeyColumn("AgentId")
				.Component(c =>
				{
					c.Map(x => x.Left).Column("LeftValue").Length(10240).Not.Nullable();
					c.Map(x => x.Operator).Not.Nullable();
					// Only the right-hand value may be null.
					c.Map(x => x.Right).Column("RightValue").Length(10240).Nullable();
				});
		}
	}
}
