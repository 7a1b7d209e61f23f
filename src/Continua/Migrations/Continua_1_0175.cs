/*
 * Adds two non-null sort code columns to builds_artifact, defaulting to empty strings so existing
 * rows meet NOT NULL. It then resizes filename and relativepath and drops synced if it is present.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	[Migration( 175, "Add sort codes to artifacts table and remove unused synced column" )]
	public class Continua_1_0175: Migration
	{
		public override void Up()
		{
			if( !Schema.Table( "builds_artifact" ).Column( "filenamesortcode" ).Exists() )
			{
				Alter.Table( "builds_artifact" ).AddColumn( "filenamesortcode" ).AsString(1024).NotNullable().WithDefaultValue( string.Empty );
			}

			if( !Schema.Table( "builds_artifact" ).Column( "relativepathsortcode" ).Exists() )
			{
				Alter.Table( "builds_artifact" ).AddColumn( "relativepathsortcode" ).AsString( 10240 ).NotNullable().WithDefaultValue( string.Empty );
			}

			// Runs unguarded on every execution and sizes each column to match its sort code
			// column, 1024 and 10240. Existing values must be non-null and fit within those
			// lengths.
			Alter.Table( "builds_artifact" ).AlterColumn( "filename" ).AsString( 1024 ).NotNullable()
				.AlterColumn( "relativepath" ).AsString( 10240 ).NotNullable();

			if( Schema.Table( "builds_artifact" ).Column( "synced" ).Exists() )
				Delete.Column( "synced" ).FromTable( "builds_artifact" );
		}

		public override void Down()
		{
		}
	}
}
