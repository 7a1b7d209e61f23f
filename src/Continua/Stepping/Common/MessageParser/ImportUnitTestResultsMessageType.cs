/*
 * Parses a request to import unit test result files. It reads the parser type, the file patterns,
 * whether the import is quiet, and whether test errors or test failures fail the build.
 */
using System;
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public class ImportUnitTestResultsMessageType : BuildActionMessageType
    {
        public UnitTestParserType Type { get; private set; }
        public string FilePatterns { get; private set; }
        public bool FailIfTestErrors { get; private set; }
        public bool FailIfTestFails { get; private set; }
        public bool Quiet { get; private set; }

        public ImportUnitTestResultsMessageType(string raw) : base(raw) { }

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            // Reset on each call, so a missing type, or one that matches no enum name, leaves
            // Unsupported; the name match ignores case.
            Type = UnitTestParserType.Unsupported;
            if (parameters.TryGetValue("type", out string type))
            {
                if(Enum.TryParse(type, true, out UnitTestParserType resultType))
                {
                    Type = resultType;
                }
            }

            if (parameters.TryGetValue("filepatterns", out string filePatterns))
                FilePatterns = filePatterns;

            // Both failure flags default to true. Only a value that Boolean.TryParse reads as
            // false, such as "False", turns one off; unparsable text keeps true.
            FailIfTestErrors = true;
            if(parameters.TryGetValue("failiftesterrors", out string failIfTestErrors))
            {
                if(Boolean.TryParse(failIfTestErrors, out bool failIfTestErrorsResult))
                {
                    FailIfTestErrors = failIfTestErrorsResult;
                }
            }

            FailIfTestFails = true;
            if (parameters.TryGetValue("failiftestfails", out string failIfTestFails))
            {
                if (Boolean.TryParse(failIfTestFails, out bool failIfTestFailsResult))
                {
                    FailIfTestFails = failIfTestFailsResult;
                }
            }

            // Quiet has no reset here and stays false unless a parsable boolean is given.
            if (parameters.TryGetValue("quiet", out string quiet))
            {
                if (Boolean.TryParse(quiet, out bool quietResult))
                {
                    Quiet = quietResult;
                }
            }
        }
    }
}
