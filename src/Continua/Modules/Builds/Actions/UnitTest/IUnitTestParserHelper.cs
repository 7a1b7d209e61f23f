using Continua.Modules.Builds.API.Actions;

namespace Continua.Modules.Builds.Actions.UnitTest
{
	/// <summary>
	/// Unit test parser helper
	/// </summary>
	public interface IUnitTestParserHelper
	{
		/// <summary>
		/// Whether test results are validated against the schema
		/// </summary>
		bool ValidateTestResultsAgainstSchema { get; set; }

		/// <summary>
		/// Parse the unit test results
		/// </summary>
		/// <param name="context">Build stepping context</param>
		/// <returns>Parse result</returns>
		UnitTestParseResult Parse(IBuildSteppingContext context);

		/// <summary>
		/// Console output
		/// </summary>
		string ConsoleOutput { get; set; }

		/// <summary>
		/// Report file
		/// </summary>
		string ReportFile { get; set; }

		/// <summary>
		/// Parse the report file
		/// </summary>
		/// <param name="context">Build stepping context</param>
		/// <returns>Parse result</returns>
		UnitTestParseResult ParseReport(IBuildSteppingContext context);

		/// <summary>
		/// Parse the console output
		/// </summary>
		/// <param name="context">Build stepping context</param>
		/// <returns>Parse result</returns>
		UnitTestParseResult ParseOutput(IBuildSteppingContext context);
	}
}
