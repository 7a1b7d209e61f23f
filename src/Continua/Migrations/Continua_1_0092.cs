/*
 * Adds a boolean maskvalue column to core_variable, defaulting to false, unless the column already
 * exists; Down does nothing.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(92)]
	public class Continua_1_0092 : Migration
	{
		public override void Up()
		{
			if(!Schema.Table("core_variable").Column("maskvalue").Exists())
			{
				Alter.Table("core_variable")
					.AddColumn("maskvalue").AsBoolean()
					.WithDefaultValue(false);
			}
		}

		public override void Down()
		{
		}
	}
}
