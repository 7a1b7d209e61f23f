/*
 * Maps a trigger's bookkeeping to builds_triggerdata: when it last triggered, executed and was
 * modified, and a count since modification. It also stores a plug-in string in the Plugin column.
 */
using Continua.Modules.Builds.Triggers;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class TriggerDataMapping : ClassMap<TriggerData>
    {
        public TriggerDataMapping()
        {
            Table(TableNames.EscapeTableName("builds_triggerdata"));
            Cache.ReadWrite().IncludeNonLazy();

            // With Identity the database assigns the id, so NHibernate must insert the row as soon
            // as it is saved in order to learn it.
            Id(x => x.Id).GeneratedBy.Identity();

            Map(x => x.LastTriggered).CustomType<global::NHibernate.Type.UtcDateTimeType>();
            Map(x => x.LastExecuted).CustomType<global::NHibernate.Type.UtcDateTimeType>();
            Map(x => x.LastModified).CustomType<global::NHibernate.Type.UtcDateTimeType>();
            Map(x => x.TriggeredSinceModification);

            // 10485760 is 10 × 1024 × 1024, allowing up to 10 MiB worth of characters.
            Map(x => x.PlugInString).Column("Plugin").Length(10485760);
        }
    }
}
