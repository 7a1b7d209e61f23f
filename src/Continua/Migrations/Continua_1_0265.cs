/*
 * Converts builds_build.cleanedup from boolean to smallint: the old column is renamed, a new one
 * is added at zero, true rows are copied across as 235, and the old column is dropped.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    /// <summary>
    /// Change build cleanedup column from boolean to integer for flags
    /// </summary>
    [Migration(265, "Change build cleanedup column from boolean to integer for flags")]
    public class Continua_1_0265 : Migration
    {
        public override void Up()
        {
            // SQL Server won't drop a column while a default constraint is still bound to it.
            Delete.DefaultConstraint().OnTable("builds_build").OnColumn("cleanedup");

            Rename.Column("cleanedup").OnTable("builds_build").To("cleanedup_old");

            Alter.Table("builds_build")
                .AddColumn("cleanedup").AsInt16().NotNullable().WithDefaultValue(0);

            int updatedstatus = 235;
            // Compared with 1 for SQL Server's bit type, and with true for PostgreSQL's boolean
            // below.
            string query = $"UPDATE builds_build SET cleanedup = {updatedstatus} WHERE cleanedup_old = 1";
            IfDatabase("sqlserver").Execute.Sql(query);

            query = $"UPDATE builds_build SET cleanedup = {updatedstatus} WHERE cleanedup_old = true";
            IfDatabase("postgres").Execute.Sql(query);

            Delete.Column("cleanedup_old").FromTable("builds_build");
        }

        public override void Down()
        {
        }
    }
}
