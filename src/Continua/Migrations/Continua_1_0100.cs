/*
 * Deletes builds_variableprompt rows whose variable lies in a variable namespace referenced by any
 * builds_build row; prompts on other namespaces stay.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(100, "Remove old build variable prompts")]
	public class Continua_1_0100 : Migration
	{
		public override void Up()
		{
			var sql = $@"DELETE FROM {"builds_variableprompt"} 
										WHERE variableid IN 
										(
											SELECT id FROM {"core_variable"} 
											WHERE variablenamespaceid IN 
											(
												SELECT variablenamespaceid FROM {"builds_build"}
											)
										)";
			Execute.Sql(sql);
		}

		public override void Down()
		{
		}
	}
}
