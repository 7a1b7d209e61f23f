/*
 * Maps the agent Authorization entity to the escaped builds_agentauthorization table with
 * read-write second-level caching, comb Guid ids, the date stored through UtcDateTimeType, and an
 * optional user reference that cascades no saves or deletes.
 */
using Continua.Modules.Builds.Agents;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

using FluentNHibernate.Mapping;

using NHibernate.Type;

using System;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class AgentAuthorizationMap : ClassMap<Authorization>
    {
        public AgentAuthorizationMap()
        {
            Table(Database.TableNames.EscapeTableName("builds_agentauthorization"));
            Cache.ReadWrite().IncludeNonLazy();
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.Date).CustomType<UtcDateTimeType>();
            References(x => x.User).Nullable().Cascade.None();
        }
    }
}
