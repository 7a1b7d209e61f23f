/*
 * Migration 151 adds an integer counted column to builds_build, with a default of 0, when the
 * column is missing.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(151, "Add counted field to build")]
    public class Continua_1_0151 : Migration
    {
        public override void Up()
        {
            if (!Schema.Table("builds_build").Column("counted").Exists())
            {
                Create.Column("counted").OnTable("builds_build").AsInt32().WithDefaultValue(0);
            }
        }

        /// <summary>
        /// Down does nothing, so the column stays after a rollback.
        /// </summary>
        public override void Down()
        {

        }
    }
}
