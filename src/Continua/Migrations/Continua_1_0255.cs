/*
 * Applies tighter autovacuum settings to the two PostgreSQL changeset tables, skipping any table
 * that does not exist, so vacuum and analyze run after a fixed number of changed rows rather than
 * a share of the table.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Tags("PostgreSQL")]
	[Migration(255, "Add aggressive autovacuum settings for postgres changeset tables ")]
	public class Continua_1_0255 : Migration
	{
		/// <summary>
		/// With both scale factors at 0.0, the trigger point is 5000 + 0.0 × row count, so a
		/// 10-million-row table is vacuumed after 5000 dead rows, the same as a small one.
		/// </summary>
		private static readonly string _setTableLevelAggressiveVacuumSql = "ALTER TABLE {0} SET (autovacuum_enabled = true, autovacuum_vacuum_threshold = 5000, autovacuum_analyze_threshold = 5000, autovacuum_vacuum_scale_factor = 0.0, autovacuum_analyze_scale_factor = 0.0);";

		public override void Up()
		{
			if (Schema.Table("builds_changeset").Exists())
			{
				Execute.Sql(string.Format(_setTableLevelAggressiveVacuumSql, "builds_changeset"));
			}
			if (Schema.Table("builds_changesetfile").Exists())
			{
				Execute.Sql(string.Format(_setTableLevelAggressiveVacuumSql, "builds_changesetfile"));
			}
		}

		public override void Down()
		{
		}
	}
}
