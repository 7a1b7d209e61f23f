/*
 * Widens builds_repositorydata.repositorystate to a string of length 10485760 and gives it an
 * empty-string default.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(101, "Extended repository state size for svn externals.")]
	public class Continua_1_0101 : Migration
	{
		public override void Up()
		{
			Alter
				.Column("repositorystate")
				.OnTable("builds_repositorydata")
				.AsString(10485760)
				.WithDefaultValue("");
		}

		public override void Down()
		{
		}
	}
}
