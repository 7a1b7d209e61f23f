/*
 * Adds a nullable cloneid GUID column to builds_buildeventhandler, and existing rows hold NULL
 * there.
 */
using FluentMigrator;

namespace Continua.Migrations;

[Migration(73)]
public class Continua_1_0073 : Migration
{
    public override void Up()
    {
        this.Alter.Table("builds_buildeventhandler").AddColumn("cloneid").AsGuid().Nullable();
    }

    public override void Down()
    {
    }
}
