/*
 * Migration 147 adds a nullable revision string of up to 256 characters to builds_buildrepository,
 * unless the column already exists.
 */
using FluentMigrator;
using System;

namespace Continua.Migrations
{
    [Migration(147, "Add revision field to build repository table")]
    public class Continua_1_0147 : Migration
    {
        public override void Up()
        {
            if (!Schema.Table("builds_buildrepository").Column("revision").Exists())
            {
                Create.Column("revision").OnTable("builds_buildrepository").AsString(256).Nullable();
            }
        }

        /// <summary>
        /// Down is empty, so a rollback keeps the column.
        /// </summary>
        public override void Down()
        {

        }
    }
}
