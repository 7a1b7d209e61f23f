/*
 * Maps a configuration's default branch setting for one repository, keyed by plain configuration
 * and repository ids.
 */
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories.Branches;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class ConfigurationRepositoryDefaultBranchMapping : ClassMap<ConfigurationRepositoryDefaultBranch>
	{
		public ConfigurationRepositoryDefaultBranchMapping()
		{
			Table(Database.TableNames.EscapeTableName(BuildConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch));
			Cache.ReadWrite().IncludeNonLazy();

			// Ids come from a hi/lo generator using the nexthi column of core_nh_hilo, on the row
			// whose tablekey is this entity's name. Blocks sized by 100 are reserved, so most
			// inserts need no id round trip.
			Id(x => x.Id).GeneratedBy.HiLo("core_nh_hilo", "nexthi", "100", "tablekey = 'ConfigurationRepositoryDefaultBranch'");
			Map(x => x.ConfigurationId).Not.Nullable().Column("configurationid");
			Map(x => x.RepositoryId).Not.Nullable().Column("repositoryid");
			// The default branch may be absent and is never cascaded.
			References(x => x.DefaultBranch).Column("repositorybranchid").Nullable().Cascade.None();
			Map(x => x.AutoMatchBranchesToTriggeringBranch).Not.Nullable();
			Map(x => x.DefaultBranchExpression).Nullable();
		}
	}
}
