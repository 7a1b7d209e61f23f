/*
 * Migration 7 adds a non-null integer timeout column to builds_repository.
 */
using FluentMigrator;
using Continua.Shared.Constants;

namespace Continua.Migrations
{
    [Migration(7)]
    public class Continua_1_0007 : Migration
    {
        public override void Up()
        {
            Create.Column("timeout")
                .OnTable("builds_repository")
                .AsInt32()
                .WithDefaultValue(60*60)
                .NotNullable();

        }
        public override void Down()
        {
        }
    }
}
