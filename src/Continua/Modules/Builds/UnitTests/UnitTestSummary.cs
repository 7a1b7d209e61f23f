using System;

namespace Continua.Modules.Builds.UnitTests
{
	/// <summary>
	/// Displays summary information for a unit test.
	/// </summary>
	public class UnitTestSummary
	{
		public UnitTestSummary()
		{

		}

		/// <summary>
		/// Assembly-level summary: Namespace and Fixture stay null, which marks the level of the
		/// summary.
		/// </summary>
		public UnitTestSummary(UnitTestAssemblySummaryEntityBase u)
		{
			BuildId = u.BuildId;
			NotRun = u.NotRun;
			Passed = u.Passed;
			Failed = u.Failed;
			Errors = u.Errors;
			NewFailures = u.NewFailures;
			Fixed = u.Fixed;
			Inconclusive = u.Inconclusive;
			AssemblyName = u.AssemblyName;
			TestTime = u.TestTime;
			Total = u.Total;
			Shelved = u.Shelved;
		}

		/// <summary>
		/// Namespace-level summary: Fixture stays null.
		/// </summary>
		public UnitTestSummary(UnitTestNamespaceSummaryEntityBase u)
		{
			BuildId = u.BuildId;
			NotRun = u.NotRun;
			Passed = u.Passed;
			Failed = u.Failed;
			Errors = u.Errors;
			NewFailures = u.NewFailures;
			Fixed = u.Fixed;
			Inconclusive = u.Inconclusive;
			AssemblyName = u.AssemblyName;
			Namespace = u.Namespace;
			TestTime = u.TestTime;
			Total = u.Total;
			Shelved = u.Shelved;
		}

		/// <summary>
		/// Fixture-level summary: every name field is set. Id and SummaryIsShelved are not copied
		/// by any constructor and keep their defaults, 0 and false.
		/// </summary>
		public UnitTestSummary(UnitTestFixtureSummaryEntityBase u)
		{
			BuildId = u.BuildId;
			NotRun = u.NotRun;
			Passed = u.Passed;
			Failed = u.Failed;
			Errors = u.Errors;
			NewFailures = u.NewFailures;
			Fixed = u.Fixed;
			Inconclusive = u.Inconclusive;
			AssemblyName = u.AssemblyName;
			Namespace = u.Namespace;
			Fixture = u.Fixture;
			TestTime = u.TestTime;
			Total = u.Total;
			Shelved = u.Shelved;
		}

		/// <summary>
		/// The ID of the summary in the database.
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// The ID of the build this summary is for.
		/// </summary>
		public int BuildId { get; set; }

		/// <summary>
		/// The number of tests with a status of not run.
		/// </summary>
		public int NotRun { get; set; }

		/// <summary>
		/// The number of tests with a status of passed.
		/// </summary>
		public int Passed { get; set; }

		/// <summary>
		/// The number of tests with a status of failed.
		/// </summary>
		public int Failed { get; set; }

		/// <summary>
		/// The number of tests with a status of errored.
		/// </summary>
		public int Errors { get; set; }

		/// <summary>
		/// The number of tests with a status of new failure.
		/// </summary>
		public int NewFailures { get; set; }

		/// <summary>
		/// The number of tests with a status of fixed.
		/// </summary>
		public int Fixed { get; set; }

		/// <summary>
		/// The total number of tests.
		/// </summary>
		public int Total { get; set; }

		/// <summary>
		/// The assembly name.
		/// </summary>
		public string AssemblyName { get; set; }

		/// <summary>
		/// The namespace.
		/// </summary>
		public string Namespace { get; set; }

		/// <summary>
		/// The fixture.
		/// </summary>
		public string Fixture { get; set; }

		/// <summary>
		/// The aggregated test time in milliseconds.
		/// </summary>
		public Decimal TestTime { get; set; }

		/// <summary>
		/// The number of tests that are inconclusive.
		/// </summary>
		public Int32 Inconclusive { get; set; }

		/// <summary>
		/// The number of tests shelved.
		/// </summary>
		public Int32 Shelved { get; set; }

		/// <summary>
		/// Gets or sets whether the summary has been shelved - either directly or because of the fixture / namespace / assembly it belongs to.
		/// </summary>
		public Boolean SummaryIsShelved { get; set; }
	}
}
