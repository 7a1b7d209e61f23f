/*
 * Adds three non-null integer columns to builds_stagedefinition, one each for the skip, promote
 * and gate condition sets. Each column is created only if it is absent.
 */
using FluentMigrator;
using Continua.Core.Entities;

using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Migrations
{
    [Migration(156, "Add and/or logic options to stage conditions")]
    public class Continua_1_0156 : Migration
    {
        public override void Up()
        {
            // The one variable is reassigned before each block, so each existence check and the
            // create under it always use the same column name.
            var columnName = "skipconditionslogic";
            if (!Schema.Table("builds_stagedefinition").Column(columnName).Exists())
            {
                // Existing stage definition rows take the default 0. The column is non-null, so
                // this default is what lets the create succeed on a table that already has rows.
                Create
                    .Column(columnName)
                    .OnTable("builds_stagedefinition")
                    .AsInt32()
                    .NotNullable()
                    .WithDefaultValue(0);
            }
            
            columnName = "promoteconditionslogic";
            if (!Schema.Table("builds_stagedefinition").Column(columnName).Exists())
            {
                Create
                    .Column(columnName)
                    .OnTable("builds_stagedefinition")
                    .AsInt32()
                    .NotNullable()
                    .WithDefaultValue(0);
            }
            
            columnName = "gateconditionslogic";
            if (!Schema.Table("builds_stagedefinition").Column(columnName).Exists())
            {
                Create
                    .Column(columnName)
                    .OnTable("builds_stagedefinition")
                    .AsInt32()
                    .NotNullable()
                    .WithDefaultValue(0);
            }
        }

        public override void Down()
        {
        }
    }
}
