/*
 * Maps access control lists onto tables: a list row holds its securable's id, each entry row
 * points at its list and at one security entity, and an entry's permission assignments and roles
 * live in two link tables. Entries are saved and deleted with their list, while security entities
 * and roles are only referenced.
 */
using Continua.Common.Membership;
using Continua.Core.Entities;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Maps the access control list of a securable; the list owns its entries, and each entry its
    /// permission assignments and role links.
    /// </summary>
    internal class AccessControlListMap : ClassMap<AccessControlList>
    {
        public AccessControlListMap()
        {
            Table(Database.TableNames.EscapeTableName("core_accesscontrollist"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.SecurableId).Not.Nullable();
            // An entry dropped from Entries is deleted as an orphan, and the non-nullable key has
            // the list id written in the entry's own insert.
            HasMany(x => x.Entries).KeyColumn("AccessControlListId").Not.KeyNullable().Cascade.AllDeleteOrphan();
        }
    }

    internal class AccessControlListEntryMap : ClassMap<AccessControlListEntry>
    {
        public AccessControlListEntryMap()
        {
            Table(Database.TableNames.EscapeTableName("core_accesscontrollistentry"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            References(x => x.Entity).Column("SecurityEntityId").Not.Nullable().Cascade.None();
            // The assignment type is stored by name.
            HasMany(x => x.Permissions).Table(Database.TableNames.AccessControlListEntryPermission).KeyColumn("AccessControlListEntryId").Not.KeyNullable()
                .Component(c =>
                {
                    c.Map(p => p.Permission).Not.Nullable();
                    c.Map(p => p.AssignmentType).CustomType<global::NHibernate.Type.EnumStringType<AssignmentType>>().Not.Nullable();
                });
            // With Cascade.None, roles must already be saved, and only the link rows change with
            // the entry.
            HasManyToMany(x => x.Roles).Table(Database.TableNames.AccessControlListEntryRole).ParentKeyColumn("AccessControlListEntryId").ChildKeyColumn("RoleId").Cascade.None();
        }
    }
}
