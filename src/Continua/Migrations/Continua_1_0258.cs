/*
 * Adds nullable last-edited date and editor columns to build comments, with the editor column
 * linked to core_user.id.
 */
using System;
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(258, "Add last edited details to build comments")]
	public class Continua_1_0258 : Migration
	{
		#region Public Methods

		public override void Up()
		{
			// Both columns are nullable so existing comments, which have never been edited, need
			// no value.
			Alter.Table("builds_buildcomments").AddColumn("lastediteddate").AsDateTime().Nullable().AddColumn("lasteditedbyid").AsGuid().Nullable().ForeignKey();
			// The constraint is created here with a name from ForeignKeyNamer, pointing
			// lasteditedbyid at core_user.id.
			Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_buildcomments_lasteditedbyid", "core_user"))
				.FromTable("builds_buildcomments").ForeignColumn("lasteditedbyid")
				.ToTable("core_user").PrimaryColumn("id");
		}

		public override void Down()
		{
		}

		#endregion
	}
}
