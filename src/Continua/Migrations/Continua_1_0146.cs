/*
 * Migration 146 adds a displayorder column to builds_variableprompt, but only when that column is
 * missing.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(146, "Add display order to variable prompt table")]
    public class Continua_1_0146 : Migration
    {
        public override void Up()
        {
            if (!Schema.Table("builds_variableprompt").Column("displayorder").Exists())
            {
                // The default of 1 fills rows that already exist, so the not-null column can be
                // added to a table that has data.
                Create.Column("displayorder").OnTable("builds_variableprompt").AsInt32().NotNullable().WithDefaultValue(1);
            }
        }

        public override void Down()
        {

        }
    }
}
