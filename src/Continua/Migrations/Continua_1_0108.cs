/*
 * Gives five text columns of builds_unittest a 256-character, non-nullable string type and
 * restores the three unit-test summary views that read from that table. Up drops the views from
 * the top of their dependency chain down. It then cuts over-long values to 256 characters, drops
 * any existing indexes on the affected columns, alters the columns and recreates the indexes.
 * Last, it recreates the views from the bottom up. The fixture view has separate SQL Server and
 * PostgreSQL texts because the two dialects differ in boolean and text comparisons, while the
 * namespace and assembly views are shared by both.
 */
using System;
using FluentMigrator;

namespace Continua.Migrations
{
    /// <summary>
    /// Version 108 places this migration after every lower-numbered one in FluentMigrator's
    /// ordering; the description string is recorded text only.
    /// </summary>
    [Migration(108, "Fix unit tests max lengths")]
    public class Continua_1_0108 : Migration
    {
        /// <summary>
        /// Assembly-level rollup built on the namespace view: for each build and assembly it sums
        /// every count column and testtime over that assembly's namespaces, carrying total through
        /// as a sum. The interpolation holes hold only string literals, so the resulting SQL is
        /// fixed text, the same on both providers. It can only be created once the namespace view
        /// exists.
        /// </summary>
        public static string UnitTestAssemblySummaryView = $@"CREATE VIEW {"builds_unittestassemblysummary_view"} AS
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
									FROM		{"builds_unittestnamespacesummary_view"}
									GROUP BY	buildid, assemblyname";

        /// <summary>
        /// Namespace-level rollup over the fixture view, grouped by build, assembly and namespace.
        /// Example: fixtures A (passed 3, total 5) and B (passed 2, total 2) in one namespace of
        /// one build give passed 5, total 7.
        /// </summary>
        public static string UnitTestNamespaceSummaryView = $@"CREATE VIEW {"builds_unittestnamespacesummary_view"} AS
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
									FROM		{"builds_unittestfixturesummary_view"}
									GROUP BY	buildid, assemblyname, namespace";

