/*
 * Creates the stage definition promote condition table, where each row holds a left value, an
 * operator, an optional right value and the id of the stage definition it belongs to, and links
 * that id to the stage definition table through a named foreign key.
 */
using FluentMigrator;
using Builds = Continua.Modules.Builds.Common.BuildConstants.Database;

using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;


namespace Continua.Migrations
{
    [Migration(28)]
    public class Continua_1_0028 : Migration
    {
        public override void Up()
        {

            Create.Table(Builds.TableNames.StageDefinitionPromoteConditionDbTableName)
                .WithColumn("leftvalue").AsString(1024).NotNullable()
                .WithColumn("operator").AsString(256).NotNullable()
                .WithColumn("rightvalue").AsString(1024).Nullable()
                .WithColumn("stagedefinitionid").AsGuid().NotNullable()
                .ForeignKey();


                // ForeignKeyNamer builds the constraint name from the two table names; each
                // stagedefinitionid must then match an existing id in the stage definition table.
                Create.ForeignKey(Database.TableNames.ForeignKeyNamer(Builds.TableNames.StageDefinitionPromoteConditionDbTableName, Builds.TableNames.StageDefinitionDbTableName))
                .FromTable(Builds.TableNames.StageDefinitionPromoteConditionDbTableName)
                .ForeignColumn("stagedefinitionid")
                .ToTable(Builds.TableNames.StageDefinitionDbTableName)
                .PrimaryColumn("id");
        }


        public override void Down()
        {
        }
    }
}
