/*
 * Maps Stage onto builds_stage, storing its state, UTC start and finish times, agent and requeue
 * data, and links to the owning build, its definition and neighbouring stages. Named metric values
 * go into builds_stagemetric. Stages use the read-write second-level cache, so later sessions can
 * see changes through the cache.
 */
using Continua.Core.Entities;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Metrics;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using System;
using System.Linq;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Mapping for <see cref="Stage"/>.
    /// </summary>
    internal class StageMapping : ClassMap<Stage>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public StageMapping()
        {
            Table(TableNames.EscapeTableName("builds_stage"));

            Cache.ReadWrite().IncludeNonLazy();

            // GuidComb has NHibernate create the key in memory before the insert. A time-ordered
            // part of the GUID keeps new rows near the end of the index.
            Id(x => x.Id).Column("id").GeneratedBy.GuidComb();
            Map(x => x.Name).Column("name").Not.Nullable().Length(128);
            Map(x => x.State);                          
            // UtcDateTimeType reads values back with DateTimeKind.Utc, so the values stored should
            // already be UTC.
            Map(x => x.Started).Nullable().CustomType<global::NHibernate.Type.UtcDateTimeType>();
            Map(x => x.Finished).Nullable().CustomType<global::NHibernate.Type.UtcDateTimeType>();
            Map(x => x.HasWarnings).Nullable();
            References(x => x.PromotedBy).Column("PromotedByUserId").Nullable();
            Map(x => x.AgentName).Length(256).Nullable();
            Map(x => x.PreviousDuration).Nullable();

            // Metrics are value components with no id of their own. They live in
            // builds_stagemetric under the stage's id, are sorted by Category in SQL, and are
            // saved and deleted with the stage. Not.KeyNullable lets stageid go straight into each
            // INSERT.
            HasMany(x => x.Metrics).Table("builds_stagemetric").OrderBy("Category").KeyColumn("stageid").Not.KeyNullable().Cascade.All()
                .Component(x =>
                {
                    x.Map(m => m.Category).Length(128).Not.Nullable();
                    x.Map(m => m.Name).Length(128).Not.Nullable();
                    x.Map(m => m.Value).Not.Nullable();
                    x.Map(m => m.Type).Not.Nullable();
                });

            References(x => x.Build).Not.Nullable().Cascade.None();
            References(x => x.StageDefinition).Cascade.None().Not.Nullable();
            // Next and Previous link stages into a chain in both directions. Cascade.None means
            // saving a stage never saves its neighbours, so they must already be persisted.
            References(x => x.Next).Column("NextStageId").Cascade.None().Nullable();
            References(x => x.Previous).Column("PreviousStageId").Cascade.None().Nullable();
            // NotFound.Ignore turns a ReservedAgent id with no matching row into null instead of
            // an exception on load.
            References(x => x.ReservedAgent).NotFound.Ignore().Column("ReservedAgent").Cascade.None().Nullable();
            References(x => x.RequeuedBy).Column("RequeuedByUserId").Nullable();
            Map(x => x.RequeueCount).Not.Nullable();
            Map(x => x.WorkspaceChangesMessage).Nullable().Length(10240);
        }
    }
}
