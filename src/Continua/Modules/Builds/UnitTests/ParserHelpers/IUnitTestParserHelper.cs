/*
 * Parses a unit test report file within a build step context into a result.
 */
using Continua.Modules.Builds.API.Actions;

namespace Continua.Modules.Builds.UnitTests.ParserHelpers {
    public interface IUnitTestParserHelper {
        UnitTestParseResult ParseReport(IBuildSteppingContext context, string reportFilename);
    }
}
