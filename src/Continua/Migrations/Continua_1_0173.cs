/*
 * Adds a nullable lastmodified datetime column to builds_expirationpolicy when it is missing; with
 * no default given, existing policies hold null.
 */
using System;
using FluentMigrator;


namespace Continua.Migrations
{
	[Migration( 173, "Add last modified to build cleanup policy." )]
	public class Continua_1_0173: Migration
	{
		public override void Up()
		{
			if( !Schema.Table( "builds_expirationpolicy" ).Column( "lastmodified" ).Exists() )
                Alter.Table( "builds_expirationpolicy" ).AddColumn( "lastmodified" ).AsDateTime().Nullable();
		}

		public override void Down()
		{
		}
	}
}
