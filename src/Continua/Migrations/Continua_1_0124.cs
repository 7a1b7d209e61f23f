/*
 * Migration 124 adds two columns to core_propertycollector when they are missing: a nullable
 * defaultplugin string and a usercreated flag.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(124, "Add property collector defaultplugin and usercreated flag")]
	public class Continua_1_0124 : Migration
	{
		public override void Up()
		{
			if (!Schema.Table("core_propertycollector").Column("defaultplugin").Exists())
			{
				Create.Column("defaultplugin").OnTable("core_propertycollector").AsString(10485760).Nullable();
			}
			if (!Schema.Table("core_propertycollector").Column("usercreated").Exists())
			{
				// Collectors that already exist get false for usercreated through the default.
				Create.Column("usercreated").OnTable("core_propertycollector").AsBoolean().WithDefaultValue(false);
			}
		}

		public override void Down()
		{
		}
	}
}
