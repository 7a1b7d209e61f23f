/*
 * Maps a build configuration and the graph it owns: statistics, variable namespace, prompts,
 * conditions, triggers, report definitions, versions and repository links. The cascade settings
 * decide which children are saved and deleted with it. The project and the linked repositories are
 * referenced but never cascaded. Inverse collections leave ConfigurationId to the child rows, so
 * each child must have its configuration set before a flush.
 */
using Continua.Core.Entities;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using Continua.Shared.Variables;
using FluentNHibernate.Mapping;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Branches;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class ConfigurationMapping : ClassMap<Configuration>
	{
		public ConfigurationMapping()
		{
			Cache.ReadWrite().IncludeNonLazy();

			Table(Database.TableNames.EscapeTableName("builds_configuration"));

			Id(x => x.Id).GeneratedBy.GuidComb();

			Map(x => x.Name).Length(128).Not.Nullable();
			// Name and its lower-case copy are both required and capped at 128 characters. Nothing
			// here keeps them in step.
			Map(x => x.NameLower).Length(128).Not.Nullable();
			Map(x => x.NameSortCode).Length(256);
			Map(x => x.Description);
			Map(x => x.VersionFormat).Length(128).Nullable();
			Map(x => x.NextBuildNumber).Nullable();
			Map(x => x.Archived).Not.Nullable();
			Map(x => x.Enabled).Not.Nullable();
			Map(x => x.EnableQueueBuildButton).Not.Nullable();
			Map(x => x.DefaultForceRepositoryCheck).Not.Nullable();
			// The property name differs from its column, so the column is named explicitly.
			Map(x => x.DefaultAccumulateChanges).Column("AccumulateChangesWhileCheckingConditions").Not.Nullable();
			Map(x => x.DecrementBuildNumberOnDiscard).Not.Nullable();
			Map(x => x.DailyBuildNumberResetNumber).Not.Nullable();
			Map(x => x.DefaultChangesetAssociation).Not.Nullable();
			Map(x => x.EnableQuickStartBuildButton).Not.Nullable();
			Map(x => x.EnableRequeueBuildButton).Not.Nullable();

			// Statistics and the variable namespace are required and are saved and deleted
			// together with the configuration.
			References(x => x.Statistics).Column("StatisticsId").Not.Nullable().Cascade.All();
			References(x => x.Project).Column("ProjectId").Not.Nullable().Cascade.None();
			References(x => x.VariableNamespace).Column("VariableNamespaceId").Cascade.All().Not.Nullable();

			// This collection is not inverse, so NHibernate writes the configuration id from the
			// collection side. The key column can never be null.
			HasMany(x => x.VariablePrompts).Table("builds_variableprompt").KeyColumn("configurationid").Not.KeyNullable().Cascade.AllDeleteOrphan();
			// The join table only links configurations to existing repositories. With no cascade,
			// repositories must be saved on their own, and the link collection is cached as well.
			HasManyToMany(x => x.Repositories).Table(Database.TableNames.EscapeTableName(BuildConstants.Database.TableNames.ConfigurationRepository)).Cascade.None().Cache.ReadWrite().IncludeNonLazy();
			// Branch mappings and default branches are inverse, so each entry sets its own
			// ConfigurationId. Entries removed from the collection are deleted.
			HasMany(x => x.RepositoryBranchMappings).Table(Database.TableNames.EscapeTableName(BuildConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage)).Inverse().KeyColumn("ConfigurationId").Not.KeyNullable().Cascade.AllDeleteOrphan();
			HasMany(x => x.DefaultRepositoryBranches).Table(Database.TableNames.EscapeTableName(BuildConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch)).Inverse().KeyColumn("ConfigurationId").Not.KeyNullable().Cascade.AllDeleteOrphan();

			// The latest version is fetched with a join in the same query as the configuration.
			References(x => x.Latest).Fetch.Join().Column("LatestConfigurationVersionId");
			// Versions cascade without orphan deletion, so removing a version from the collection
			// leaves its row in place.
			HasMany(x => x.Versions).Inverse().KeyColumn("ConfigurationId").Not.KeyNullable().Cascade.All();
			HasMany(x => x.Triggers).Table("builds_configurationtrigger").Inverse().KeyColumn("ConfigurationId").Not.KeyNullable().Cascade.AllDeleteOrphan();

			// Unlike the collections around it, conditions are not inverse, so the collection side
			// writes their ConfigurationId.
			HasMany(x => x.Conditions).Table("builds_configurationcondition").KeyColumn("ConfigurationId").Not.KeyNullable().Cascade.AllDeleteOrphan();
			HasMany(x => x.BuildReportDefinitions).Table("builds_buildreportdef").Inverse().KeyColumn("ConfigurationId").Not.KeyNullable().Cascade.AllDeleteOrphan();
		}
	}
}
