/*
 * Maps AgentFault to the escaped builds_agentfault table with read-write caching, comb Guid ids
 * and a required message.
 */
using Continua.Modules.Builds.Agents;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class AgentFaultMap : ClassMap<AgentFault>
    {
        public AgentFaultMap()
        {
            Table(Database.TableNames.EscapeTableName("builds_agentfault"));
            Cache.ReadWrite().IncludeNonLazy();
            Id(x => x.Id).GeneratedBy.GuidComb();

            Map(x => x.Message).Not.Nullable();
            // Not.Insert keeps the agent column out of INSERT statements, so saving a new fault
            // writes no agent link.
            References(x => x.Agent).Cascade.None().Not.Insert();
        }
    }
}
