/*
 * Changes builds_repository so changeset exclusions and path filters live in separate columns. The
 * old excludepatterns column is renamed, and two nullable pattern columns and a checkoutfiles flag
 * are added. Each step checks the live schema first, so Up can be replayed on a partly migrated
 * database.
 */
using System;
using FluentMigrator;
using Continua.Core.Entities;

using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Migrations
{
    [Migration(160, "Add pathexcludepatterns and pathincludepatterns to repository table - renaming excludepatterns to changesetexcludepatterns")]
    public class Continua_1_0160 : Migration
    {
        public override void Up()
        {
            // Renaming keeps the stored exclusion patterns. Once the column is renamed, the old
            // name no longer exists and this step is skipped.
            if (Schema.Table("builds_repository").Column("excludepatterns").Exists())
            {
                Rename
                    .Column("excludepatterns")
                    .OnTable("builds_repository")
                        .To("changesetexcludepatterns");
            }
            
            if (!Schema.Table("builds_repository").Column("pathexcludepatterns").Exists())
            {
                // The column is nullable with no default, so existing repositories start with no
                // path patterns.
                Create
                    .Column("pathexcludepatterns")
                    .OnTable("builds_repository")
                    .AsString(10240)
                    .Nullable();
            }
            
            if (!Schema.Table("builds_repository").Column("pathincludepatterns").Exists())
            {
                Create
                    .Column("pathincludepatterns")
                    .OnTable("builds_repository")
                    .AsString(10240)
                    .Nullable();
            }
            
            if (!Schema.Table("builds_repository").Column("checkoutfiles").Exists())
            {
                // The true default gives every existing repository the value true for
                // checkoutfiles.
                Create
                    .Column("checkoutfiles")
                    .OnTable("builds_repository")
                    .AsBoolean()
                    .WithDefaultValue(true)
                    .NotNullable();
            }
        }

        public override void Down()
        {
        }
    }
}
