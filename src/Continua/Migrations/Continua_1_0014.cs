/*
 * Adds three boolean columns to the agents table, uncavailable, sshavailable and forcessh, each
 * created with a default value of false.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;
namespace Continua.Migrations
{
    [Migration(14)]
    public class Continua_1_0014 : Migration
    {
        public override void Up()
        {
            Create.Column("uncavailable").OnTable(TableNames.Agent).AsBoolean().WithDefaultValue(false);
            Create.Column("sshavailable").OnTable(TableNames.Agent).AsBoolean().WithDefaultValue(false);
            Create.Column("forcessh").OnTable(TableNames.Agent).AsBoolean().WithDefaultValue(false);
        }

        public override void Down()
        {
        }
    }
}
