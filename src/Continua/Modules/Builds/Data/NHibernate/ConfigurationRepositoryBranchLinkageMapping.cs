   /*
    * Maps a configuration's link between a triggering repository branch and another branch, and
    * all three references are required. Ids come in HiLo blocks from the shared core_nh_hilo
    * table, on the row whose tablekey is 'ConfigurationRepositoryBranchLinkage', with a max lo of
    * 10.
    */
   using FluentNHibernate.Mapping;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Modules.Builds.Data.NHibernate
{
	class ConfigurationRepositoryBranchLinkageMapping : ClassMap<RepositoryBranchLinkage>
	{
		public ConfigurationRepositoryBranchLinkageMapping()
		{
			Table(Database.TableNames.EscapeTableName(BuildConstants.Database.TableNames.ConfigurationRepositoryBranchLinkage));
			Cache.ReadWrite().IncludeNonLazy();
			Id(x => x.Id).GeneratedBy.HiLo("core_nh_hilo", "nexthi", "10", "tablekey = 'ConfigurationRepositoryBranchLinkage'");
			References(x => x.TriggeringRepositoryBranch).Not.Nullable();
			References(x => x.OtherRepositoryBranch).Not.Nullable();
			References(x => x.Configuration).Not.Nullable();
		}
	}
}
