/*
 * Migration 121 creates the builds_triggercondition table. Each row holds a left value, an
 * operator and an optional right value, and is tied to one builds_trigger row by triggerid.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	[Migration(121, "Add trigger conditions")]
	public class Continua_1_0121 : Migration
	{
		public override void Up()
		{
            // When the table already exists, the whole block is skipped, including the foreign key
            // and the index.
            if (!Schema.Table("builds_triggercondition").Exists()) {
                Create.Table("builds_triggercondition")
                    .WithColumn("leftvalue").AsString(1024).NotNullable()
                    .WithColumn("operator").AsString(256).NotNullable()
                    .WithColumn("rightvalue").AsString(1024).Nullable()
                    .WithColumn("triggerid").AsGuid().NotNullable().ForeignKey();
                // The constraint name comes from TableNames.ForeignKeyNamer, applied to the child
                // and parent table names.
                Create.ForeignKey(TableNames.ForeignKeyNamer("builds_triggercondition", "builds_trigger"))
                    .FromTable("builds_triggercondition").ForeignColumn("triggerid").ToTable("builds_trigger").PrimaryColumn("id");

                // The index on triggerid supports fetching all conditions of one trigger.
                Create.Index().OnTable("builds_triggercondition").OnColumn("triggerid").Ascending();
            }
		}

		public override void Down()
		{
		}
	}
}
