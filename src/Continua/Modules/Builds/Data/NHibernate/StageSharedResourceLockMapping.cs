/*
 * Maps stage shared resource locks into the table that the stage definition's SharedResourceLocks
 * collection points at, with read-write second-level caching. It mirrors the
 * configuration-condition lock mapping except that each lock belongs to a stage definition.
 */
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using Continua.SharedResources;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
  internal class StageSharedResourceLockMapping : ClassMap<StageSharedResourceLock>
  {
    public StageSharedResourceLockMapping()
    {
      Table(Database.TableNames.EscapeTableName("builds_stagedefinitionsharedresourcelock"));
      Cache.ReadWrite().IncludeNonLazy();

      Id(x => x.Id).GeneratedBy.GuidComb();
      Map(x => x.Operation).Not.Nullable();
      Map(x => x.LockType).Nullable();
      Map(x => x.NumberRequired).Not.Nullable();
      References(x => x.SharedResourceItem).Nullable().Cascade.None();
      // Required because the stage's inverse collection leaves linking to this side.
      References(x => x.StageDefinition).Not.Nullable().Cascade.None();
      Map(x => x.Expression).Nullable();
      References(x => x.SharedResource).Nullable().Cascade.None();
    }
  }
}
