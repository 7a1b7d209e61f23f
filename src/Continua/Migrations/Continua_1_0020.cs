/*
 * Adds a nullable branch display name column of up to 10240 characters to changesets.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;
using System;

namespace Continua.Migrations
{
	[Migration(20)]
	public class Continua_1_0020 : Migration
	{
		public override void Up()
		{
			Create.Column("branchdisplayname")
				.OnTable(TableNames.Changeset)
				.AsString(10 * 1024)
				.Nullable();
		}

		public override void Down()
		{
		}
	}
}
