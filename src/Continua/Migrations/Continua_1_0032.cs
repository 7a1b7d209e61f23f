/*
 * Adds the integer column whentocleanupagentworkspace to the expiration policy table.
 */
using FluentMigrator;
using Builds = Continua.Modules.Builds.Common.BuildConstants.Database;
using Enums = Continua.Modules.Builds.Enums;

namespace Continua.Migrations
{
    [Migration(32)]
    public class Continua_1_0032 : Migration
    {
        public override void Up()
        {
            // The default fills in existing rows, which lets a NOT NULL column be added. It stores
            // the integer value of AfterBuild, so that number has to keep its meaning.
            Create
               .Column("whentocleanupagentworkspace")
               .OnTable(Builds.TableNames.ExpirationPolicyDbTableName)
               .AsInt32()
               .WithDefaultValue((int)Enums.CleanupAgentWorkspaceWhen.AfterBuild).NotNullable();
        }

        public override void Down()
        {
        }
    }
}
