   /*
    * Maps RepositoryData to builds_repositorydata with database identity ids and, unlike the other
    * mappings here, no second-level cache. It holds the last changeset's id, revision and branch,
    * the check and update times as UTC, the plugin text in the Plugin column, and serialized state
    * up to length 10240.
    */
   using NHibernate.Type;
using FluentNHibernate.Mapping;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Modules.Builds.Data.NHibernate
{
	class RepositoryDataMapping : ClassMap<RepositoryData>
	{
		public RepositoryDataMapping()
		{
			Table(Database.TableNames.EscapeTableName("builds_repositorydata"));
			Id(x => x.Id).GeneratedBy.Identity();
			Map(x => x.LatestCachedUpdate).Nullable().CustomType<UtcDateTimeType>();
			Map(x => x.LastChecked).Nullable().CustomType<UtcDateTimeType>();
			Map(x => x.LastChangeSetDateTime).Nullable().CustomType<UtcDateTimeType>();
			Map(x => x.LastChangeSetID).Not.Nullable();
			Map(x => x.LastChangeSetRevision).Length(256).Nullable();
			Map(x => x.LastChangeSetBranch).Length(1024).Nullable();
			Map(x => x.PlugInString).Column("Plugin").Length(10485760);

			Map(x => x.RepositoryStateStored, "repositorystate").Nullable().Length(10240);
		}
	}
}
