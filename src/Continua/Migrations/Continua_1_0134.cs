/*
 * Replaces the three stacked unit-test summary views so that tests that were not executed no
 * longer count as new failures. The per-fixture view is the only one that reads builds_unittest
 * directly, and it comes in a SQL Server and a PostgreSQL form. The namespace view sums the
 * fixture view, and the assembly view sums the namespace view. Up drops all three from the top of
 * the stack down, then rebuilds them from the bottom up, because each view can only be created
 * once its source view exists.
 */
using System;
using FluentMigrator;

namespace Continua.Migrations
{
	/// <summary>
	/// FluentMigrator applies migrations in ascending version order, so 134 runs after every
	/// lower-numbered migration. Whichever earlier migration created these views must already have
	/// run, or the DROP VIEW statements in Up fail.
	/// </summary>
	[Migration( 134L, "Unit summary view corrected to no include 'Not Run' tests in new failures." )]
	public class Continua_1_0134:Migration
	{
		/// <summary>
		/// Rolls namespace rows up to one row per build and assembly by summing every counter,
		/// total included. {0} is the view being created and {1} is its source, the namespace view.
		/// For example, two namespaces with passed 4 and 6 in the same build and assembly give
		/// passed 10. The SQL has no dialect-specific syntax, so one text serves both databases.
		/// </summary>
		private static readonly string UnitTestAssemblySummaryView	= String.Format( @"CREATE VIEW {0} AS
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
									FROM		{1}
									GROUP BY	buildid, assemblyname", "builds_unittestassemblysummary_view", "builds_unittestnamespacesummary_view" );

		/// <summary>
		/// Same roll-up one level lower: sums fixture-view rows into one row per build, assembly
		/// and namespace. It reads builds_unittestfixturesummary_view, so it can only be created
		/// after one of the dialect-specific fixture views.
		/// </summary>
		private static readonly string UnitTestNamespaceSummaryView	= String.Format( @"CREATE VIEW {0} AS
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
									FROM		{1}
									GROUP BY	buildid, assemblyname, namespace", "builds_unittestnamespacesummary_view", "builds_unittestfixturesummary_view" );

		private static readonly string UnitTestFixtureSummaryViewSS	= String.Format( @"CREATE VIEW {0} AS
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
												0 AS testtime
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
												0 AS testtime
									FROM      builds_unittest
									WHERE     builds_unittest.success = 0 AND builds_unittest.executed = 1 AND builds_unittest.changed = 1 AND builds_unittest.shelved = 0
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
						GROUP BY x.buildid, x.assemblyname, x.namespace, x.fixture", "builds_unittestfixturesummary_view" );

		/// <summary>
		/// PostgreSQL form of the same fixture view, with the same eight branches, filters and
		/// total formula as the SQL Server text. The differences are that flags are compared with
		/// true and false, and result is cast to text (result::text = 'Error'::text) before
		/// comparison. Any change to the categories or the total has to be made in both texts, or
		/// the two databases will report different numbers.
		/// </summary>
		private static readonly string UnitTestFixtureSummaryViewPG	= String.Format( @"CREATE VIEW {0} AS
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
										0 AS testtime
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
										0 AS testtime
							FROM		builds_unittest
							WHERE		builds_unittest.success = false AND builds_unittest.executed = true AND builds_unittest.changed = true AND builds_unittest.shelved = false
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
			  GROUP BY x.buildid, x.assemblyname, x.namespace, x.fixture", "builds_unittestfixturesummary_view" );

		/// <summary>
		/// Rebuilds the three views in dependency order. Between the drops and the creates, no
		/// summary view exists.
		/// </summary>
		public override void Up()
		{
			// Drops start with the assembly view and finish with the fixture view, because a view
			// cannot be dropped while another view still selects from it.
			Execute.Sql( "DROP VIEW builds_unittestassemblysummary_view" );
			Execute.Sql( "DROP VIEW builds_unittestnamespacesummary_view" );
            Execute.Sql("DROP VIEW builds_unittestfixturesummary_view");

            // Only the statement whose database condition matches the running provider executes.
            // The two unconditional creates that follow select from the fixture view, so one of
            // these two branches must have created it.
            IfDatabase( "postgres" ).Execute.Sql( UnitTestFixtureSummaryViewPG );
            IfDatabase("sqlserver").Execute.Sql(UnitTestFixtureSummaryViewSS);
            // The namespace view is created before the assembly view, because the assembly view's
            // FROM clause names it.
            Execute.Sql( UnitTestNamespaceSummaryView );
			Execute.Sql( UnitTestAssemblySummaryView );
		}

		/// <summary>
		/// Down does nothing. Rolling back past version 134 leaves the views exactly as Up created
		/// them.
		/// </summary>
		public override void Down()
		{
		}
	}
}
