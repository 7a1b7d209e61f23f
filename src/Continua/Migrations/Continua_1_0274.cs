/*
 * Adds a NOT NULL dailybuildnumberresetnumber integer to projects and configurations. The default
 * of -1 gives existing rows a value, so the NOT NULL column can be added.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(274, "Add dailybuildnumberresetnumber fields to configuration and project tables")]
    public class Continua_1_0274 : Migration
    {
        public override void Up()
        {
            Alter.Table("core_project").AddColumn("dailybuildnumberresetnumber").AsInt32().NotNullable().WithDefaultValue(-1);
            Alter.Table("builds_configuration").AddColumn("dailybuildnumberresetnumber").AsInt32().NotNullable().WithDefaultValue(-1);
        }

        public override void Down()
        {
        }
    }
}
