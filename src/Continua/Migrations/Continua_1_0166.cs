/*
 * Adds two boolean flags defaulting to false: expandexpressions on core_variable and
 * expandexpressionsinoptions on builds_variableprompt.
 */
#region

using FluentMigrator;

#endregion


namespace Continua.Migrations
{
	[Migration( 166, "Adding expansion fields to variables and prompts" )]
	public class Continua_1_0166 : Migration
	{
		#region IMigration Members

		public override void Up()
		{
			if( !Schema.Table( "core_variable" ).Column( "expandexpressions" ).Exists() )
				Alter.Table( "core_variable" ).AddColumn( "expandexpressions" ).AsBoolean().WithDefaultValue( false );

			// Checked separately from the first column, so a database that already has one column
			// still gets the other.
			if( !Schema.Table( "builds_variableprompt" ).Column( "expandexpressionsinoptions" ).Exists() )
				Alter.Table( "builds_variableprompt" ).AddColumn( "expandexpressionsinoptions" ).AsBoolean().WithDefaultValue( false );
		}

		public override void Down()
		{
		}

		#endregion
	}
}
