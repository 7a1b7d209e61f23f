/*
 * When builds_build still has requeuedbuildid, renames it to startedfrombuildid. The
 * self-referencing foreign key is dropped before the rename and recreated afterwards.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(276, "Rename requeuedbuildid field on build table to startedfrombuildid to reflect additional use with build completed triggers")]
    public class Continua_1_0276 : Migration
    {
        public override void Up()
        {
            if (Schema.Table("builds_build").Column("requeuedbuildid").Exists())
            {
                // The key is dropped first because it is bound to the column being renamed. It is
                // recreated under the same generated name on startedfrombuildid.
                Delete.ForeignKey(TableNames.ForeignKeyNamer("builds_build", "builds_build")).OnTable("builds_build");
                Rename.Column("requeuedbuildid").OnTable("builds_build").To("startedfrombuildid");
                Create.ForeignKey(TableNames.ForeignKeyNamer("builds_build", "builds_build")).FromTable("builds_build").ForeignColumn("startedfrombuildid").ToTable("builds_build").PrimaryColumn("id");
            }
        }

        public override void Down()
        {
        }
    }
}
