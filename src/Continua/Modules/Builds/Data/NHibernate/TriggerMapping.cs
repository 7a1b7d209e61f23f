/*
 * Maps Trigger onto builds_trigger, covering its settings, its TriggerData row, a set of
 * TriggerVariable entities and its left-operator-right conditions stored as components. Saving a
 * trigger cascades to its data, variables and conditions. The configuration is only referenced,
 * never saved through the trigger.
 */
using System.Linq;
using FluentNHibernate.Mapping;
using Continua.Modules.Builds.Triggers;
using Continua.Shared.Constants.Database;
using Continua.Core.Entities;
using Continua.Shared.Expressions;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class TriggerMapping : ClassMap<Trigger>
    {
        public TriggerMapping()
        {
            Table(TableNames.EscapeTableName("builds_trigger"));            
            Cache.ReadWrite().IncludeNonLazy();

            Id(x => x.Id).GeneratedBy.GuidComb();

            Map(x => x.Name).Length(128);
            Map(x => x.Description).Length(256);
            Map(x => x.Priority);
            Map(x => x.Enabled);
            Map(x => x.Archived).Not.Nullable();            
            Map(x => x.ForceRepositoryCheck).Not.Nullable();
            Map(x => x.AccumulateChangesets).Not.Nullable();
            Map(x => x.OverrideRepositoryBranchMappings).Not.Nullable();
            // Repository branches are kept as a single string of up to 10240 characters in the
            // repobranches column.
            Map(x => x.RepoBranchesStored).Column("repobranches").Length(10240);

            References(x => x.Configuration).Cascade.None().Not.Nullable();            
            // Data is fetched together with the trigger and saved or deleted with it. Because
            // TriggerData ids come from a database identity, its row is inserted before the
            // trigger row that points to it.
            References(x => x.Data).Not.Nullable().Not.LazyLoad().Cascade.All();            

            // AllDeleteOrphan deletes a TriggerVariable row once it leaves this collection.
            // Not.KeyNullable means triggerid is always written on insert.
            HasMany(x => x.TriggerVariables).Table("builds_triggervariable").KeyColumn("triggerid").Not.KeyNullable()
                .Cascade.AllDeleteOrphan();

            // Conditions exist only as rows of builds_triggercondition tied to this trigger.
            // LeftValue must be present, while RightValue may be null.
            HasMany(x => x.TriggerConditions).Table("builds_triggercondition").Cascade.AllDeleteOrphan()
                .Component(c =>
                               {
                                   c.Map(x => x.Left).Column("LeftValue").Length(1024).Not.Nullable();
                                   c.Map(x => x.Operator).Not.Nullable();
                                   c.Map(x => x.Right).Column("RightValue").Length(1024).Nullable();
                               });
        }
    }
}
