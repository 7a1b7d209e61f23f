/*
 * Adds a non-nullable boolean forcerepositorycheck column to the triggers table, with a default of
 * true, so existing trigger rows receive true.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;
namespace Continua.Migrations
{
    [Migration(10)]
    public class Continua_1_0010 : Migration
    {
        public override void Up()
        {
            Create.Column("forcerepositorycheck").OnTable(TableNames.Trigger).AsBoolean().WithDefaultValue(true).NotNullable();
        }

        public override void Down()
        {
        }
    }
}
