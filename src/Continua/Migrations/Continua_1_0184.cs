/*
 * Adds a boolean readonlyonpromotion column to the variable prompts table, but only when the
 * column is absent. Its default of false means existing prompt rows read as false.
 */
using FluentMigrator;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	[Migration(184, "Add readonlyonpromotion field to variable prompt.")]
	public class Continua_1_0184 : Migration
	{
		public override void Up()
		{
			//Add new ReadOnlyOnPromotion column
			if (!Schema.Table(Database.TableNames.VariablePrompts).Column("readonlyonpromotion").Exists())
			{
				Alter.Table(Database.TableNames.VariablePrompts)
					.AddColumn("readonlyonpromotion").AsBoolean().WithDefaultValue(false);
			}
		}

		public override void Down()
		{
		}
	}
}
