/*
 * Adds two columns to builds_buildrepository: a non-null commit count defaulting to 0, and a
 * nullable latestbranchtagid that a foreign key ties to builds_changesettag.id.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	[Migration( 168, "add tag fields to build repository table" )]
	public class Continua_1_0168 : Migration
	{
		public override void Up()
		{
			if( !Schema.Table( "builds_buildrepository" ).Column( "commitssincelatestbranchtag" ).Exists() )
			{
				Alter.Table( "builds_buildrepository" ).AddColumn( "commitssincelatestbranchtag" )
					.AsInt32().NotNullable().WithDefaultValue( 0 );
			}

			if( !Schema.Table( "builds_buildrepository" ).Column( "latestbranchtagid" ).Exists() )
			{
				// Nullable, so existing rows start with no tag and the foreign key accepts them.
				Alter.Table( "builds_buildrepository" ).AddColumn( "latestbranchtagid" )
					.AsGuid().Nullable();

				// Created only in the same branch as the column, so when the column already exists
				// no key is added here; the name comes from TableNames.ForeignKeyNamer.
				Create.ForeignKey( TableNames.ForeignKeyNamer( "builds_buildrepository", "builds_changesettag" ) ).FromTable( "builds_buildrepository" )
						.ForeignColumn( "latestbranchtagid" )
						.ToTable( "builds_changesettag" )
						.PrimaryColumn( "id" );
			}
		}

		public override void Down()
		{
		}
	}
}
