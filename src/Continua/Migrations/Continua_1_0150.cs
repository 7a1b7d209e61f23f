/*
 * Migration 150 creates builds_buildeventhandlercondition, in which each row holds a left value,
 * an operator and an optional right value for one build event handler. The table, its foreign key
 * and its index are created only when the table is missing, so a rerun changes nothing.
 */
using FluentMigrator;
using System;
using System.Linq;

namespace Continua.Migrations
{
    [Migration(150, "Add build event handler conditions")]
    public class Continua_1_0150 : Migration
    {
        public override void Up()
        {
            if (!Schema.Table("builds_buildeventhandlercondition").Exists())
            {
                Create.Table("builds_buildeventhandlercondition").WithColumn("leftvalue").AsString(1024).NotNullable().WithColumn("operator").AsString(256).NotNullable().WithColumn("rightvalue").AsString(1024).Nullable().WithColumn("buildeventhandlerid").AsGuid().NotNullable().ForeignKey();
                Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_buildeventhandlercondition", "builds_buildeventhandler")).FromTable("builds_buildeventhandlercondition").ForeignColumn("buildeventhandlerid").ToTable("builds_buildeventhandler").PrimaryColumn("id");
                // This index is on buildeventhandlerid, the column that the foreign key joins on.
                Create.Index().OnTable("builds_buildeventhandlercondition").OnColumn("buildeventhandlerid").Ascending();
            }
        }

        public override void Down()
        {

        }
    }
}
