/*
 * Fluent NHibernate mappings for a three-level tree: a shared resource owns its items, and each
 * item owns its per-agent quota rows, each level in its own table with a GuidComb key. The child
 * tables hold the foreign keys (SharedResourceId, SharedResourceItemId), and the parent
 * collections are inverse, so each child's parent reference must be set before the child is saved.
 * Saving or deleting a parent cascades down the tree, and a child removed from its parent's
 * collection is deleted as an orphan.
 */
using Continua.SharedResources;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Maps shared resources, their items and the per-agent quotas of agent-scoped items. Each
    /// level owns the next; the lock counts on items and quotas are not stored.
    /// </summary>
    internal class SharedResourceMap : ClassMap<SharedResource>
    {
        public SharedResourceMap()
        {
            Table(Database.TableNames.EscapeTableName("core_sharedresource"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.Namespace).Not.Nullable();
            Map(x => x.Name).Not.Nullable();
            Map(x => x.Type).Not.Nullable();
            Map(x => x.ForAgent).Not.Nullable();
            Map(x => x.AllowAutomaticLabelCreation).Not.Nullable();
            Map(x => x.AllowBuildCompletedTriggersToExceededQuota).Not.Nullable();
            // Inverse means the key column is written from each item's SharedResource reference
            // and not from this collection, so adding an item here without setting that reference
            // leaves the non-null column empty.
            HasMany(x => x.Items).KeyColumn("SharedResourceId").Inverse().Cascade.AllDeleteOrphan();
        }
    }

    internal class SharedResourceItemMap : ClassMap<SharedResourceItem>
    {
        public SharedResourceItemMap()
        {
            Table(Database.TableNames.EscapeTableName("core_sharedresourceitem"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.Label).Nullable();
            Map(x => x.Quota).Not.Nullable();
            Map(x => x.ForAgent).Not.Nullable();
            // Cascade.None makes cascades run only downward: saving or deleting an item never
            // saves or deletes its resource.
            References(x => x.SharedResource).Column("SharedResourceId").Not.Nullable().Cascade.None();
            HasMany(x => x.Quotas).KeyColumn("SharedResourceItemId").Inverse().Cascade.AllDeleteOrphan();
        }
    }

    internal class SharedResourceItemQuotaMap : ClassMap<SharedResourceItemQuota>
    {
        public SharedResourceItemQuotaMap()
        {
            Table(Database.TableNames.EscapeTableName("core_sharedresourceitemquota"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.Quota).Not.Nullable();
            Map(x => x.AgentId).Not.Nullable();
            // AgentHostName may be null, while AgentId and AgentPort are required for each quota
            // row.
            Map(x => x.AgentHostName).Nullable();
            Map(x => x.AgentPort).Not.Nullable();
            References(x => x.SharedResourceItem).Column("SharedResourceItemId").Not.Nullable().Cascade.None();
        }
    }
}
