/*
 * Migration 89 turns builds_agent.propertieshash from migration 85's integer into a nullable
 * string of up to 128 characters.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(89)]
    public class Continua_1_0089 : Migration
    {
        public override void Up()
        {
            // Dropping first discards old values and lets the add below succeed either way.
            if (Schema.Table("builds_agent").Column("propertieshash").Exists())
            {
                Delete.Column("propertieshash").FromTable("builds_agent");
            }

            Alter.Table("builds_agent").AddColumn("propertieshash").AsString(128).Nullable();
        }

        public override void Down()
        {
        }
    }
}
