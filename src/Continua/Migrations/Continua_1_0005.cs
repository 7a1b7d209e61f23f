/*
 * Migration 5 adds a non-null disabled flag to repositories and creates a
 * builds_repositorydisabledtime table of from/to time ranges with a disableddays column, each
 * range tied to one repository.
 */
using FluentMigrator;
using Continua.Shared.Constants;

namespace Continua.Migrations
{
    [Migration(5)]
    public class Continua_1_0005 : Migration
    {
        public override void Up()
        {
            // Because the column is non-null, the default of false is what fills the rows that
            // already exist.
            Create.Column("disabled")
                .OnTable("builds_repository")
                .AsBoolean()
                .WithDefaultValue(false)
                .NotNullable();
            Create.Table("builds_repositorydisabledtime")
                .WithGuidPrimaryKeyColumn()
                .WithColumn("fromtime").AsDateTime().NotNullable()
                .WithColumn("totime").AsDateTime().NotNullable()
                .WithEnumColumn("disableddays")
                .WithColumn("repositoryid").AsGuid().NotNullable().ForeignKey();
            // This named constraint links repositoryid to builds_repository.id, so every time
            // range must belong to an existing repository.
            Create
                .ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_repositorydisabledtime", "builds_repository"))
                .FromTable("builds_repositorydisabledtime")
                .ForeignColumn("repositoryid")
                .ToTable("builds_repository")
                .PrimaryColumn("id");
        }
        public override void Down()
        {
        }
    }
}
