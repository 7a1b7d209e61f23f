/*
 * Maps CachedRepository to the escaped builds_agentcachedrepository table, holding a repository id
 * and its source checkout location under comb Guid ids, with read-write caching that also includes
 * lazy properties.
 */
using Continua.Modules.Builds.Agents;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class CachedRepositoryMap : ClassMap<CachedRepository>
    {
        public CachedRepositoryMap()
        {
            Table(Database.TableNames.EscapeTableName("builds_agentcachedrepository"));
            Cache.ReadWrite().IncludeAll();
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.RepositoryId);
            Map(x => x.SourceCheckoutLocation);
        }
    }
}
