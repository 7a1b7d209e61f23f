/*
 * Drops the changesetassociation column from builds_trigger only when it exists, so reruns do
 * nothing; Down is empty, so rollback leaves it removed.
 */
#region

using FluentMigrator;
using FluentMigrator.SqlServer;

#endregion


namespace Continua.Migrations
{
	[Migration( 164, "Remove unused changesetassociation column from trigger" )]
	public class Continua_1_0164 : Migration
	{
		#region IMigration Members

		public override void Up()
		{
			if( Schema.Table( "builds_trigger" ).Column( "changesetassociation" ).Exists() )
				Delete.Column( "changesetassociation" ).FromTable( "builds_trigger" );
		}

		public override void Down()
		{
		}

		#endregion
	}
}
