/*
 * Migration 152 widens builds_build.status_message to a nullable string of up to 10240 characters.
 */
using FluentMigrator;
using System;

namespace Continua.Migrations
{
    [Migration(152, "Increase size of build status message field.")]
    public class Continua_1_0152 : Migration
    {
        public override void Up()
        {
            // This step has no existence check, so the alter runs every time Up runs.
            Alter.Column("status_message")
                .OnTable("builds_build")
                .AsString(10240)
                .Nullable();
        }

        public override void Down()
        {

        }
    }
}
