/*
 * Widens the stacktrace and messages columns of the unit test table to 10485760 characters and
 * makes both not nullable.
 */
using FluentMigrator;
using Builds = Continua.Modules.Builds.Common.BuildConstants.Database;
using Continua.Shared.Constants;
namespace Continua.Migrations
{
    [Migration(30)]
    public class Continua_1_0030 : Migration
    {
        public override void Up()
        {       
            // The NOT NULL part fails if any existing row holds null in the column.
            Alter.Column("stacktrace").OnTable(Builds.TableNames.UnitTestDbTableName).AsString(10485760).NotNullable();
            Alter.Column("messages").OnTable(Builds.TableNames.UnitTestDbTableName).AsString(10485760).NotNullable();
        }

        public override void Down()
        {
        }
    }
}
