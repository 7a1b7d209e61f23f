/*
 * Gives core_securityentity three permission flags, adds a row there for each role id, then sets
 * the flags of the entities listed in SystemDefinedEntities.SystemEntityPermissions. Each column
 * is created only if it is absent, so Up also runs against a table that already has some of them.
 * The insert comes after the columns exist, so new rows take the defaults: not system-defined,
 * editable and deletable.
 */
using Continua.Core.Entities;
using FluentMigrator;

namespace Continua.Migrations;

[Migration(74)]
public class Continua_1_0074 : Migration
{
    public override void Up()
    {
        if (!Schema.Table("core_securityentity").Column("issystemdefined")
                .Exists())
        {
            this.Create.Column("issystemdefined").OnTable("core_securityentity").AsBoolean()
                .WithDefaultValue(false).NotNullable();
        }

        if (!Schema.Table("core_securityentity").Column("iseditable")
                .Exists())
        {
            this.Create.Column("iseditable").OnTable("core_securityentity").AsBoolean()
                .WithDefaultValue(true).NotNullable();
        }

        if (!Schema.Table("core_securityentity").Column("isdeletable")
                .Exists())
        {
            this.Create.Column("isdeletable").OnTable("core_securityentity").AsBoolean()
                .WithDefaultValue(true).NotNullable();
        }

        // The braces hold string literals, so the statement reads INSERT INTO core_securityentity
        // (id) SELECT DISTINCT id FROM core_role, and DISTINCT keeps a repeated role id from being
        // inserted twice.
        Execute.Sql(
            $"INSERT INTO {"core_securityentity"} (id) SELECT DISTINCT id FROM {"core_role"}");

        foreach (var systemEntityPermission in SystemDefinedEntities.SystemEntityPermissions)
        {
            // An entry whose id matches no row updates nothing, and the three flags are set
            // together for each matching id.
            Update.Table("core_securityentity")
                .Set(
                    new
                    {
                        issystemdefined = systemEntityPermission.IsSystemDefined,
                        iseditable = systemEntityPermission.IsEditable,
                        isdeletable = systemEntityPermission.IsDeletable
                    })
                .Where(new { id = systemEntityPermission.Id });
        }
    }

    public override void Down()
    {
        if (Schema.Table("core_securityentity").Column("issystemdefined").Exists())
        {
            this.Delete.Column("issystemdefined").FromTable("core_securityentity");
        }

        if (Schema.Table("core_securityentity").Column("iseditable").Exists())
        {
            this.Delete.Column("iseditable").FromTable("core_securityentity");
        }

        if (Schema.Table("core_securityentity").Column("isdeletable").Exists())
        {
            this.Delete.Column("isdeletable").FromTable("core_securityentity");
        }
    }
}
