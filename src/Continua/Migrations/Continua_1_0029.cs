/*
 * Widens the actions column of the stage definition table to 10485760 characters (10 × 1024 ×
 * 1024) and lets it hold null.
 */
using FluentMigrator;
using Builds = Continua.Modules.Builds.Common.BuildConstants.Database;
using Continua.Shared.Constants;

namespace Continua.Migrations
{
    [Migration(29)]
    public class Continua_1_0029 : Migration
    {
        public override void Up()
        {
            Alter.Column("actions").OnTable(Builds.TableNames.StageDefinitionDbTableName).AsString(10485760).Nullable();
        }

        public override void Down()
        {
        }
    }
}
