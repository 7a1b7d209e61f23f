/*
 * Migration 130 adds a nullable lastcontinued timestamp to builds_build if it is missing, so
 * existing builds hold null.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(130, "Add last continued field to build")]
	public class Continua_1_0130 : Migration
	{
		public override void Up()
		{
			if (!Schema.Table("builds_build").Column("lastcontinued").Exists())
			{
				Create.Column("lastcontinued").OnTable("builds_build").AsDateTime().Nullable();
			}
		}

		public override void Down()
		{
		}
	}
}
