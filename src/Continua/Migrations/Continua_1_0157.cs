/*
 * Adds a non-null boolean haswarnings column to builds_stage when it is missing, giving every
 * existing stage the value false.
 */
using FluentMigrator;
using Continua.Core.Entities;

using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Migrations
{
    [Migration(157, "Add haswarnings to stage table")]
    public class Continua_1_0157 : Migration
    {
        public override void Up()
        {
            // Checking first lets Up run against a schema that already has the column without
            // raising a duplicate-column error.
            if (!Schema.Table("builds_stage").Column("haswarnings").Exists())
            {
                Create
                    .Column("haswarnings")
                    .OnTable("builds_stage")
                    .AsBoolean()
                    .NotNullable()
                    .WithDefaultValue(false);
            }
        }

        public override void Down()
        {
        }
    }
}
