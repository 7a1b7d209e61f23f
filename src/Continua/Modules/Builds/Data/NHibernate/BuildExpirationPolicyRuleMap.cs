/*
 * Maps one rule of a build cleanup policy: an expiry count and type, minimum and maximum build
 * counts, and cleanup options. Nullable project, configuration and overridden-rule ids are stored
 * as plain columns.
 */
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class BuildExpirationPolicyRuleMap : ClassMap<BuildCleanupPolicyRule>
	{
		public BuildExpirationPolicyRuleMap()
		{
			Table(Shared.Constants.Database.TableNames.EscapeTableName("builds_expirationpolicyrule"));
			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.GuidComb();
			// No nullability is set for Enabled, unlike the other rule fields.
			Map(x => x.Enabled);
			Map(x => x.ExpiryCount)
				.Column("ExpiryCount")
				.Not.Nullable();
			Map(x => x.ExpiryType)
				.Column("ExpiryType")
				.Not.Nullable();
			Map(x => x.MaximumBuilds)
				.Column("MaximumBuilds")
				.Not.Nullable();
			Map(x => x.MinimumBuilds)
				.Column("MinimumBuilds")
				.Not.Nullable();
			Map(x => x.LastModified)
				.Column("LastModified")
				.Nullable().CustomType<UtcDateTimeType>();
			// CleanupOptions is stored in a column named Options.
			Map(x => x.CleanupOptions)
				.Column("Options")
				.Not.Nullable();
			Map(x => x.ProjectId).Nullable();
			Map(x => x.ConfigurationId).Nullable();
			// A rule may point to another rule it overrides. The id is stored as a plain nullable
			// column with no mapped reference.
			Map(x => x.OverridesPolicyRuleId).Nullable();
		}
	}
}
