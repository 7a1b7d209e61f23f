/*
 * Adds a non-null isbranchdeletion flag to builds_changeset only if it is missing, and existing
 * changesets take false.
 */
using FluentMigrator;

namespace Continua.Migrations;

[Migration(81)]
public class Continua_1_0081 : Migration
{
    public override void Up()
    {
        if (!Schema.Table("builds_changeset").Column("isbranchdeletion").Exists())
        {
            this.Create.Column("isbranchdeletion").OnTable("builds_changeset").AsBoolean()
                .NotNullable().WithDefaultValue(false);
        }
    }

    public override void Down()
    {
    }
}
