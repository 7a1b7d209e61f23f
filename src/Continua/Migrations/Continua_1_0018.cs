/*
 * Replaces the repository disabled flag with an enabled flag that holds the opposite value.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(18)]
	public class Continua_1_0018 : Migration
	{
		public override void Up()
		{
			// The false default gives existing rows a value, which the not-null rule needs.
			Create.Column("enabled")
				.OnTable(TableNames.Repository)
				.AsBoolean()
				.WithDefaultValue(false)
				.NotNullable();

			// Each engine negates differently, so only the line matching the current database
			// runs.
			IfDatabase("postgres").Execute.Sql($"update {TableNames.Repository} set enabled = not disabled");
			IfDatabase("sqlserver").Execute.Sql($"update {TableNames.Repository} set enabled = ~disabled");
			
			// Dropped last, because both updates read it.
			Delete.Column("disabled").FromTable(TableNames.Repository);
		}

		public override void Down()
		{
		}
	}
}
