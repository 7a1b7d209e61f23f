/*
 * Adds a non-null boolean required column to builds_variableprompt, and skips creating it when the
 * column already exists, so running Up again does not fail.
 */
using FluentMigrator;
using Continua.Core.Entities;

using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Migrations
{
    [Migration(155, "Add required to variable prompt table")]
    public class Continua_1_0155 : Migration
    {
        public override void Up()
        {
            if (!Schema.Table("builds_variableprompt").Column("required").Exists())
            {
                // The false default fills every existing prompt row, which the NOT NULL rule needs
                // when the table already holds rows.
                Create
                    .Column("required")
                    .OnTable("builds_variableprompt")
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
