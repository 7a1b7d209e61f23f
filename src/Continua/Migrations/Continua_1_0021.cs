/*
 * Copies each changeset's branch into its branch display name where that name is still null. Rows
 * that already have a display name are left unchanged.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(21)]
    public class Continua_1_0021 : Migration
    {
        public override void Up()
        {
			Execute.Sql($@"update {TableNames.Changeset}
							set branchdisplayname= branch
						where branchdisplayname is null;");
        }

        public override void Down()
        {
        }
    }
}
