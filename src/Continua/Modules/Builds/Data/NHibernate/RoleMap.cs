/*
 * Maps roles onto core_role and keeps each role's permissions as plain values in the role
 * permission table, with one row per permission keyed by RoleId.
 */
using Continua.Core.Entities;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Maps the roles that access control list entries assign.
    /// </summary>
    internal class RoleMap : ClassMap<Role>
    {
        public RoleMap()
        {
            Table(Database.TableNames.EscapeTableName("core_role"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.Name).Not.Nullable();
            HasMany(x => x.Permissions).Table(Database.TableNames.RolePermission).KeyColumn("RoleId").Not.KeyNullable().Element("Permission");
        }
    }
}
