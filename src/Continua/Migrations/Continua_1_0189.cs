/*
 * Adds a nullable Created date-time column to the build report definitions table and indexes it.
 * Existing rows get no value, and both steps run only when the column is absent.
 */
using FluentMigrator;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	[Migration(189, "Additional Created field to report definitions table")]
	public class Continua_1_0189 : Migration
	{
		public override void Up()
		{
			//Add new Created column
			if (!Schema.Table(Database.TableNames.BuildReportDefinitions).Column(Database.ColumnNames.Created).Exists())
			{
				Alter.Table(Database.TableNames.BuildReportDefinitions)
					.AddColumn(Database.ColumnNames.Created).AsDateTime().Nullable();

				Create.Index().OnTable(Database.TableNames.BuildReportDefinitions).OnColumn(Database.ColumnNames.Created);
			}
		}

		public override void Down()
		{
		}
	}
}
