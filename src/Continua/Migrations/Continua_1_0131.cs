/*
 * Migration 131 adds a non-null readonly flag, defaulting to false, to core_serverproperty and
 * builds_agentproperty.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(131, "Add read only flag to non-editable server properties")]
	public class Continua_1_0131 : Migration
	{
		public override void Up()
		{
			// These adds run without a guard, so neither table may already have a readonly column.
			Alter.Table("core_serverproperty").AddColumn("readonly").AsBoolean().NotNullable().WithDefaultValue(false);
			Alter.Table("builds_agentproperty").AddColumn("readonly").AsBoolean().NotNullable().WithDefaultValue(false);
		}

		public override void Down()
		{
		}
	}
}
