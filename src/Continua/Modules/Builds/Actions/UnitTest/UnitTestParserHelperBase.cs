/*
 * Chooses between parsing a report file and parsing captured console output, and converts any
 * failure into a build-stepping exception. Subclasses supply the two parse methods and read
 * ConsoleOutput or ReportFile, which are set before Parse is called. Parse uses the report
 * whenever ReportFile is not blank.
 */
using System;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.UnitTest
{
    public abstract class UnitTestParserHelperBase : IUnitTestParserHelper
    {
        public abstract UnitTestParseResult ParseReport(IBuildSteppingContext context);
        public abstract UnitTestParseResult ParseOutput(IBuildSteppingContext context);

        public UnitTestParseResult Parse(IBuildSteppingContext context)
        {
            try
            {
                return String.IsNullOrWhiteSpace(ReportFile) ? ParseOutput(context) : ParseReport(context);
            }
            catch (ParsingException pe)
            {
                // A ParsingException keeps its type and gains a prefixed message; any other
                // exception becomes a SteppingException naming the input, which for console output
                // embeds the whole output text.
                throw new ParsingException("An error occurred while parsing unit test output. " + pe.Message, pe);
            }
            catch (Exception ex)
            {
                var targetName = String.IsNullOrWhiteSpace(ReportFile)
                    ? "console output: " + ConsoleOutput
                    : "report file: " + ReportFile;

                throw new SteppingException("An error occurred while parsing " + targetName, ex);
            }
        }

        public string ConsoleOutput { get; set; }

        public string ReportFile { get; set; }

        public bool GenerateReportFromOutput { get; set; }

        public bool ValidateTestResultsAgainstSchema { get; set; }
    }
}
