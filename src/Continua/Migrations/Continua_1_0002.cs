/*
 * Adds a nullable exclude-patterns string of up to 10240 characters to builds_repository and a
 * nullable agent name to builds_stage, as migration version 2.
 */
using System;
using FluentMigrator;
namespace Continua.Migrations
{
    [Migration(2L)]
    public class Continua_1_0002 : Migration
    {
        public override void Up()
        {
            base.Create.Column("excludepatterns").OnTable("builds_repository").AsString(10240).Nullable();
            base.Create.Column("agentname").OnTable("builds_stage").AsString(256).Nullable();
        }
        public override void Down()
        {
            // Rollback drops both columns and the data they hold.
            base.Delete.Column("excludepatterns").FromTable("builds_repository");
            base.Delete.Column("agentname").FromTable("builds_stage");
        }
    }
}
