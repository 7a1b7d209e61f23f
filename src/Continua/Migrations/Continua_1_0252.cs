/*
 * FluentMigrator schema step 252 adds a nullable description column, up to 1024 characters, to two
 * property tables.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(252, "Add description to server and agent properties")]
    public class Continua_1_0252 : Migration
    {
        public override void Up()
        {
            //Add column that stores description
            Alter.Table("core_serverproperty").AddColumn("description").AsString(1024).Nullable();
            Alter.Table("builds_agentproperty").AddColumn("description").AsString(1024).Nullable();
        }

        /// <summary>
        /// Down is empty, so rolling back leaves both columns in place.
        /// </summary>
        public override void Down()
        {
            //Don't implement down migration
        }
    }
}
