/*
 * Migration 85 adds an integer propertieshash column, defaulting to 0, to builds_agent, and a
 * nullable allrequirements string of up to 10240 characters to builds_stagedefinition.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using FluentMigrator;
using FluentMigrator.Builders.Alter.Table;
using FluentMigrator.Builders.Create.Table;

namespace Continua.Migrations
{
    [Migration(85)]
    public class Continua_1_0085 : Migration
    {
        public override void Up()
        {
            // Each add is skipped if the column already exists.
            if (!Schema.Table("builds_agent").Column("propertieshash").Exists())
            {
                Alter.Table("builds_agent").AddColumn("propertieshash").AsInt32().WithDefaultValue(0);
            }

            if (!Schema.Table("builds_stagedefinition").Column("allrequirements").Exists())
            {
                Create.Column("allrequirements").OnTable("builds_stagedefinition").AsString(10240).Nullable();
            }
        }

        /// <summary>
        /// Down does nothing, so rollback keeps both columns.
        /// </summary>
        public override void Down()
        {
        }
    }
}
