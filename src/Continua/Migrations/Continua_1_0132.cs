/*
 * Migration 132 adds two columns to builds_triggerdata, each only when absent: a
 * triggeredsincemodification flag and a nullable lastexecuted timestamp.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(132, "Add triggered since modification flag to trigger data")]
	public class Continua_1_0132 : Migration
	{
		public override void Up()
		{
			if (!Schema.Table("builds_triggerdata").Column("triggeredsincemodification").Exists())
			{
				// Trigger data rows that already exist get true through the default.
				Create.Column("triggeredsincemodification").OnTable("builds_triggerdata").AsBoolean().WithDefaultValue(true);
			}
			if (!Schema.Table("builds_triggerdata").Column("lastexecuted").Exists())
			{
				// Rows that already exist start with null for lastexecuted.
				Create.Column("lastexecuted").OnTable("builds_triggerdata").AsDateTime().Nullable();
			}
		}

		public override void Down()
		{
		}
	}
}
