/*
 * Replaces the name-based link from builds_variableprompt to core_variable with a variableid
 * foreign key, then sets maskvalue on matching variables. Up adds a nullable variableid and fills
 * it in three passes of looser name matching: exact, then case-insensitive, then trimmed and
 * case-insensitive. Every match is limited to variables in the namespace of the prompt's
 * configuration. Unmatched prompts are deleted before the column becomes a non-null foreign key
 * and variablename is dropped. Each data step has a PostgreSQL and a SQL Server statement, chosen
 * with IfDatabase.
 */
using FluentMigrator;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	[Migration(97, "Update to variable prompt table to point to variable id instead of name. Update mask values.")]
	public class Continua_1_0097 : Migration
	{
		public override void Up()
		{
			//add new column
			Alter
				.Table("builds_variableprompt")
				.AddColumn("variableid")
				.AsGuid()
				.Nullable()
				.ForeignKey();

			//migrate data
			var matchStatement = "v.name = vp.variablename";
			// PostgreSQL treats the FROM copy of the target table as a separate instance. The
			// closing WHERE vp.id = builds_variableprompt.id ties each updated row to its own
			// joined row; without it, a row could take the variable id matched for a different
			// prompt.
			var sqlUpdate = string.Format(@"UPDATE {0}
											SET variableid = v.id
											FROM {0} vp
											INNER JOIN {1} v
											ON {2}
											INNER JOIN {3} vn
											ON vn.id = v.variablenamespaceid
											INNER JOIN {4} c
											ON c.variablenamespaceid = vn.id
											AND vp.configurationid = c.id
											WHERE vp.id = {0}.id;",
				"builds_variableprompt",
				"core_variable",
				matchStatement,
				"core_variablenamespace",
				"builds_configuration");

			// SQL Server binds the UPDATE target to the single aliased builds_variableprompt in
			// FROM, so this form needs no extra WHERE.
			var sql = string.Format(@"UPDATE {0}
											SET variableid = v.id
											FROM {0} vp
											INNER JOIN {1} v
											ON {2}
											INNER JOIN {3} vn
											ON vn.id = v.variablenamespaceid
											INNER JOIN {4} c
											ON c.variablenamespaceid = vn.id
											AND vp.configurationid = c.id;",
				"builds_variableprompt",
				"core_variable",
				matchStatement,
				"core_variablenamespace",
				"builds_configuration");

			IfDatabase("postgres").Execute.Sql(sqlUpdate);
			IfDatabase("sqlserver").Execute.Sql(sql);

			//migrate data - filter on lowercase
			matchStatement = "LOWER(v.name) = LOWER(vp.variablename) AND vp.variableid IS null";
			// This pass compares lowercased names. Through the IS null test in the join, it only
			// fills prompts the exact pass left unmatched, so an exact match is never overwritten.
			sqlUpdate = string.Format(@"UPDATE {0}
											SET variableid = v.id
											FROM {0} vp
											INNER JOIN {1} v
											ON {2}
											INNER JOIN {3} vn
											ON vn.id = v.variablenamespaceid
											INNER JOIN {4} c
											ON c.variablenamespaceid = vn.id
											AND vp.configurationid = c.id
											WHERE vp.id = {0}.id;",
				"builds_variableprompt",
				"core_variable",
				matchStatement,
				"core_variablenamespace",
				"builds_configuration");

			sql = string.Format(@"UPDATE {0}
											SET variableid = v.id
											FROM {0} vp
											INNER JOIN {1} v
											ON {2}
											INNER JOIN {3} vn
											ON vn.id = v.variablenamespaceid
											INNER JOIN {4} c
											ON c.variablenamespaceid = vn.id
											AND vp.configurationid = c.id;",
				"builds_variableprompt",
				"core_variable",
				matchStatement,
				"core_variablenamespace",
				"builds_configuration");

			IfDatabase("postgres").Execute.Sql(sqlUpdate);
			IfDatabase("sqlserver").Execute.Sql(sql);

			//migrate data - trim whitespaces
			matchStatement = "TRIM(LOWER(v.name)) = TRIM(LOWER(vp.variablename)) AND vp.variableid IS null";
			sqlUpdate = string.Format(@"UPDATE {0}
											SET variableid = v.id
											FROM {0} vp
											INNER JOIN {1} v
											ON {2}
											INNER JOIN {3} vn
											ON vn.id = v.variablenamespaceid
											INNER JOIN {4} c
											ON c.variablenamespaceid = vn.id
											AND vp.configurationid = c.id
											WHERE vp.id = {0}.id;",
				"builds_variableprompt",
				"core_variable",
				matchStatement,
				"core_variablenamespace",
				"builds_configuration");

			// matchStatement is reassigned only after the PostgreSQL string has been formatted.
			// That string keeps TRIM, while the SQL Server one uses LTRIM(RTRIM(...)) for the same
			// trimming of both ends.
			matchStatement = "LTRIM(RTRIM(LOWER(v.name))) = LTRIM(RTRIM(LOWER(vp.variablename))) AND vp.variableid IS null";
			sql = string.Format(@"UPDATE {0}
											SET variableid = v.id
											FROM {0} vp
											INNER JOIN {1} v
											ON {2}
											INNER JOIN {3} vn
											ON vn.id = v.variablenamespaceid
											INNER JOIN {4} c
											ON c.variablenamespaceid = vn.id
											AND vp.configurationid = c.id;",
				"builds_variableprompt",
				"core_variable",
				matchStatement,
				"core_variablenamespace",
				"builds_configuration");

			IfDatabase("postgres").Execute.Sql(sqlUpdate);
			IfDatabase("sqlserver").Execute.Sql(sql);

			// delete any records that are not for existing variable names
			var deleteSql = $"DELETE FROM {"builds_variableprompt"} WHERE variableid IS NULL";
			// Runs on every database after the three passes. It must come before NotNullable
			// below, or that alter would fail on the remaining null variableid values.
			Execute.Sql(deleteSql);

			//make variableid foreign key not nullable
			Create
				.ForeignKey(Database.TableNames.ForeignKeyNamer("builds_variableprompt", "core_variable"))
				.FromTable("builds_variableprompt")
				.ForeignColumn("variableid")
				.ToTable("core_variable")
				.PrimaryColumn("id");

			Alter
				.Column("variableid")
				.OnTable("builds_variableprompt")
				.AsGuid()
				.NotNullable()
				.ForeignKey();

			//delete unused column
			Delete.Column("variablename")
				.FromTable("builds_variableprompt");

			//update maskvalue = true where a masked prompt (prompttype = 2) or where
			//elementtype = 6
			var updateSql = $@"UPDATE {"core_variable"} v 
										SET maskvalue = true
										WHERE v.elementtype = 6 
										OR EXISTS (SELECT 1 FROM {"builds_variableprompt"} vp WHERE vp.variableid = v.id AND vp.prompttype = 2)";

			// Through the LEFT JOIN, a variable with several prompts yields several joined rows,
			// and it is set once if any of them has prompttype 2. Variables with elementtype 6 and
			// no prompt still match through the OR.
			var sqlMask = $@"UPDATE v  
										SET v.maskvalue = 1
										FROM {"core_variable"} v
										LEFT JOIN {"builds_variableprompt"} vp
										ON vp.variableid = v.id
										WHERE v.elementtype = 6 
										OR vp.prompttype = 2";
			IfDatabase("postgres").Execute.Sql(updateSql);
			IfDatabase("sqlserver").Execute.Sql(sqlMask);
		}

		public override void Down()
		{
		}
	}
}
