   /*
    * Maps ChangesetTag to its escaped table with a read-write cache and GuidComb ids. Its
    * Changeset reference is the foreign key behind the inverse Tags collection on Changeset.
    */
   using NHibernate.Type;
using FluentNHibernate.Mapping;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Modules.Builds.Data.NHibernate
{
	class ChangesetTagMapping : ClassMap<ChangesetTag>
	{
		public ChangesetTagMapping()
		{
			Table(Database.TableNames.EscapeTableName(BuildConstants.Database.TableNames.ChangesetTag));
			Cache.ReadWrite().IncludeNonLazy();
			Id(x => x.Id).GeneratedBy.GuidComb();
			Map(x => x.Name);
			Map(x => x.Modified).CustomType<UtcDateTimeType>();
			Map(x => x.TaggerName).Length(256);
			Map(x => x.TaggerEmail).Length(256);
			Map(x => x.Message).Length(10485760);
			References(x => x.Changeset);
		}
	}
}
