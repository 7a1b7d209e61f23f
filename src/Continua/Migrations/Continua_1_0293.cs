/*
 * Adds requeueenabled, a small integer defaulting to 5, to builds_stagedefinition, and a nullable
 * workspacechangesmessage of up to 10240 characters to builds_stage.
 */
using FluentMigrator;
using System;

namespace Continua.Migrations
{
	[Migration(293, "Add requeueenabled to stagedefinition table and workspacechangesmessage to stage table")]
	public class Continua_1_0293 : Migration
	{
		public override void Up()
		{
			// Each column is checked on its own, so a database that already has one of them still
			// gets the other.
			if (!Schema.Table("builds_stagedefinition").Column("requeueenabled").Exists())
			{
				Alter.Table("builds_stagedefinition").AddColumn("requeueenabled").AsInt16().WithDefaultValue(5);
			}

			if (!Schema.Table("builds_stage").Column("workspacechangesmessage").Exists())
			{
				Alter.Table("builds_stage").AddColumn("workspacechangesmessage").AsString(10240).Nullable();
			}
		}

		public override void Down()
		{ }
	}
}
