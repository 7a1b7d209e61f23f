using FluentMigrator;
using Continua.Shared.Constants.Database;
namespace Continua.Migrations
{
    /// <summary>
    /// Removes the obsolete property collector row.
    /// </summary>
    [Migration(15)]
    public class Continua_1_0015 : Migration
    {
        public override void Up()
        {
	   // Deletes rows whose namespace equals this value; if none exist, nothing changes.
	   Delete.FromTable(TableNames.PropertyCollector).Row(new {@namespace = "Vault.Default" });
        }

        public override void Down()
        {
        }
    }
}
