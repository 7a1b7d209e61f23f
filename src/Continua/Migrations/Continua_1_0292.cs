/*
 * Adds a small-integer accumulatechangesets column to builds_trigger, defaulting to 0, only when
 * the column is missing, so running it again does nothing.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(292, "Add accumulatechangesets to trigger table")]
	public class Continua_1_0292 : Migration
	{
		public override void Up()
		{
			if (!Schema.Table("builds_trigger").Column("accumulatechangesets").Exists())
			{
				Alter.Table("builds_trigger").AddColumn("accumulatechangesets").AsInt16().WithDefaultValue(0);
			}
		}

		public override void Down()
		{ }
	}
}
