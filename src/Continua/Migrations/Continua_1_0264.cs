/*
 * Adds a non-null boolean enabled column to builds_expirationpolicyrule, defaulting to true.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    /// <summary>
    /// Allow override policy rule to be disabled
    /// </summary>
    [Migration(264, "Allow override policy rule to be disabled")]
    public class Continua_1_0264 : Migration
    {
        public override void Up()
        {
            // Checked first so Up does nothing when the column is already present, rather than
            // failing on a duplicate add.
            if (!Schema.Table("builds_expirationpolicyrule").Column("enabled").Exists())
            {
                Alter.Table("builds_expirationpolicyrule")
                    .AddColumn("enabled").AsBoolean().NotNullable().WithDefaultValue(true);
            }
        }

        public override void Down()
        {
        }
    }
}
