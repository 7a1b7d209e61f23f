/*
 * Moves per-build event handler state out of builds_buildeventhandlerdata into a table keyed by
 * build and handler. Up drops the old state column and creates builds_buildeventhandlerbuilddata
 * with an identity key. It links buildid to builds_build and buildeventhandlerid to
 * builds_buildeventhandler, and adds a unique index on the pair.
 */
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentMigrator;

namespace Continua.Migrations;

[Migration(71)]
public class Continua_1_0071 : Migration
{
    public override void Up()
    {
        this.Delete.Column("buildeventstate").FromTable("builds_buildeventhandlerdata");
        
        // When no value is given, a new row's state starts as the two-character string {}, and the
        // column holds at most 10240 characters.
        this.Create.Table("builds_buildeventhandlerbuilddata")
            .WithColumn("id").AsInt32().PrimaryKey().Identity()
            .WithColumn("buildid").AsInt32()
            .WithColumn("buildeventhandlerid").AsGuid()
            .WithColumn("buildeventstate").AsString(10240).WithDefaultValue("{}");

        this.Create.ForeignKey(
                Database.TableNames.ForeignKeyNamer("builds_buildeventhandlerbuilddata", "builds_build"))
            .FromTable(
                "builds_buildeventhandlerbuilddata").ForeignColumn("buildid").ToTable("builds_build")
            .PrimaryColumn("id");

        this.Create.ForeignKey(
                Database.TableNames.ForeignKeyNamer("builds_buildeventhandlerbuilddata",
                    "builds_buildeventhandler"))
            .FromTable(
                "builds_buildeventhandlerbuilddata").ForeignColumn("buildeventhandlerid").ToTable("builds_buildeventhandler")
            .PrimaryColumn("id");

        // The unique index allows at most one state row for each build and handler pair, so a
        // second insert for the same pair fails.
        this.Create.Index().OnTable("builds_buildeventhandlerbuilddata").OnColumn("buildid").Ascending()
            .OnColumn("buildeventhandlerid").Ascending().WithOptions().Unique();
    }

    public override void Down()
    {
    }
}
