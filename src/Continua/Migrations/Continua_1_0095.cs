/*
 * Adds a nullable GUID column for the promoting user to the stage table, plus a foreign key from
 * it to core_user.id. Both steps run only when the column is missing, so a second run creates
 * nothing. Existing stages get null.
 */
using Continua.Shared.Constants.Database;

using FluentMigrator;

using CommonConstants = Continua.Modules.Builds.Common.BuildConstants;

namespace Continua.Migrations
{
	[Migration(95, "Added promotedbyuserid field to stage")]
	public class Continua_1_0095 : Migration
	{
		public override void Up()
		{
			if (!Schema.Table(CommonConstants.Database.TableNames.Stage).Column(CommonConstants.Database.ColumnNames.Stage.PromotedByUserId).Exists())
			{
				Create.Column(CommonConstants.Database.ColumnNames.Stage.PromotedByUserId).OnTable(CommonConstants.Database.TableNames.Stage).AsGuid().Nullable().ForeignKey().WithDefaultValue(null);
				// ForeignKeyNamer gives any stage-to-core_user key the same base name, so the
				// _promotedby suffix keeps this constraint's name distinct.
				var stageToUserPromotedByForeignKey = TableNames.ForeignKeyNamer(CommonConstants.Database.TableNames.Stage, "core_user") + "_promotedby";

				Create.ForeignKey(stageToUserPromotedByForeignKey)
					.FromTable(CommonConstants.Database.TableNames.Stage)
					.ForeignColumn(CommonConstants.Database.ColumnNames.Stage.PromotedByUserId)
					.ToTable("core_user")
					.PrimaryColumn("id");
			}
		}

		public override void Down()
		{
		}
	}
}
