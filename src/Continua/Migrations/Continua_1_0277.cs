/*
 * Adds an indexed headrevision string to builds_repositorybranch and a branchhead flag to
 * builds_buildchangeset. Each is added only when missing, so Up also works on databases that
 * already have either column.
 */
using Continua.Shared.Constants.Database;
using System;
using System.Linq;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(277, "Add headrevision column to repository branch table and branchhead column to build changeset table")]
    public class Continua_1_0277 : Migration
    {
        public override void Up()
        {
            if (!Schema.Table("builds_repositorybranch").Column("headrevision").Exists())
            {
                Create.Column("headrevision").OnTable("builds_repositorybranch").AsString(128).Nullable();
                // Creating the index inside the same check avoids creating it again when the
                // column already exists.
                Create.Index().OnTable("builds_repositorybranch").OnColumn("headrevision").Ascending();
            }

            if (!Schema.Table("builds_buildchangeset").Column("branchhead").Exists())
            {
                // NOT NULL with default false, so existing changeset rows get false.
                Create.Column("branchhead").OnTable("builds_buildchangeset").AsBoolean().NotNullable().WithDefaultValue(false);
            }
        }

        public override void Down()
        {
        }
    }
}
