/*
 * Adds text state columns of up to 10 * 1024 = 10240 characters to repository data and to
 * changesets, each defaulting to an empty string.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(17)]
    public class Continua_1_0017 : Migration
    {
        public override void Up()
        {
            Create.Column("repositorystate")
                .OnTable(TableNames.RepositoryData)
                .AsString(10 * 1024)
                .WithDefaultValue("");

            Create.Column("changesetstate")
               .OnTable(TableNames.Changeset)
               .AsString(10 * 1024)
               .WithDefaultValue("");          
        }

        public override void Down()
        {
        }
    }
}
