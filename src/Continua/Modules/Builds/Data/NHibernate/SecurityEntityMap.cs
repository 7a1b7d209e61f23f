/*
 * Maps users and groups as table-per-subclass children of one security entity. The shared row in
 * core_securityentity holds the id and the group memberships, and the user or group row reuses
 * that id as its key. Saving a user or group therefore writes one row to each of the two tables.
 */
using Continua.Core.Entities;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Maps users and groups, joined to their common security entity row by id. The system-defined
    /// flags of that row keep their column defaults.
    /// </summary>
    internal class SecurityEntityMap : ClassMap<SecurityEntity>
    {
        public SecurityEntityMap()
        {
            Table(Database.TableNames.EscapeTableName("core_securityentity"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            // With Cascade.None, groups must already be saved, and only the membership link rows
            // are written.
            HasManyToMany(x => x.Groups).Table(Database.TableNames.SecurityEntityGroup).ParentKeyColumn("SecurityEntityId").ChildKeyColumn("GroupId").Cascade.None();
        }
    }

    internal class UserMap : SubclassMap<User>
    {
        public UserMap()
        {
            Table(Database.TableNames.EscapeTableName(Database.TableNames.User));
            // The Id column both keys the user row and refers to its security entity row.
            KeyColumn("Id");
            Map(x => x.UserName).Not.Nullable();
            Map(x => x.FirstName).Not.Nullable();
            Map(x => x.LastName).Not.Nullable();
            Map(x => x.Email).Not.Nullable();
            Map(x => x.Password);
            Map(x => x.Enabled).Not.Nullable();
            Map(x => x.Archived).Not.Nullable();
        }
    }

    internal class GroupMap : SubclassMap<Group>
    {
        public GroupMap()
        {
            Table(Database.TableNames.EscapeTableName("core_group"));
            KeyColumn("Id");
            Map(x => x.Name).Not.Nullable();
        }
    }
}
