/*
 * Adds a composite ascending index on the unit tests table over build id, stage id and the
 * success, changed, shelved, isnew and executed columns, but only when no index of the expected
 * name exists.
 */
using FluentMigrator;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	[Migration(186, "Additional index for unit test table")]
	public class Continua_1_0186 : Migration
	{
		public override void Up()
		{
			// The check looks for 'IX_' plus the table and column names joined by underscores. The
			// index below is created without a name, so this guard relies on the default name
			// taking that form.
			if (!Schema.Table(Database.TableNames.UnitTests).Index("IX_" + Database.TableNames.UnitTests + "_buildid_stageid_success_changed_shelved_isnew_executed").Exists())
			{
				Create.Index().OnTable(Database.TableNames.UnitTests)
				      .OnColumn(Database.ColumnNames.BuildId).Ascending()
				      .OnColumn(Database.ColumnNames.StageId).Ascending()
				      .OnColumn("success").Ascending()
				      .OnColumn("changed").Ascending()
				      .OnColumn("shelved").Ascending()
				      .OnColumn("isnew").Ascending()
				      .OnColumn("executed").Ascending();
			}
		}

		public override void Down()
		{
		}
	}
}
