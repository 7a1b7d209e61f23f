/*
 * Adds cleanupbuildondiscard, default false, to builds_configurationcondition and cancleanup,
 * default true, to builds_workspace. Each column is added only if it is missing, and existing rows
 * take its default.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;


namespace Continua.Migrations
{
	[Migration( 169, "add cleanup on discard property to conditions and can cleanup flag to build workspace" )]
	public class Continua_1_0169: Migration
	{
		public override void Up()
		{
			if( !Schema.Table( "builds_configurationcondition" ).Column( "cleanupbuildondiscard" ).Exists() )
				Alter.Table( "builds_configurationcondition" ).AddColumn( "cleanupbuildondiscard" ).AsBoolean().WithDefaultValue( false );

			if( !Schema.Table( "builds_workspace" ).Column( "cancleanup" ).Exists() )
				Alter.Table( "builds_workspace" ).AddColumn( "cancleanup" ).AsBoolean().WithDefaultValue( true );
		}

		public override void Down()
		{
		}
	}
}
