/*
 * Adds a boolean accumulatechanges column to the build table and the configuration condition
 * table. Down is empty, so rolling back leaves both columns in place.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(42)]
    public class Continua_1_0042 : Migration
    {
        public override void Up()
        {
            // The default gives every existing row false, so no separate update is needed.
            Alter
                .Table(Shared.Constants.Database.TableNames.Build)
                .AddColumn("accumulatechanges")
                .AsBoolean()
                .WithDefaultValue(false);

            Alter
                .Table(Shared.Constants.Database.TableNames.ConfigurationCondition)
                .AddColumn("accumulatechanges")
                .AsBoolean()
                .WithDefaultValue(false);
        }

        public override void Down()
        {
        }
    }
}
