/*
 * Adds a nullable 64-bit previousduration column to the build stage table, so existing stage rows
 * get null.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;
namespace Continua.Migrations
{
    [Migration(11)]
    public class Continua_1_0011 : Migration
    {
        public override void Up()
        {
            Create.Column("previousduration").OnTable(TableNames.BuildStage).AsInt64().Nullable();
        }

        public override void Down()
        {
        }
    }
}
