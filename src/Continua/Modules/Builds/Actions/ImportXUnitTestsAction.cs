/*
 * Imports XUnit XML result files into the build. The FilePatterns getter first folds a separately
 * serialized FileName value into the pattern list. Execute expands and matches the patterns, then
 * for each file parses it with XUnitParserHelper, logs the results, registers the tests and totals
 * with the context, and adjusts metrics for shelved tests. The inherited FailIfTestFails and
 * FailIfTestErrors flags decide whether a file's counts make the overall result false. Validate
 * rejects an empty or malformed pattern list before the action is used.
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
    [PlugIn("Testing", "Import XUnit Tests", DefaultInstanceName = "Import XUnit Tests [${FilePatterns}]", HelpUrlKey = "ImportXUnitTestsActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Options", 2)]
    [DataContract]
    public class ImportXUnitTestsAction : ImportTestsBaseAction
    {
        /// <summary>
        /// This lazily created list is the single store for patterns once FileName has been folded
        /// into it.
        /// </summary>
        private List<string> _filePatterns;

        /// <summary>
        /// ImportXUnitTestsAction constructor
        /// </summary>
        public ImportXUnitTestsAction()
        {
        }

        /// <summary>
        /// This single-file value is serialized before FilePatterns. It is not a plug-in property,
        /// and the getter moves a non-empty value into the pattern list and then sets it to null.
        /// </summary>
        [DataMember(Order = 1)]
        public string FileName { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("File", "XML Files", Type = PlugInPropertyType.Memo, MaxLength = 10240, IsRequired = true, Expandable = true, Patternable = true, Description = "The path or paths of XUnit output XML files to import.", PlaceHolderText = "$Workspace$\\**Test.xml")]
        public override string[] FilePatterns
        {
            // Example: with FileName set to "x.xml" and an empty list, a read adds "x.xml", clears
            // FileName and returns ["x.xml"]. Later reads do not add it again.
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

                // Each read returns a new array, so callers cannot change the stored list through
                // it.
                return _filePatterns.ToArray();
            }

            // A null value makes ToList throw ArgumentNullException. Any FileName still set is
            // appended on the next read, after the assigned patterns.
            set { _filePatterns = value.ToList(); }
        }

        /// <summary>
        /// Runs the action
        /// </summary>
        /// <param name="context">Current action context</param>
        public override (bool, string) Execute(IBuildSteppingContext context, bool verbose, bool quiet)
        {
            // Logging both flags in verbose mode records which conditions can fail this run.
            if (verbose)
            {
                context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Fail action if any tests fail: {0}", FailIfTestFails)));
                context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Fail action if any tests error: {0}", FailIfTestErrors)));
            }

            // Blank patterns are skipped during expansion, and the rest are anchored to the
            // workspace.
            List<string> filePaths = ExpandFilePatterns(context, "XML Files", FilePatterns);
            IEnumerable<string> inputFiles;

            using (FileMatcher fm = new FileMatcher(false, 1000))
            {
                inputFiles = fm.GetMatches(filePaths, null, "");
            }

            string message = string.Empty;
            // No matches means failure before any parsing or registration.
            if (!inputFiles.Any())
            {
                message = "No input files were found that match the specified patterns.";
                Message msg = new Message(MessageStatusType.Error, message);
                context.SendLogMessage(msg);
                return (false, message);
            }

            // Once set to false by any file, this stays false, so a later clean file cannot
            // restore success.
            bool result = true;

            foreach (var path in inputFiles)
            {
                try
                {
                    // A matched path that no longer exists fails the result, but the remaining
                    // files are still processed.
                    if (!File.Exists(path))
                    {
                        message = "The input file " + path + " was not found.";
                        Message msg = new Message(MessageStatusType.Error, message);
                        context.SendLogMessage(msg);
                        result = false;
                        continue;
                    }

                    // Parse the input file
                    var parserProvider = new XUnitParserHelper { ReportFile = path };
                    // Exceptions from parsing fall to the catch below, which ends the import.
                    UnitTestParseResult parseResult = parserProvider.ParseReport(context);

                    // Let the user know what we found
                    if (!quiet)
                    {
                        Message msg = new Message(MessageStatusType.Information,
                            "XUnit results from file '{0}': {1} ", path, parseResult.ToString());
                        context.SendLogMessage(msg);
                    }

                    // Register unit tests with the server
                    var unitTestCount = parseResult.UnitTests?.Count ?? 0;
                    if (verbose)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Registering {0} unit tests with server", unitTestCount)));
                    }

                    // Registration precedes the failure checks, so results from failing files are
                    // still sent to the server.
                    context.RegisterUnitTests(parseResult.UnitTests, parseResult.UnitTestTotals);
                    context.AdjustMetricsForShelvedUnitTests(parseResult);

                    if (!quiet)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Success, string.Format("Finished registering {0} unit tests with server", unitTestCount)));
                    }

                    if (FailIfTestFails && parseResult.Failures > 0)
                    {
                        message += string.Format("{0} tests in file {1} failed. ", parseResult.Failures, path);
                        result = false;
                    }

                    // Example: 1 erroring test in x.xml with FailIfTestErrors on appends "1 tests
                    // in file x.xml errors. " and fails the action.
                    if (FailIfTestErrors && parseResult.Errors > 0)
                    {
                        message += string.Format("{0} tests in file {1} errors. ", parseResult.Errors, path);
                        result = false;
                    }

                    // Parse errors only fail the action while FailIfTestErrors is on.
                    if (FailIfTestErrors && parseResult.ParseErrors > 0)
                    {
                        message += string.Format("{0} tests in file {1} had parse errors.", parseResult.ParseErrors, path);
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    // The first exception aborts the loop, so files after this one are never
                    // imported.
                    message = "Error importing file " + path + " \n" + ex.Message + ".";
                    Message msg = new Message(MessageStatusType.Error, message);
                    context.SendLogMessage(msg);
                    return (false, message);
                }
            }
            // The message is empty when all files were found and no enabled condition tripped.
            return (result, message);
        }

        /// <summary>
        /// Validates the specified field values
        /// </summary>
        /// <param name="context">The current expansion context</param>
        /// <returns>True if successful</returns>
        public override bool Validate(IExpansionContext context)
        {
            // Null or all-blank patterns throw a ValidationException, and this read also folds in
            // FileName.
            if (FilePatterns == null || !FilePatterns.Any(f => !string.IsNullOrWhiteSpace(f)))
            {
                throw new ValidationException("XML Files is required");
            }
            foreach (string item in FilePatterns)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    // Only non-blank entries are validated, under the "XML Files" label.
                    ExpressionUtils.ValidateExpressionPathField(item, "XML Files", true, false);
                }
            }

            // Base checks run only after the patterns are accepted.
            return base.Validate(context);
        }
    }
}
