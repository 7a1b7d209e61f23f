/*
 * Adds a nullable collected value column, up to 10,485,760 characters, to both the server property
 * table and the agent property table; existing rows get NULL.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    using global::Continua.Modules.Builds.Common;

    [Migration(103, "Added collected value to server and agent properties")]
    public class Continua_1_0103 : Migration
    {
        public override void Up()
        {
            // The server property table is named by a literal here, while the agent table name
            // comes from BuildConstants.
            Alter.Table("core_serverproperty")
                .AddColumn(BuildConstants.Database.PropertyColumns.CollectedValue)
                .AsString(10485760)
                .Nullable();

            Alter.Table(BuildConstants.Database.TableNames.AgentProperty)
                .AddColumn(BuildConstants.Database.PropertyColumns.CollectedValue)
                .AsString(10485760)
                .Nullable();
        }

        public override void Down()
        {
        }
    }
}
