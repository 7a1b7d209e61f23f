/*
 * Migration 23 adds a branchdisplayname string column to builds_buildrepository; rolling it back
 * leaves the column in place.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(23)]
    public class Continua_1_0023 : Migration
    {
        public override void Up()
        {
            // Inserts that omit this column store an empty string rather than null.
            Create.Column("branchdisplayname").OnTable("builds_buildrepository").AsString(1024).Nullable().WithDefaultValue("");
        }

        public override void Down()
        {
            // No down-migration currently supported for branch name column
        }
    }
}
