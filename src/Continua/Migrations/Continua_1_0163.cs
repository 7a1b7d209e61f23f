/*
 * A FluentMigrator migration that creates a second-generation unit test results table, a table for
 * per-test messages and stack traces, and three summary views stacked from fixture to namespace to
 * assembly. Every step is guarded by an existence check, so it can run against a database that
 * already holds some of these objects. When an existing table lacks the hasmessage or stacktrace
 * column, the column is added and a flag triggers a backfill of hasmessage from the message rows.
 * Rows in the old stack trace table are merged into the message table and that table is dropped.
 * On Postgres, fixed per-table autovacuum thresholds are set, and two core_activity columns are
 * widened.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;

namespace Continua.Migrations
{
	/// <summary>
	/// FluentMigrator orders migrations by the number 163 and records it once this migration has
	/// been applied.
	/// </summary>
	[Migration(163, "Create new unit test tables and views")]
	public class Continua_1_0163 : Migration
	{
		public override void Up()
		{
			// Set only when an existing table is upgraded in place. A freshly created table has no
			// rows, so it has nothing to backfill.
			bool doStackTraceUpdate = false;
			// A missing table is created with hasmessage already present. The else-if branch
			// handles only an existing table that predates that column.
			if (!Schema.Table("builds_unittestv2").Exists())
			{
				// testtime is decimal(19,5): up to 14 digits before the point and 5 after. The
				// foreign key below and the hasmessage backfill both refer to this table's primary
				// key as id.
				Create.Table("builds_unittestv2").WithGuidPrimaryKeyColumn()
					.WithColumn("configurationid").AsGuid().NotNullable()
					.WithColumn("buildid").AsInt32().NotNullable()
					.WithColumn("stageid").AsGuid().NotNullable()
					.WithColumn("assemblyname").AsString(256).NotNullable()
					.WithColumn("namespace").AsString(256).NotNullable()
					.WithColumn("fixture").AsString(256).NotNullable()
					.WithColumn("name").AsString(256).NotNullable()
					.WithColumn("result").AsString(256).NotNullable()
					.WithColumn("success").AsBoolean().NotNullable()
					.WithColumn("executed").AsBoolean().NotNullable()
					.WithColumn("testtime").AsDecimal(19, 5).NotNullable()
					.WithColumn("changed").AsBoolean().NotNullable()
					.WithColumn("isnew").AsBoolean().NotNullable()
					.WithColumn("hasmessage").AsBoolean().NotNullable().WithDefaultValue(false)
					.WithColumn("firstfailedbuildid").AsInt32().Nullable()
					.WithColumn("firstfailedbuildversion").AsString(128).Nullable()
					.WithColumn("shelved").AsBoolean().NotNullable().WithDefaultValue(false);

				// Same five columns as the next index, in a different order. This one leads with
				// buildid and the test name, for lookups of a single named test within a build.
				Create.Index().OnTable("builds_unittestv2")
					.OnColumn("buildid").Ascending()
					.OnColumn("name").Ascending()
					.OnColumn("fixture").Ascending()
					.OnColumn("namespace").Ascending()
					.OnColumn("assemblyname").Ascending();

				// Follows the assembly, namespace, fixture, name order, which matches the grouping
				// order used by the summary views.
				Create.Index().OnTable("builds_unittestv2")
					.OnColumn("buildid").Ascending()
					.OnColumn("assemblyname").Ascending()
					.OnColumn("namespace").Ascending()
					.OnColumn("fixture").Ascending()
					.OnColumn("name").Ascending();

				// Single-column indexes for filtering by configuration, by first failing build and
				// by stage.
				Create.Index().OnTable("builds_unittestv2").OnColumn("configurationid").Ascending();
				Create.Index().OnTable("builds_unittestv2").OnColumn("firstfailedbuildid").Ascending();
				Create.Index().OnTable("builds_unittestv2").OnColumn("stageid").Ascending();
			}
			else if(!Schema.Table("builds_unittestv2").Column("hasmessage").Exists())
			{
				// A NOT NULL column with a default of false fills every existing row with false.
				// The flag then makes the backfill set true where message rows exist.
				Alter.Table("builds_unittestv2")
					.AddColumn("hasmessage").AsBoolean().NotNullable().WithDefaultValue(false);
				doStackTraceUpdate = true;
			}

			// Each text and stacktrace value holds up to 10485760 characters (10 × 1024 × 1024).
			// Both columns may be null.
			if (!Schema.Table("builds_unittestmessage").Exists())
			{
				Create.Table("builds_unittestmessage").WithGuidPrimaryKeyColumn()
					.WithColumn("unittestid").AsGuid().NotNullable()
					.WithColumn("text").AsString(10485760).Nullable()
					.WithColumn("stacktrace").AsString(10485760).Nullable();

				// The constraint name comes from TableNames.ForeignKeyNamer. The constraint itself
				// ties unittestid to builds_unittestv2.id, so every message row must reference an
				// existing v2 test row.
				Create.ForeignKey(TableNames.ForeignKeyNamer("builds_unittestmessage", "builds_unittest"))
					.FromTable("builds_unittestmessage").ForeignColumn("unittestid").ToTable("builds_unittestv2").PrimaryColumn("id");
			}
			else if(!Schema.Table("builds_unittestmessage").Column("stacktrace").Exists())
			{
				// Upgrades an older message table: adds stacktrace and widens text to the same
				// length. The backfill runs again even if hasmessage already existed. It only ever
				// sets true, so rerunning it does not change correct rows.
				Alter.Table("builds_unittestmessage")
					.AddColumn("stacktrace").AsString(10485760).Nullable();
				Alter.Table("builds_unittestmessage").AlterColumn("text").AsString(10485760).Nullable();
				doStackTraceUpdate = true;
			}

			// The views must be created in this order. The namespace view selects from the fixture
			// view, and the assembly view selects from the namespace view. The fixture view needs
			// per-database SQL because the boolean and string comparisons differ between Postgres
			// and SQL Server.
			if (!Schema.Table("builds_unittestfituresummaryv2_view").Exists())
			{
				IfDatabase("postgres").Execute.Sql(UnitTestFixtureSummaryV2ViewPG);
				IfDatabase("sqlserver").Execute.Sql(_unitTestFixtureSummaryV2ViewSS);
			}

			if (!Schema.Table("builds_unittestnamespacesummaryv2_view").Exists())
			{
				// Runs on every provider without IfDatabase, because this view uses only sum and
				// GROUP BY, which both databases accept.
				Execute.Sql(_unitTestNamespaceSummaryV2View);
			}

			if (!Schema.Table("builds_unittestassemblysummaryv2_view").Exists())
			{
				Execute.Sql(_unitTestAssemblySummaryV2View);
			}

			// The copy must run before the Delete. A stack trace row with no matching message row
			// is lost, because the UPDATE only touches message rows that already exist.
			if (Schema.Table("builds_unitteststacktrace").Exists())
			{
				// Postgres puts the join condition in the WHERE of UPDATE ... FROM. The SQL Server
				// form instead repeats the target table in FROM with an INNER JOIN.
				IfDatabase("postgres").Execute.Sql(
					string.Format(_copyStackTraceToNewMessageTablePGSql, "builds_unittestmessage",
						"builds_unitteststacktrace"));

				IfDatabase("sqlserver").Execute.Sql(
					string.Format(_copyStackTraceToNewMessageTableSSSql, "builds_unittestmessage",
						"builds_unitteststacktrace"));
				Delete.Table("builds_unitteststacktrace");
			}

			// Runs after the stack trace copy. hasmessage depends only on whether a message row
			// exists, not on its contents.
			if (doStackTraceUpdate)
			{
				IfDatabase("postgres").Execute.Sql(string.Format(_updateHasMessageColumnTablePGSql, "builds_unittestv2", "builds_unittestmessage"));
				IfDatabase("sqlserver").Execute.Sql(string.Format(_updateHasMessageColumnTableSSSql, "builds_unittestv2", "builds_unittestmessage"));
			}

			// The legacy builds_unittest table receives the same autovacuum settings as the new
			// tables. These settings are applied on Postgres only.
			if (Schema.Table("builds_unittest").Exists())
				IfDatabase("postgres").Execute.Sql(string.Format(_setTableLevelAggressiveVacuumSql, "builds_unittest"));

			if (Schema.Table("builds_unittestv2").Exists())
				IfDatabase("postgres").Execute.Sql(string.Format(_setTableLevelAggressiveVacuumSql, "builds_unittestv2"));

			if (Schema.Table("builds_unittestmessage").Exists())
				IfDatabase("postgres").Execute.Sql(string.Format(_setTableLevelAggressiveVacuumSql, "builds_unittestmessage"));

			// Widens action and message to 10485760 characters and keeps them NOT NULL, so
			// existing null values in these columns would make the alter fail.
			if (Schema.Table("core_activity").Exists())
			{
				Alter.Table("core_activity").AlterColumn("action").AsString(10485760).NotNullable();
				Alter.Table("core_activity").AlterColumn("message").AsString(10485760).NotNullable();
			}
		}

		/// <summary>
		/// Left empty, so rolling back past 163 removes none of the tables, views or columns
		/// created above.
		/// </summary>
		public override void Down()
		{
		}

		/// <summary>
		/// {0} is the test table and {1} is the message table. A test is marked true when at least
		/// one message row references its id. Rows are never reset to false. Postgres folds the
		/// unquoted hasMessage to lower case, so it matches the hasmessage column.
		/// </summary>
		private static readonly string _updateHasMessageColumnTablePGSql = @"UPDATE {0}
						SET hasMessage = true
						WHERE EXISTS (SELECT * FROM {1} WHERE {1}.unittestid = {0}.id);";

		/// <summary>
		/// Same backfill, using 1 because SQL Server stores the boolean column as a bit.
		/// </summary>
		private static readonly string _updateHasMessageColumnTableSSSql = @"UPDATE {0}
						SET hasMessage = 1
						WHERE EXISTS (SELECT * FROM {1} WHERE {1}.unittestid = {0}.id);";

		/// <summary>
		/// {0} is the message table and {1} is the old stack trace table. If several stack trace
		/// rows share a unittestid, Postgres picks one of them for the update, and which one is not
		/// predictable.
		/// </summary>
		private static readonly string _copyStackTraceToNewMessageTablePGSql = @"UPDATE {0}
						SET stacktrace = {1}.text
						FROM {1} WHERE {0}.unittestid = {1}.unittestid;";

		/// <summary>
		/// SQL Server form of the same copy. With duplicate unittestid rows in {1}, a single value
		/// is likewise picked per message row.
		/// </summary>
		private static readonly string _copyStackTraceToNewMessageTableSSSql = @"UPDATE {0}
						SET stacktrace = {1}.text
						FROM {0} INNER JOIN {1} ON {0}.unittestid = {1}.unittestid;";

		/// <summary>
		/// With both scale factors at 0, autovacuum triggers after a fixed 5000 changed rows
		/// regardless of table size. Postgres computes threshold + scale_factor × rows. For
		/// 10,000,000 rows this gives 5000, where the stock settings (50 + 0.2 × rows) would give
		/// 2,000,050.
		/// </summary>
		private static readonly string _setTableLevelAggressiveVacuumSql = @"ALTER TABLE {0} SET (autovacuum_enabled = true, autovacuum_vacuum_threshold = 5000, autovacuum_analyze_threshold = 5000, autovacuum_vacuum_scale_factor = 0.0, autovacuum_analyze_scale_factor = 0.0);";

		/// <summary>
		/// Rolls the namespace view up to one row per build and assembly by summing each counter.
		/// It creates no counts of its own, so its totals follow the fixture view's rules.
		/// </summary>
		private static readonly string _unitTestAssemblySummaryV2View = @"CREATE VIEW builds_unittestassemblysummaryv2_view AS
									SELECT		buildid, assemblyname, 
													sum(notrun) AS notrun,
													sum(passed) AS passed,
													sum(failed) AS failed,
													sum(errors) AS errors,
													sum(newfailures) AS newfailures,
													sum(fixed) AS fixed,
													sum(testtime) as testtime,
													sum(inconclusive) as inconclusive,
													sum(shelved) AS shelved,
													sum(total) as total
												FROM		builds_unittestnamespacesummaryv2_view
												GROUP BY	buildid, assemblyname";

		/// <summary>
		/// Rolls the fixture view up to one row per build, assembly and namespace. It must be
		/// created after the fixture view and before the assembly view.
		/// </summary>
		private static readonly string _unitTestNamespaceSummaryV2View = @"CREATE VIEW builds_unittestnamespacesummaryv2_view AS
									SELECT		buildid, assemblyname, namespace,
													sum(notrun) AS notrun,
													sum(passed) AS passed,
													sum(failed) AS failed,
													sum(errors) AS errors,
													sum(newfailures) AS newfailures,
													sum(fixed) AS fixed, 
													sum(testtime) as testtime,
													sum(inconclusive) as inconclusive,
													sum(shelved) AS shelved,
													sum(total) as total
												FROM		builds_unittestfituresummaryv2_view
												GROUP BY	buildid, assemblyname, namespace";

		/// <summary>
		/// Eight grouped SELECTs each count one category per build, assembly, namespace and
		/// fixture, with zeros in every other column. The outer query sums them into one row.
		/// count(result) is at least 1 for every group, so rows from different branches never
		/// coincide and UNION removes nothing. The categories overlap: a changed Success counts in
		/// both passed and fixed. Shelved tests are counted only as shelved. The fixed and
		/// newfailures branches report a testtime of 0, so each test's time is counted once.
		/// Example: two unshelved successes, one of them changed, plus one shelved test gives
		/// passed 2, fixed 1, shelved 1, total 3.
		/// </summary>
		private static readonly string _unitTestFixtureSummaryV2ViewSS = @"CREATE VIEW builds_unittestfituresummaryv2_view AS
						SELECT	x.buildid, x.assemblyname, x.namespace, x.fixture,
								sum(x.notrun) AS notrun,
								sum(x.passed) AS passed,
								sum(x.failed) AS failed,
								sum(x.errors) AS errors, 
								sum(x.newfailures) AS newfailures,
								sum(x.fixed) AS fixed,
								sum(x.shelved) AS shelved,
								sum(x.testtime) AS testtime,
								sum(x.inconclusive) AS inconclusive, 
								sum(x.errors + x.passed + x.failed + x.notrun + x.inconclusive + x.shelved) AS total
						FROM
						((((((((SELECT    buildid, assemblyname, fixture, namespace,
									count(result) AS errors,
									0 AS failed,
									0 AS fixed,
									0 AS inconclusive,
									0 AS newfailures,
									0 AS notrun,
									0 AS passed, 
									0 AS shelved,
									sum(testtime) AS testtime
								FROM      builds_unittestv2
								WHERE     result = 'Error' AND shelved = 0
								GROUP BY  buildid, assemblyname, namespace, fixture)
							UNION
								SELECT    buildid, assemblyname, fixture, namespace,
											0 AS errors,
											count(result) AS failed,
											0 AS fixed,
											0 AS inconclusive,
											0 AS newfailures,
											0 AS notrun,
											0 AS passed, 
											0 AS shelved,
											sum(testtime) AS testtime
								FROM      builds_unittestv2
								WHERE     result = 'Failure' AND shelved = 0
								GROUP BY  buildid, assemblyname, namespace, fixture)
							UNION
								SELECT	buildid, assemblyname, fixture, namespace,
									0 AS errors,
									0 AS failed,
									count(result) AS fixed,
									0 AS inconclusive,
									0 AS newfailures,
									0 AS notrun,
									0 AS passed, 
									0 AS shelved,
									0 AS testtime
									FROM    builds_unittestv2
									WHERE   result = 'Success' AND changed = 1 AND shelved = 0
									GROUP BY buildid, assemblyname, namespace, fixture)
							UNION
								SELECT    buildid, assemblyname, fixture, namespace,
												0 AS errors,
												0 AS failed,
												0 AS fixed,
												count(result) AS inconclusive,
												0 AS newfailures,
												0 AS notrun,
												0 AS passed, 
												0 AS shelved,
												sum(testtime) AS testtime
								FROM      builds_unittestv2
								WHERE     result = 'Inconclusive' AND shelved = 0
								GROUP BY  buildid, assemblyname, namespace, fixture)
							UNION
								SELECT    buildid, assemblyname, fixture, namespace,
												0 AS errors,
												0 AS failed,
												0 AS fixed,
												0 AS inconclusive,
												count(result) AS newfailures,
												0 AS notrun,
												0 AS passed, 
												0 AS shelved,
												0 AS testtime
								FROM      builds_unittestv2
								WHERE     success = 0 AND executed = 1 AND changed = 1 AND shelved = 0
								GROUP BY  buildid, assemblyname, namespace, fixture)
							UNION
								SELECT    buildid, assemblyname, fixture, namespace,
												0 AS errors,
												0 AS failed,
												0 AS fixed,
												0 AS inconclusive,
												0 AS newfailures,
												count(result) AS notrun,
												0 AS passed, 
												0 AS shelved,
												sum(testtime) AS testtime
								FROM      builds_unittestv2
								WHERE     executed = 0 AND shelved = 0
								GROUP BY  buildid, assemblyname, namespace, fixture)
							UNION
								SELECT	buildid, assemblyname, fixture, namespace,
												0 AS errors,
												0 AS failed,
												0 AS fixed,
												0 AS inconclusive,
												0 AS newfailures,
												0 AS notrun,
												count(result) AS passed, 
												0 AS shelved,
												sum(testtime) AS testtime
									FROM	builds_unittestv2
									WHERE	result = 'Success' AND shelved = 0
									GROUP BY	buildid, assemblyname, namespace, fixture)
							UNION
								SELECT    buildid, assemblyname, fixture, namespace,
												0 AS errors,
												0 AS failed,
												0 AS fixed,
												0 AS inconclusive,
												0 AS newfailures,
												0 AS notrun,
												0 AS passed, 
												count(result) AS shelved,
												sum(testtime) AS testtime
								FROM      builds_unittestv2
								WHERE     shelved = 1
								GROUP BY  buildid, assemblyname, namespace, fixture) x
						GROUP BY x.buildid, x.assemblyname, x.namespace, x.fixture";

		/// <summary>
		/// Postgres version of the same fixture view with the same eight branches. result is cast
		/// to text and compared with text literals, and the boolean columns are compared with true
		/// and false instead of 0 and 1. Any change to the categories must be made in both versions
		/// to keep the two databases' counts equal.
		/// </summary>
		private static readonly string UnitTestFixtureSummaryV2ViewPG = @"CREATE VIEW builds_unittestfituresummaryv2_view AS
				SELECT			x.buildid, x.assemblyname, x.namespace, x.fixture,
								sum(x.notrun) AS notrun,
								sum(x.passed) AS passed,
								sum(x.failed) AS failed, 
								sum(x.errors) AS errors,
								sum(x.newfailures) AS newfailures,
								sum(x.fixed) AS fixed,
								sum(x.inconclusive) AS inconclusive,
								sum(x.shelved) AS shelved,
								sum(x.testtime) AS testtime,
								sum(x.errors + x.passed + x.failed + x.notrun + x.inconclusive + x.shelved) as total
				FROM ((((((((SELECT		buildid, assemblyname, fixture, namespace,
										count(result) AS errors,
										0 AS failed,
										0 AS fixed,
										0 AS inconclusive,
										0 AS newfailures,
										0 AS notrun,
										0 AS passed, 
										0 AS shelved,
										sum(testtime) AS testtime
							FROM		builds_unittestv2
							WHERE		result::text = 'Error'::text AND shelved = false
							GROUP BY	buildid, assemblyname, namespace, fixture)
						UNION
							SELECT		buildid, assemblyname, fixture, namespace,
										0 AS errors,
										count(result) AS failed,
										0 AS fixed,
										0 AS inconclusive,
										0 AS newfailures,
										0 AS notrun,
										0 AS passed, 
										0 AS shelved,
										sum(testtime) AS testtime
							FROM		builds_unittestv2
							WHERE		result::text = 'Failure'::text AND shelved = false
							GROUP BY	buildid, assemblyname, namespace, fixture)
						UNION
							SELECT		buildid, assemblyname, fixture, namespace,
										0 AS errors,
										0 AS failed,
										count(result) AS fixed,
										0 AS inconclusive,
										0 AS newfailures,
										0 AS notrun,
										0 AS passed, 
										0 AS shelved,
										0 AS testtime
							FROM		builds_unittestv2
							WHERE		result::text = 'Success'::text AND changed = true AND shelved = false
							GROUP BY	buildid, assemblyname, namespace, fixture)
						UNION
							SELECT		buildid, assemblyname, fixture, namespace,
										0 AS errors,
										0 AS failed,
										0 AS fixed,
										count(result) AS inconclusive,
										0 AS newfailures,
										0 AS notrun,
										0 AS passed, 
										0 AS shelved,
										sum(testtime) AS testtime
							FROM		builds_unittestv2
							WHERE		result::text = 'Inconclusive'::text AND shelved = false
							GROUP BY	buildid, assemblyname, namespace, fixture)
						UNION 
							SELECT		buildid, assemblyname, fixture, namespace,
										0 AS errors,
										0 AS failed,
										0 AS fixed,
										0 AS inconclusive,
										count(result) AS newfailures,
										0 AS notrun,
										0 AS passed, 
										0 AS shelved,
										0 AS testtime
							FROM		builds_unittestv2
							WHERE		success = false AND executed = true AND changed = true AND shelved = false
							GROUP BY	buildid, assemblyname, namespace, fixture)
						UNION 
							SELECT		buildid, assemblyname, fixture, namespace,
										0 AS errors,
										0 AS failed,
										0 AS fixed,
										0 AS inconclusive,
										0 AS newfailures,
										count(result) AS notrun,
										0 AS passed, 
										0 AS shelved,
										sum(testtime) AS testtime
							FROM		builds_unittestv2
							WHERE		executed = false AND shelved = false
							GROUP BY	buildid, assemblyname, namespace, fixture)
						UNION
							SELECT		buildid, assemblyname, fixture, namespace, 
										0 AS errors,
										0 AS failed,
										0 AS fixed,
										0 AS inconclusive,
										0 AS newfailures,
										0 AS notrun,
										count(result) AS passed, 
										0 AS shelved,
										sum(testtime) AS testtime
							FROM		builds_unittestv2
							WHERE		result::text = 'Success'::text AND shelved = false
							GROUP BY	buildid, assemblyname, namespace, fixture)
						UNION
							SELECT		buildid, assemblyname, fixture, namespace,
										0 AS errors,
										0 AS failed,
										0 AS fixed,
										0 AS inconclusive,
										0 AS newfailures,
										0 AS notrun,
										0 AS passed, 
										count(result) AS shelved,
										sum(testtime) AS testtime
							FROM		builds_unittestv2
							WHERE		shelved = true
							GROUP BY	buildid, assemblyname, namespace, fixture) x
			  GROUP BY x.buildid, x.assemblyname, x.namespace, x.fixture";
	}
}
