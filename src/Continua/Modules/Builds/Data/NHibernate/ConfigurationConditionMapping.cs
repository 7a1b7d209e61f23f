/*
 * Maps ConfigurationCondition to its table with Fluent NHibernate. Expressions are stored as value
 * components in a child table, and shared resource locks are stored as owned child entities.
 */
using Continua.Modules.Builds;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class ConfigurationConditionMapping : ClassMap<ConfigurationCondition>
	{
		#region Constructors/Destructors

		/// <summary>
		/// Constructor
		/// </summary>
		public ConfigurationConditionMapping()
		{
			Table(TableNames.EscapeTableName("builds_configurationcondition"));
			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.GuidComb();
			Map(x => x.Behaviour).Not.Nullable();
			Map(x => x.AppliedTo).Not.Nullable();
			Map(x => x.ExpressionLogic).Not.Nullable();
			// Expressions have no identity of their own, so removing one from the collection
			// deletes its row. Left is required and Right is optional, and each allows up to 10240
			// characters.
			HasMany(x => x.Expressions)
				.Table("builds_configurationconditionexpression")
				.Cascade.AllDeleteOrphan()
				.Component(c =>
				{
					c.Map(x => x.Left).Column("LeftValue").Length(10240).Not.Nullable();
					c.Map(x => x.Operator).Not.Nullable();
					c.Map(x => x.Right).Column("RightValue").Length(10240).Nullable();
				});
			Map(x => x.Type);
			Map(x => x.HoldSharedResourceLocksWhileWaitingPromotion);
			Map(x => x.CleanupBuildOnDiscard);
			// Inverse means the lock side writes the non-null configurationconditionid. Each lock
			// must therefore point at its condition before it is saved.
			HasMany(x => x.SharedResourceLocks)
				.Table("builds_configurationconditionsharedresourcelock")
				.KeyColumn("configurationconditionid")
				.Not.KeyNullable()
				.Inverse()
				.Cascade.AllDeleteOrphan();
			Map(x => x.Enabled);
		}
		#endregion
	}
}
