/*
 * Adds a nullable GUID column, stageeditid, to the stage definition table; existing rows get NULL,
 * and Down leaves the column in place.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(44)]
    public class Continua_1_0044 : Migration
    {
        public override void Up()
        {
            Alter
                .Table(Shared.Constants.Database.TableNames.StageDefinition)
                .AddColumn("stageeditid")
                .AsGuid()
                .Nullable();
        }

        public override void Down()
        {
        }
    }
}
