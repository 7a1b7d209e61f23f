/*
 * Imports NUnit XML result files into the build. The FilePatterns getter folds a separately
 * serialized FileName value into the pattern list. Execute expands and matches those patterns,
 * then for each file parses it with NUnitParserHelper, with schema validation unless the user
 * turns it off. It then logs the results, registers the tests and totals with the context, and
 * adjusts metrics for shelved tests. The inherited FailIfTestFails and FailIfTestErrors flags
 * decide whether a file's counts make the overall result false, and Validate rejects an empty or
 * malformed pattern list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.UnitTest;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds.Actions
{
    [PlugIn("Testing", "Import NUnit Tests", DefaultInstanceName = "Import NUnit Tests [${FilePatterns}]", HelpUrlKey = "ImportNUnitTestsActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Options", 2)]
    [DataContract]
    public class ImportNUnitTestsAction : ImportTestsBaseAction
    {
        /// <summary>
        /// This is the backing list for FilePatterns. It is created lazily and also absorbs
        /// FileName, so once the getter has run it is the one place the patterns live.
        /// </summary>
        private List<string> _filePatterns;

        /// <summary>
        /// ImportNUnitTestsAction constructor
        /// </summary>
        public ImportNUnitTestsAction()
        {
        }

        /// <summary>
        /// This single-file value is serialized ahead of FilePatterns but is not shown as a plug-in
        /// property. The FilePatterns getter moves any non-empty value into the pattern list and
        /// then clears it.
        /// </summary>
        [DataMember(Order = 1)]
        public string FileName { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("File", "XML Files", Type = PlugInPropertyType.Memo, MaxLength = 10240, IsRequired = true, Expandable = true, Patternable = true, Description = "The path or paths of NUnit output XML files to import.", PlaceHolderText = "$Workspace$\\**Test.xml")]
        public override string[] FilePatterns
        {
            // Example: with _filePatterns null and FileName set to "r.xml", the first read creates
            // the list, adds "r.xml", clears FileName and returns ["r.xml"]. A second read returns
            // ["r.xml"] again with no duplicate, because FileName is now null.
            get
            {
                if (_filePatterns == null)
                {
                    _filePatterns = new List<string>();
                }

                if (!string.IsNullOrEmpty(FileName))
                {
                    _filePatterns.Add(FileName);
                    FileName = null;
                }

                // ToArray returns a copy, so changing the returned array does not alter the stored
                // patterns.
                return _filePatterns.ToArray();
            }

            // The setter replaces the list wholesale, and ToList throws ArgumentNullException for
            // a null value. A FileName still set after this is appended on the next read.
            set { _filePatterns = value.ToList(); }
        }

        /// <summary>
        /// This defaults to false, so results are checked against the schema unless the user opts
        /// out. The parser receives the flag inverted.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Options", "Ignore test result XML schema validation errors", Type = PlugInPropertyType.Boolean, Default = "False", Group = "Options")]
        public bool IgnoreSchemaValidationErrors { get; set; }

        /// <summary>
        /// Runs the action
        /// </summary>
        /// <param name="context">Current action context</param>
        public override (bool, string) Execute(IBuildSteppingContext context, bool verbose, bool quiet)
        {
            // The two failure flags are logged first so the outcome can be explained from the log.
            if (verbose)
            {
                context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Fail action if any tests fail: {0}", FailIfTestFails)));
                context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Fail action if any tests error: {0}", FailIfTestErrors)));
            }

            // Expansion anchors each pattern to the workspace and skips blank entries before
            // matching.
            List<string> filePaths = ExpandFilePatterns(context, "XML Files", FilePatterns);
            IEnumerable<string> inputFiles;

            using (FileMatcher fm = new FileMatcher(false, 1000))
            {
                inputFiles = fm.GetMatches(filePaths, null, "");
            }

            string message = string.Empty;
            // If no file matches, the action fails at once and registers nothing.
            if (!inputFiles.Any())
            {
                message = "No input files were found that match the specified patterns.";
                Message msg = new Message(MessageStatusType.Error, message);
                context.SendLogMessage(msg);
                return (false, message);
            }

            // One offending file is enough to keep this false for the rest of the run; later clean
            // files never reset it.
            bool result = true;

            foreach (var path in inputFiles)
            {
                try
                {
                    // A path that vanished after matching is logged and fails the result, but the
                    // loop moves on to the other files.
                    if (!File.Exists(path))
                    {
                        message = "The input file " + path + " was not found.";
                        Message msg = new Message(MessageStatusType.Error, message);
                        context.SendLogMessage(msg);
                        result = false;
                        continue;
                    }

                    // Parse the input file
                    var parserProvider = new NUnitParserHelper { ReportFile = path, ValidateTestResultsAgainstSchema = !IgnoreSchemaValidationErrors };
                    // Parsing uses the context, and any exception it throws is caught below and
                    // aborts the whole import.
                    UnitTestParseResult parseResult = parserProvider.ParseReport(context);

                    // Let the user know what we found
                    if (!quiet)
                    {
                        Message msg = new Message(MessageStatusType.Information,
                            "NUnit results from file '{0}': {1} ", path, parseResult.ToString());
                        context.SendLogMessage(msg);
                    }

                    // Register unit tests with the server
                    var unitTestCount = parseResult.UnitTests?.Count ?? 0;
                    if (verbose)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Registering {0} unit tests with server", unitTestCount)));
                    }

                    // Tests are registered before the failure checks, so a failing file still
                    // contributes its results to the server.
                    context.RegisterUnitTests(parseResult.UnitTests, parseResult.UnitTestTotals);
                    context.AdjustMetricsForShelvedUnitTests(parseResult);

                    if (!quiet)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Success, string.Format("Finished registering {0} unit tests with server", unitTestCount)));
                    }

                    // For example, 2 failures in r.xml with FailIfTestFails on add "2 tests in
                    // file r.xml failed. " and set the result false.
                    if (FailIfTestFails && parseResult.Failures > 0)
                    {
                        message += string.Format("{0} tests in file {1} failed. ", parseResult.Failures, path);
                        result = false;
                    }

                    if (FailIfTestErrors && parseResult.Errors > 0)
                    {
                        message += string.Format("{0} tests in file {1} errors. ", parseResult.Errors, path);
                        result = false;
                    }

                    // Parse errors are controlled by FailIfTestErrors; there is no separate switch
                    // for them.
                    if (FailIfTestErrors && parseResult.ParseErrors > 0)
                    {
                        message += string.Format("{0} tests in file {1} had parse errors.", parseResult.ParseErrors, path);
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    // The first exception stops processing: remaining files are skipped, and the
                    // message is replaced by this error text.
                    message = "Error importing file " + path + " \n" + ex.Message + ".";
                    Message msg = new Message(MessageStatusType.Error, message);
                    context.SendLogMessage(msg);
                    return (false, message);
                }
            }
            // With no enabled failure condition and every file found, this returns true and an
            // empty message.
            return (result, message);
        }

        /// <summary>
        /// Validates the specified field values
        /// </summary>
        /// <param name="context">The current expansion context</param>
        /// <returns>True if successful</returns>
        public override bool Validate(IExpansionContext context)
        {
            // An absent or all-blank pattern list raises a ValidationException instead of
            // returning false. Reading FilePatterns here also folds in any FileName value.
            if (FilePatterns == null || !FilePatterns.Any(f => !string.IsNullOrWhiteSpace(f)))
            {
                throw new ValidationException("XML Files is required");
            }
            foreach (string item in FilePatterns)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    // Each non-blank entry is checked as an expression path field under the "XML
                    // Files" label used in error text.
                    ExpressionUtils.ValidateExpressionPathField(item, "XML Files", true, false);
                }
            }

            // Base validation is reached only when the patterns pass.
            return base.Validate(context);
        }
    }
}
