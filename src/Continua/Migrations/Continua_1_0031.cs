/*
 * Widens the plugin column to 10485760 characters and makes it not nullable on four tables:
 * repository data, trigger data, core property collector and core publisher.
 */
using FluentMigrator;
using Builds = Continua.Modules.Builds.Common.BuildConstants.Database;
using Continua.Shared.Constants;
namespace Continua.Migrations
{
    [Migration(31)]
    public class Continua_1_0031 : Migration
    {
        public override void Up()
        {
            // Each table is altered by its own call, and an existing null plugin value makes that
            // table's alter fail.
            Alter.Column("plugin").OnTable(Builds.TableNames.RepositoryDataDbTableName).AsString(10485760).NotNullable();
            Alter.Column("plugin").OnTable(Builds.TableNames.TriggerDataDbTableName).AsString(10485760).NotNullable();
            Alter.Column("plugin").OnTable(CoreTableNames.CorePropertyCollector).AsString(10485760).NotNullable();
            Alter.Column("plugin").OnTable(CoreTableNames.CorePublisher).AsString(10485760).NotNullable();
        }

        public override void Down()
        {
        }
    }
}
