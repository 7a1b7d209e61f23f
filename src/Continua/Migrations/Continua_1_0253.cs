/*
 * Schema step 253 creates a table of named rows, each with an integer primary key.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(253, "Add table for listing deleted tables")]
    public class Continua_1_0253 : Migration
    {
        public override void Up()
        {
            Create.Table("core_deletedtables").WithIntPrimaryKeyColumn().WithNameColumn();
            // The unique index makes the database reject a second row with the same name.
            Create.Index("deletedtablesnameunique").OnTable("core_deletedtables").OnColumn("name").Ascending().WithOptions().Unique();
        }

        public override void Down()
        {
            //Don't implement down migration
        }
    }
}
