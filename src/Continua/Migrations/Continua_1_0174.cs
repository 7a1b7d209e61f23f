/*
 * On PostgreSQL only, replaces -infinity in builds_expirationpolicy LastExecuted with 0001-01-01
 * 00:00:00, the value of .NET DateTime.MinValue.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;


namespace Continua.Migrations
{
	[Migration( 174, "Update -infinity timestamps in BuildExpirationPolicy table" )]
	public class Continua_1_0174: Migration
	{
		public override void Up()
		{
			IfDatabase( "postgres" ).Execute.Sql( "UPDATE builds_expirationpolicy SET LastExecuted='0001-01-01 00:00:00' WHERE LastExecuted='-infinity'" );
		}

		public override void Down()
		{
		}
	}
}
