/*
 * Adds a nullable string repobranchhashcode column to the builds table and indexes it. Both steps
 * sit inside one existence check, so the index is created only together with the column.
 */
using System;
using FluentMigrator;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	[Migration(187, "Additional RepoBranchHashCode field to build table")]
	public class Continua_1_0187 : Migration
	{
		public override void Up()
		{
			//Add new nullable RepoBranchHashCode column
			if (!Schema.Table(Database.TableNames.Builds).Column("repobranchhashcode").Exists())
			{
				Alter.Table(Database.TableNames.Builds)
					.AddColumn("repobranchhashcode").AsString().Nullable();

				Create.Index().OnTable(Database.TableNames.Builds).OnColumn("repobranchhashcode");
			}
		}

		public override void Down()
		{
		}
	}
}
