/*
 * Maps configuration-condition shared resource locks to their table through FluentNHibernate, with
 * read-write second-level caching. Each lock must belong to a ConfigurationCondition, while
 * SharedResource, SharedResourceItem, LockType and Expression may be left null.
 */
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using Continua.SharedResources;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
  internal class ConfigurationSharedResourceLockMapping : ClassMap<ConfigurationSharedResourceLock>
  {
    public ConfigurationSharedResourceLockMapping()
    {
      Table(Database.TableNames.EscapeTableName("builds_configurationconditionsharedresourcelock"));
      Cache.ReadWrite().IncludeNonLazy();

      Id(x => x.Id).GeneratedBy.GuidComb();
      Map(x => x.Operation).Not.Nullable();
      Map(x => x.LockType).Nullable();
      Map(x => x.NumberRequired).Not.Nullable();
      // Cascade.None means saving or deleting a lock never saves or deletes the referenced item,
      // condition or resource, so each must already be persisted.
      References(x => x.SharedResourceItem).Nullable().Cascade.None();
      References(x => x.ConfigurationCondition).Not.Nullable().Cascade.None();
      Map(x => x.Expression).Nullable();
      References(x => x.SharedResource).Nullable().Cascade.None();
    }
  }
}
