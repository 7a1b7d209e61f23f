/*
 * Maps the time windows in which a repository is disabled, with read-write second-level caching;
 * each window row must reference its repository.
 */
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
  internal class RepositoryDisabledTimeMapping : ClassMap<RepositoryDisabledTime>
  {
    public RepositoryDisabledTimeMapping()
    {
      Table(Database.TableNames.EscapeTableName("builds_repositorydisabledtime"));
      this.Cache.ReadWrite().IncludeNonLazy();

      Id(x => x.Id).GeneratedBy.GuidComb();
      // UtcDateTimeType loads both bounds marked as DateTimeKind.Utc.
      Map(x => x.FromTime).Not.Nullable().CustomType<UtcDateTimeType>();
      Map(x => x.ToTime).Not.Nullable().CustomType<UtcDateTimeType>();
      // The column name is given explicitly in lowercase.
      Map(x => x.DisabledDays).Column("disableddays").Nullable();
      References(x => x.Repository).Not.Nullable();
    }
  }
}