        /// <summary>
        /// SQL Server form of the fixture view, which compares bit columns with 0 and 1. Eight
        /// grouped subqueries over builds_unittest each count one category per build, assembly,
        /// namespace and fixture, put that count in their own column with zeros elsewhere, and sum
        /// testtime; the outer query adds them up per fixture. total counts errors, passed, failed,
        /// notrun, inconclusive and shelved, but not fixed or newfailures. fixed also needs result
        /// 'Success', so those rows are already in passed. Example: three unshelved Success rows
        /// (one changed), one Failure and one shelved row give passed 3, fixed 1, failed 1, shelved
        /// 1, total 5.
        /// </summary>
        public static string UnitTestFixtureSummaryViewSS = $@"CREATE VIEW {"builds_unittestfixturesummary_view"} AS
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
										FROM(((((((( SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
																count(builds_unittest.result) AS errors,
																0 AS failed,
																0 AS fixed,
																0 AS inconclusive,
																0 AS newfailures,
																0 AS notrun,
																0 AS passed, 
																0 AS shelved,
																sum(builds_unittest.testtime) AS testtime
													FROM      builds_unittest
													WHERE     builds_unittest.result = 'Error' AND builds_unittest.shelved = 0
													GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
												UNION
													SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
																0 AS errors,
																count(builds_unittest.result) AS failed,
																0 AS fixed,
																0 AS inconclusive,
																0 AS newfailures,
																0 AS notrun,
																0 AS passed, 
																0 AS shelved,
																sum(builds_unittest.testtime) AS testtime
													FROM      builds_unittest
													WHERE     builds_unittest.result = 'Failure' AND builds_unittest.shelved = 0
													GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
												UNION
													SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
																0 AS errors,
																0 AS failed,
																count(builds_unittest.result) AS fixed,
																0 AS inconclusive,
																0 AS newfailures,
																0 AS notrun,
																0 AS passed, 
																0 AS shelved,
																sum(builds_unittest.testtime) AS testtime
													FROM      builds_unittest
													WHERE     builds_unittest.result = 'Success' AND builds_unittest.changed = 1 AND builds_unittest.shelved = 0
													GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
												UNION
													SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
																0 AS errors,
																0 AS failed,
																0 AS fixed,
																count(builds_unittest.result) AS inconclusive,
																0 AS newfailures,
																0 AS notrun,
																0 AS passed, 
																0 AS shelved,
																sum(builds_unittest.testtime) AS testtime
													FROM      builds_unittest
													WHERE     builds_unittest.result = 'Inconclusive' AND builds_unittest.shelved = 0
													GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
												UNION
													SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
																0 AS errors,
																0 AS failed,
																0 AS fixed,
																0 AS inconclusive,
																count(builds_unittest.result) AS newfailures,
																0 AS notrun,
																0 AS passed, 
																0 AS shelved,
																sum(builds_unittest.testtime) AS testtime
													FROM      builds_unittest
													WHERE     builds_unittest.success = 0 AND builds_unittest.changed = 1 AND builds_unittest.shelved = 0
													GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
												UNION
													SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
																0 AS errors,
																0 AS failed,
																0 AS fixed,
																0 AS inconclusive,
																0 AS newfailures,
																count(builds_unittest.result) AS notrun,
																0 AS passed, 
																0 AS shelved,
																sum(builds_unittest.testtime) AS testtime
													FROM      builds_unittest
													WHERE     builds_unittest.executed = 0 AND builds_unittest.shelved = 0
													GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
												UNION
													SELECT	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
																0 AS errors,
																0 AS failed,
																0 AS fixed,
																0 AS inconclusive,
																0 AS newfailures,
																0 AS notrun,
																count(builds_unittest.result) AS passed, 
																0 AS shelved,
																sum(builds_unittest.testtime) AS testtime
													FROM	builds_unittest
													WHERE	builds_unittest.result = 'Success' AND builds_unittest.shelved = 0
													GROUP BY	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
												UNION
													SELECT    builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
																0 AS errors,
																0 AS failed,
																0 AS fixed,
																0 AS inconclusive,
																0 AS newfailures,
																0 AS notrun,
																0 AS passed, 
																count(builds_unittest.result) AS shelved,
																sum(builds_unittest.testtime) AS testtime
													FROM      builds_unittest
													WHERE     builds_unittest.shelved = 1
													GROUP BY  builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture) x
										GROUP BY x.buildid, x.assemblyname, x.namespace, x.fixture";

        /// <summary>
        /// PostgreSQL form of the same fixture view: result is cast to text for the string
        /// comparisons and the flag columns are compared with true and false. UNION removes
        /// duplicate rows, but none are lost here. Each branch puts its count in a different
        /// column, and that count is at least 1 for any group because result is non-nullable once
        /// Up has altered it. Within one branch the group keys are distinct. Each branch lists
        /// fixture before namespace, and UNION matches columns by position, so an edit must keep
        /// that order in every branch.
        /// </summary>
        public static string UnitTestFixtureSummaryViewPG = $@"CREATE VIEW {"builds_unittestfixturesummary_view"} AS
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
				FROM ((((((((SELECT		builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
											count(builds_unittest.result) AS errors,
											0 AS failed,
											0 AS fixed,
											0 AS inconclusive,
											0 AS newfailures,
											0 AS notrun,
											0 AS passed, 
											0 AS shelved,
											sum(builds_unittest.testtime) AS testtime
							FROM		builds_unittest
							WHERE		builds_unittest.result::text = 'Error'::text AND builds_unittest.shelved = false
							GROUP BY	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
						UNION
							SELECT		builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
											0 AS errors,
											count(builds_unittest.result) AS failed,
											0 AS fixed,
											0 AS inconclusive,
											0 AS newfailures,
											0 AS notrun,
											0 AS passed, 
											0 AS shelved,
											sum(builds_unittest.testtime) AS testtime
							FROM		builds_unittest
							WHERE		builds_unittest.result::text = 'Failure'::text AND builds_unittest.shelved = false
							GROUP BY	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
						UNION
							SELECT		builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
											0 AS errors,
											0 AS failed,
											count(builds_unittest.result) AS fixed,
											0 AS inconclusive,
											0 AS newfailures,
											0 AS notrun,
											0 AS passed, 
											0 AS shelved,
											sum(builds_unittest.testtime) AS testtime
							FROM		builds_unittest
							WHERE		builds_unittest.result::text = 'Success'::text AND builds_unittest.changed = true AND builds_unittest.shelved = false
							GROUP BY	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
						UNION
							SELECT		builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
											0 AS errors,
											0 AS failed,
											0 AS fixed,
											count(builds_unittest.result) AS inconclusive,
											0 AS newfailures,
											0 AS notrun,
											0 AS passed, 
											0 AS shelved,
											sum(builds_unittest.testtime) AS testtime
							FROM		builds_unittest
							WHERE		builds_unittest.result::text = 'Inconclusive'::text AND builds_unittest.shelved = false
							GROUP BY	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
						UNION 
							SELECT		builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
											0 AS errors,
											0 AS failed,
											0 AS fixed,
											0 AS inconclusive,
											count(builds_unittest.result) AS newfailures,
											0 AS notrun,
											0 AS passed, 
											0 AS shelved,
											sum(builds_unittest.testtime) AS testtime
							FROM		builds_unittest
							WHERE		builds_unittest.success = false AND builds_unittest.changed = true AND builds_unittest.shelved = false
							GROUP BY	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
						UNION 
							SELECT		builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
											0 AS errors,
											0 AS failed,
											0 AS fixed,
											0 AS inconclusive,
											0 AS newfailures,
											count(builds_unittest.result) AS notrun,
											0 AS passed, 
											0 AS shelved,
											sum(builds_unittest.testtime) AS testtime
							FROM		builds_unittest
							WHERE		builds_unittest.executed = false AND builds_unittest.shelved = false
							GROUP BY	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
						UNION
							SELECT		builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace, 
											0 AS errors,
											0 AS failed,
											0 AS fixed,
											0 AS inconclusive,
											0 AS newfailures,
											0 AS notrun,
											count(builds_unittest.result) AS passed, 
											0 AS shelved,
											sum(builds_unittest.testtime) AS testtime
							FROM		builds_unittest
							WHERE		builds_unittest.result::text = 'Success'::text AND builds_unittest.shelved = false
							GROUP BY	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture)
						UNION
							SELECT		builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.fixture, builds_unittest.namespace,
											0 AS errors,
											0 AS failed,
											0 AS fixed,
											0 AS inconclusive,
											0 AS newfailures,
											0 AS notrun,
											0 AS passed, 
											count(builds_unittest.result) AS shelved,
											sum(builds_unittest.testtime) AS testtime
							FROM		builds_unittest
							WHERE		builds_unittest.shelved = true
							GROUP BY	builds_unittest.buildid, builds_unittest.assemblyname, builds_unittest.namespace, builds_unittest.fixture) x
			  GROUP BY x.buildid, x.assemblyname, x.namespace, x.fixture";

        /// <summary>
        /// The steps run in order and each depends on the one before. Views and indexes that
        /// reference the columns are removed before the column types change. Long values are
        /// shortened before the columns get the 256 limit. Views and indexes are rebuilt only after
        /// the new column types are in place.
        /// </summary>
        public override void Up()
        {
            // Drop current views so we can alter the table column
            Execute.Sql("DROP VIEW builds_unittestassemblysummary_view");
            // The assembly view reads the namespace view, which reads the fixture view, so the
            // views are dropped from the top of that chain; on PostgreSQL, dropping a view that
            // another view still selects from fails. These statements have no existence guard, so
            // Up fails if any of the three views is missing.
            Execute.Sql("DROP VIEW builds_unittestnamespacesummary_view");
            // The fixture view goes last, after both views built on it are gone.
            Execute.Sql("DROP VIEW builds_unittestfixturesummary_view");

            // Truncate all data to 256 characters before altering the table's column type
            string pgSqlUpdate = $"UPDATE {"builds_unittest"} SET {"assemblyname"} = LEFT({"assemblyname"}, {256}) WHERE {"LENGTH"}({"assemblyname"}) > {256}";
            // Each column gets a provider pair: PostgreSQL measures with LENGTH, SQL Server with
            // LEN, and both keep the first 256 characters through LEFT. Example: a 300-character
            // assemblyname becomes its first 256 characters; one of exactly 256 fails the > 256
            // test and is left alone; a null fails the test too and stays null.
            string ssSqlUpdate = $"UPDATE {"builds_unittest"} SET {"assemblyname"} = LEFT({"assemblyname"}, {256}) WHERE {"LEN"}({"assemblyname"}) > {256}";
            // IfDatabase runs each statement only on the matching provider, so one of each pair
            // executes; on any other provider neither runs and over-long values remain.
            IfDatabase("postgres").Execute.Sql(pgSqlUpdate);
            IfDatabase("sqlserver").Execute.Sql(ssSqlUpdate);

            // Same truncation for fixture; every column given a 256 length below is truncated
            // first in the same way.
            pgSqlUpdate = $"UPDATE {"builds_unittest"} SET {"fixture"} = LEFT({"fixture"}, {256}) WHERE {"LENGTH"}({"fixture"}) > {256}";
            ssSqlUpdate = $"UPDATE {"builds_unittest"} SET {"fixture"} = LEFT({"fixture"}, {256}) WHERE {"LEN"}({"fixture"}) > {256}";
            IfDatabase("postgres").Execute.Sql(pgSqlUpdate);
            IfDatabase("sqlserver").Execute.Sql(ssSqlUpdate);

            pgSqlUpdate = $"UPDATE {"builds_unittest"} SET {"namespace"} = LEFT({"namespace"}, {256}) WHERE {"LENGTH"}({"namespace"}) > {256}";
            ssSqlUpdate = $"UPDATE {"builds_unittest"} SET {"namespace"} = LEFT({"namespace"}, {256}) WHERE {"LEN"}({"namespace"}) > {256}";
            IfDatabase("postgres").Execute.Sql(pgSqlUpdate);
            IfDatabase("sqlserver").Execute.Sql(ssSqlUpdate);

            // name is truncated and altered like the others even though none of the three views
            // select it.
            pgSqlUpdate = $"UPDATE {"builds_unittest"} SET {"name"} = LEFT({"name"}, {256}) WHERE {"LENGTH"}({"name"}) > {256}";
            ssSqlUpdate = $"UPDATE {"builds_unittest"} SET {"name"} = LEFT({"name"}, {256}) WHERE {"LEN"}({"name"}) > {256}";
            IfDatabase("postgres").Execute.Sql(pgSqlUpdate);
            IfDatabase("sqlserver").Execute.Sql(ssSqlUpdate);

            // result holds the category text the views compare against ('Error', 'Failure',
            // 'Success', 'Inconclusive'); those are far shorter than 256, so only longer values
            // are changed here.
            pgSqlUpdate = $"UPDATE {"builds_unittest"} SET {"result"} = LEFT({"result"}, {256}) WHERE {"LENGTH"}({"result"}) > {256}";
            ssSqlUpdate = $"UPDATE {"builds_unittest"} SET {"result"} = LEFT({"result"}, {256}) WHERE {"LEN"}({"result"}) > {256}";
            IfDatabase("postgres").Execute.Sql(pgSqlUpdate);
            IfDatabase("sqlserver").Execute.Sql(ssSqlUpdate);

            // Delete any current indexes on the table
            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_assemblyname").Exists())
                Delete.Index("ix_builds_unittest_assemblyname").OnTable("builds_unittest");

            // Each drop is guarded by an existence check against the live schema, so an index
            // absent from a given database is skipped instead of failing the migration. Every
            // index dropped here includes assemblyname, namespace, fixture or name, which are
            // among the columns altered next.
            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_executed_buildid_assemblyname_namespace_fixture").Exists())
                Delete.Index("ix_builds_unittest_executed_buildid_assemblyname_namespace_fixture").OnTable("builds_unittest");

            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_fixture").Exists())
                Delete.Index("ix_builds_unittest_fixture").OnTable("builds_unittest");

            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_name").Exists())
                Delete.Index("ix_builds_unittest_name").OnTable("builds_unittest");

            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_namespace").Exists())
                Delete.Index("ix_builds_unittest_namespace").OnTable("builds_unittest");

            // This index also covers shelved and testtime; it is rebuilt below with the same
            // column order.
            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_shelved_buildid_assemblyname_namespace_fixture_testtime").Exists())
                Delete.Index("ix_builds_unittest_shelved_buildid_assemblyname_namespace_fixture_testtime").OnTable("builds_unittest");
            
            if (Schema.Table("builds_unittest").Index("ix_builds_unittest_success_changed_buildid_assemblyname_namespace_fixture").Exists())
                Delete.Index("ix_builds_unittest_success_changed_buildid_assemblyname_namespace_fixture").OnTable("builds_unittest");

            // Alter the column types
            Alter.Column("assemblyname").OnTable("builds_unittest").AsString(256).NotNullable();
            // These alters run after the truncation so every existing value fits in 256
            // characters. NotNullable means a null already present in any of these columns would
            // make the alter fail, because the truncation updates never touch nulls.
            Alter.Column("fixture").OnTable("builds_unittest").AsString(256).NotNullable();
            Alter.Column("namespace").OnTable("builds_unittest").AsString(256).NotNullable();
            Alter.Column("name").OnTable("builds_unittest").AsString(256).NotNullable();
            // result becomes non-nullable here, which the views rely on for count(result) to count
            // every row in a group.
            Alter.Column("result").OnTable("builds_unittest").AsString(256).NotNullable();

            // Create new indexes on the table's columns
            Create.Index().OnTable("builds_unittest").OnColumn("assemblyname").Ascending();
            // These indexes are created without names, so their names come from FluentMigrator's
            // generator, not from the fixed names checked above.
            Create.Index().OnTable("builds_unittest").OnColumn("namespace").Ascending();
            Create.Index().OnTable("builds_unittest").OnColumn("fixture").Ascending();
            Create.Index().OnTable("builds_unittest").OnColumn("name").Ascending();
            // The composite indexes lead with the flag a view branch filters on (executed for
            // notrun, shelved for shelved, success and changed for newfailures), followed by the
            // view's grouping columns.
            Create.Index().OnTable("builds_unittest").OnColumn("executed").Ascending().OnColumn("buildid").Ascending().OnColumn("assemblyname").Ascending().OnColumn("namespace").Ascending().OnColumn("fixture").Ascending();
            // The shelved index also carries testtime, which every branch sums alongside its
            // count.
            Create.Index().OnTable("builds_unittest").OnColumn("shelved").Ascending().OnColumn("buildid").Ascending().OnColumn("assemblyname").Ascending().OnColumn("namespace").Ascending().OnColumn("fixture").Ascending().OnColumn("testtime").Ascending();
            Create.Index().OnTable("builds_unittest").OnColumn("success").Ascending().OnColumn("changed").Ascending().OnColumn("buildid").Ascending().OnColumn("assemblyname").Ascending().OnColumn("namespace").Ascending().OnColumn("fixture").Ascending();

            // Recreate the views
            IfDatabase("postgres").Execute.Sql(UnitTestFixtureSummaryViewPG);

            // Views are recreated bottom-up: the fixture view first, in the provider's own
            // dialect, because the namespace view selects from it. Only PostgreSQL and SQL Server
            // get a fixture view; on any other provider none is created before the shared views
            // that need it.
            IfDatabase("sqlserver").Execute.Sql(UnitTestFixtureSummaryViewSS);

            // The namespace view follows the fixture view, and the assembly view follows the
            // namespace view, the reverse of the drop order.
            Execute.Sql(UnitTestNamespaceSummaryView);

            Execute.Sql(UnitTestAssemblySummaryView);
        }

        /// <summary>
        /// Down has no steps, so rolling back this version leaves the 256-length non-nullable
        /// columns, the truncated text, the rebuilt indexes and the recreated views as Up left
        /// them.
        /// </summary>
        public override void Down()
        {
        }
    }
}
