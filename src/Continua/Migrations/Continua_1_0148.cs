/*
 * Migration 148 lets a build row point at another build through a nullable requeuedbuildid column,
 * which is added only when missing.
 */
using FluentMigrator;
using System;

namespace Continua.Migrations
{
    [Migration(148, "Add RequeuedBuild field to build table")]
    public class Continua_1_0148 : Migration
    {
        public override void Up()
        {
            if (!Schema.Table("builds_build").Column("requeuedbuildid").Exists())
            {
                Create.Column("requeuedbuildid").OnTable("builds_build").AsInt32().Nullable().ForeignKey();
                // Both ends of this key are builds_build, so its self-referencing name is made
                // from that table twice.
                Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_build", "builds_build")).FromTable("builds_build").ForeignColumn("requeuedbuildid").ToTable("builds_build").PrimaryColumn("id");
            }
        }

        public override void Down()
        {

        }
    }
}
