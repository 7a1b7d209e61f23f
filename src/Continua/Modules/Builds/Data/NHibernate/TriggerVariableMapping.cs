/*
 * Maps TriggerVariable as a name/value entity with a GUID id in builds_triggervariable, the same
 * table that TriggerMapping's variable collection fills through the triggerid key column.
 */
using Continua.Modules.Builds.Triggers;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class TriggerVariableMapping : ClassMap<TriggerVariable>
    {
        public TriggerVariableMapping()
        {
            Table(TableNames.EscapeTableName("builds_triggervariable"));            
            Cache.ReadWrite().IncludeNonLazy();

            Id(x => x.Id).GeneratedBy.GuidComb();

            Map(x => x.Name).Not.Nullable();
            Map(x => x.Value);            
        }
    }
}
