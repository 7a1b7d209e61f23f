/*
 * On PostgreSQL only, sets per-table autovacuum options on each of the three unit test tables that
 * exists. The existence check runs in C# for each table, and IfDatabase limits the SQL to
 * postgres.
 */
using FluentMigrator;


namespace Continua.Migrations
{
	[Migration( 167, "Update auto vaccuum settings for postgres where missing" )]
	public class Continua_1_0167: Migration
	{
		/// <summary>
		/// With both scale factors at 0.0, vacuum and analyze start after a fixed 5000 changed rows
		/// however large the table grows; {0} takes the table name.
		/// </summary>
		private static readonly string _setTableLevelAggressiveVacuumSql = "ALTER TABLE {0} SET (autovacuum_enabled = true, autovacuum_vacuum_threshold = 5000, autovacuum_analyze_threshold = 5000, autovacuum_vacuum_scale_factor = 0.0, autovacuum_analyze_scale_factor = 0.0);";

		public override void Up()
		{
			if (Schema.Table("builds_unittest").Exists())
				IfDatabase("postgres").Execute.Sql(string.Format(_setTableLevelAggressiveVacuumSql, "builds_unittest"));

			if (Schema.Table("builds_unittestv2").Exists())
				IfDatabase("postgres").Execute.Sql(string.Format(_setTableLevelAggressiveVacuumSql, "builds_unittestv2"));

			if (Schema.Table("builds_unittestmessage").Exists())
				IfDatabase("postgres").Execute.Sql(string.Format(_setTableLevelAggressiveVacuumSql, "builds_unittestmessage"));
		}

		public override void Down()
		{
		}
	}
}
