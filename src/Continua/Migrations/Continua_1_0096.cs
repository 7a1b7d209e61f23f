/*
 * Widens the change-set file relative path column to a non-nullable string of 10240 characters.
 */
using FluentMigrator;

using CommonConstants = Continua.Modules.Builds.Common.BuildConstants;

namespace Continua.Migrations
{
	[Migration(96, "Increase length of ChangesetFile relativepath field")]
	public class Continua_1_0096 : Migration
	{
		public override void Up()
		{
			// Only on SQL Server, the index on relative path is dropped first, since that server
			// refuses to alter a column an index depends on. The index is not recreated
			// afterwards.
			IfDatabase("sqlserver").Delete.Index("IX_builds_changesetfile_relativepath").OnTable(CommonConstants.Database.TableNames.ChangeSetFile);
			Alter.Table(CommonConstants.Database.TableNames.ChangeSetFile)
				.AlterColumn(CommonConstants.Database.ColumnNames.ChangeSetFile.RelativePath).AsString(10240).NotNullable();
		}

		public override void Down()
		{
		}
	}
}
