/*
 * Migration 6 adds a non-null archived flag to core_user, defaulting to false, and its Down step
 * drops it again.
 */
using FluentMigrator;
using Continua.Shared.Constants;
using Continua.Core.Entities;

namespace Continua.Migrations
{
    [Migration(6)]
    public class Continua_1_0006 : Migration
    {
        public override void Up()
        {
            Create.Column("archived")
                .OnTable("core_user")
                .AsBoolean()
                .WithDefaultValue(false)
                .NotNullable();
        }
        public override void Down()
        {
            // Down reverses Up by dropping the column it added.
            Delete.Column("archived").FromTable("core_user");

        }
    }
}
