/*
 * Adds a non-null runorder integer to builds_buildreportdef, and existing rows take the default 1.
 */
using FluentMigrator;

namespace Continua.Migrations;

[Migration(72)]
public class Continua_1_0072 : Migration
{
    public override void Up()
    {
        this.Alter.Table("builds_buildreportdef").AddColumn("runorder").AsInt32().WithDefaultValue(1).NotNullable();
    }

    public override void Down()
    {
    }
}
