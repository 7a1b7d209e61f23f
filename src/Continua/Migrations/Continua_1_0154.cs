/*
 * Up makes a primary key named pk_core_license_id over the id column of core_licence, so every id
 * in that table must be non-null and distinct before it runs.
 */
using FluentMigrator;
using Continua.Core.Entities;

using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Migrations
{
    [Migration(154, "Add primary key to license table.")]
    public class Continua_1_0154 : Migration
    {
        public override void Up()
        {
            Create.PrimaryKey("pk_core_license_id")
                .OnTable("core_licence")
                .Column("id");
        }

        public override void Down()
        {
        }
    }
}
