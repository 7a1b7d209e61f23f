/*
 * Migration 120 adds the decrementbuildnumberondiscard flag to builds_configuration only if it is
 * missing, so running Up again leaves the schema unchanged.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(120, "Add decrementbuildnumberondiscard field to configuration")]
	public class Continua_1_0120 : Migration
	{
		public override void Up()
		{
			if (!Schema.Table("builds_configuration").Column("decrementbuildnumberondiscard").Exists())
			{
				// The false default gives rows that already exist a value, which NotNullable
				// requires.
				Create.Column("decrementbuildnumberondiscard").OnTable("builds_configuration").AsBoolean().NotNullable().WithDefaultValue(false);
			}
		}

		public override void Down()
		{
		}
	}
}
