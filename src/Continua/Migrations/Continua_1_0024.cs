/*
 * Migration 24 adds a non-null enabled flag to core_user; rolling it back leaves the column in
 * place.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(24)]
    public class Continua_1_0024 : Migration
    {
        /// <summary>
        /// The true default lets a NOT NULL column be added over existing users, who then count as
        /// enabled.
        /// </summary>
        public override void Up()
        {
            // Adding support for user enabling
            Create.Column("enabled").OnTable("core_user").AsBoolean().NotNullable().WithDefaultValue(true);
        }

        public override void Down()
        {
            // No down-migration implemented
        }
    }
}
