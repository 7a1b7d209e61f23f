/*
 * Records which repository triggered a build: builds_build gets a nullable triggeringrepositoryid
 * with a foreign key to builds_repository.id.
 */
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentMigrator;

namespace Continua.Migrations;

[Migration(79)]
public class Continua_1_0079 : Migration
{
    public override void Up()
    {
        // The column is nullable, so existing builds keep NULL and still satisfy the new foreign
        // key.
        this.Alter.Table("builds_build").AddColumn("triggeringrepositoryid").AsGuid().Nullable();

        this.Create.ForeignKey(Database.TableNames.ForeignKeyNamer("builds_build", "builds_repository"))
            .FromTable("builds_build").ForeignColumn("triggeringrepositoryid").ToTable("builds_repository")
            .PrimaryColumn("id");
    }

    public override void Down()
    {
    }
}
