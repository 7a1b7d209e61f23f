   /*
    * Maps RepositoryBranch to its escaped table with a read-write cache and HiLo ids from the
    * core_nh_hilo row keyed 'RepositoryBranch'. Path and display name use the shared standard
    * column names, and the build and commit dates are stored as UTC. RepositoriesData also updates
    * lastbuilddate and deletes these rows with raw SQL, keyed by repository and path.
    */
   using NHibernate.Type;
using FluentNHibernate.Mapping;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Modules.Builds.Data.NHibernate
{
	class RepositoryBranchMapping : ClassMap<RepositoryBranch>
	{
		public RepositoryBranchMapping()
		{
			Table(Database.TableNames.EscapeTableName(BuildConstants.Database.TableNames.RepositoryBranch));
			Cache.ReadWrite().IncludeNonLazy();
			Id(x => x.Id).GeneratedBy.HiLo("core_nh_hilo", "nexthi", "10", "tablekey = 'RepositoryBranch'");
			Map(x => x.Path).Column(BuildConstants.Database.DBStandardColumns.Path).Length(1024);
			Map(x => x.DisplayNameStored).Column(BuildConstants.Database.DBStandardColumns.DisplayName).Length(1024).Nullable();
			References(x => x.Repository).Not.Nullable();
			Map(x => x.IsDeletedOrClosed);
			Map(x => x.IsActive);
			Map(x => x.LastBuildDate).Nullable().CustomType<UtcDateTimeType>();
			Map(x => x.LastCommitDate).Nullable().CustomType<UtcDateTimeType>();


			Map(x => x.HeadRevision).Nullable();
		}
	}
}
