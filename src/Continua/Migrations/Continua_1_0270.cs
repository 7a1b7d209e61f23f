/*
 * Replaces the agent's propertieshash column with a propertiescollected boolean that defaults to
 * false. It also adds a nullable collectorid to agent and server property rows.
 */
using System;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(270, "Add collectorid to property tables and change agent propertieshash to propertiescollected boolean")]
    public class Continua_1_0270 : Migration
    {
        public override void Up()
        {
            // The column is dropped only if present, so Up also runs on schemas that never had it.
            if (Schema.Table("builds_agent").Column("propertieshash").Exists())
            {
                Delete.Column("propertieshash").FromTable("builds_agent");
            }
            Alter.Table("builds_agent").AddColumn("propertiescollected").AsBoolean().WithDefaultValue(false);
            // Nullable, so existing property rows need no collector value.
            Alter.Table("builds_agentproperty").AddColumn("collectorid").AsGuid().Nullable();
            Alter.Table("core_serverproperty").AddColumn("collectorid").AsGuid().Nullable();
        }

        public override void Down()
        {
        }
    }
}
