/*
 * Maps a build cleanup policy to its table, holding when it last ran, the hour to run and the
 * agent workspace cleanup option. A nullable project or configuration id scopes the policy.
 */
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class BuildExpirationPolicyMap : ClassMap<BuildCleanupPolicy>
	{
		public BuildExpirationPolicyMap()
		{
			Table(Shared.Constants.Database.TableNames.EscapeTableName("builds_expirationpolicy"));
			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.GuidComb();
			Map(x => x.LastExecuted)
				.Column("LastExecuted")
				.Nullable().CustomType<UtcDateTimeType>();
			Map(x => x.LastModified)
				.Column("LastModified")
				.Nullable().CustomType<UtcDateTimeType>();
			// The property and its column have different names, and queries in SQL must use
			// WhenToCleanupAgentWorkspace.
			Map(x => x.OnBuildCompleteCleanupOptions)
				.Column("WhenToCleanupAgentWorkspace")
				.Not.Nullable();
			Map(x => x.HourToExecute).Nullable();
			// Both ids are plain nullable columns, not references, so NHibernate enforces no link
			// to a project or configuration.
			Map(x => x.ProjectId).Nullable();
			Map(x => x.ConfigurationId).Nullable();
		}
	}
}
