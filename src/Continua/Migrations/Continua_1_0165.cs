/*
 * Adds a boolean conditionsenabled column to builds_agent with default true, so existing agent
 * rows read true; it is skipped when the column already exists.
 */
using FluentMigrator;



namespace Continua.Migrations
{
    [Migration( 165, "Adding conditions enabled field to agent" )]
	public class Continua_1_0165: Migration
	{
		#region IMigration Members

		public override void Up()
		{
            if( !Schema.Table( "builds_agent" ).Column( "conditionsenabled" ).Exists() )
                Alter.Table( "builds_agent" ).AddColumn( "conditionsenabled" ).AsBoolean().WithDefaultValue( true );
		}

		public override void Down()
		{
		}

		#endregion
	}
}
