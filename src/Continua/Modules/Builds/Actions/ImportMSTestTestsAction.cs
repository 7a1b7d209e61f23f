/*
 * Imports MSTest TRX result files into the build. Execute expands the configured patterns through
 * the base class's ExpandFilePatterns and matches them to files. For each file it parses the
 * report with MSTestParserHelper, logs a summary, registers the tests and totals with the context,
 * and adjusts metrics for shelved tests. The FailIfTestFails and FailIfTestErrors flags inherited
 * from ImportTestsBaseAction decide whether a file's counts turn the overall result false. The
 * returned message gathers one sentence per offending condition, and Validate checks the patterns
 * before the action is used.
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
    [PlugIn("Testing", "Import MSTest Tests", DefaultInstanceName = "Import MSTest Tests [${FilePatterns}]", HelpUrlKey = "ImportMSTestTestsActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Options", 2)]
    [DataContract]
    public class ImportMSTestTestsAction : ImportTestsBaseAction
    {
        /// <summary>
        /// ImportMSTestTestsAction constructor
        /// </summary>
        public ImportMSTestTestsAction()
        {
        }

        /// <summary>
        /// This is the first of this class's data members to be serialized. It is a plain
        /// auto-property, so unlike the NUnit and XUnit actions no separate FileName value is
        /// folded into it.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("File", "TRX Files", Type = PlugInPropertyType.Memo, MaxLength = 10240, IsRequired = true, Expandable = true, Patternable = true, Description = "The path or paths of MSTest output trx files to import.", PlaceHolderText = "$Workspace$\\**Test.trx")]
        public override string[] FilePatterns { get; set; }

        /// <summary>
        /// Runs the action
        /// </summary>
        /// <param name="context">Current action context</param>
        public override (bool, string) Execute(IBuildSteppingContext context, bool verbose, bool quiet)
        {
            // Verbose output states both failure flags up front, so the log shows why failing
            // tests did or did not fail the action.
            if (verbose)
            {
                context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Fail action if any tests fail: {0}", FailIfTestFails)));
                context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Fail action if any tests error: {0}", FailIfTestErrors)));
            }

            // Patterns are expanded and anchored to the workspace here, and blank entries are
            // dropped, so a list holding only whitespace yields no paths.
            List<string> filePaths = ExpandFilePatterns(context, "TRX Files", FilePatterns);
            IEnumerable<string> inputFiles;

            using (FileMatcher fm = new FileMatcher(false, 1000))
            {
                inputFiles = fm.GetMatches(filePaths, null, "");
            }

            string message = string.Empty;
            // An empty match set is a hard failure: nothing is parsed or registered, and the
            // action returns false with this message.
            if (!inputFiles.Any())
            {
                message = "No input files were found that match the specified patterns.";
                Message msg = new Message(MessageStatusType.Error, message);
                context.SendLogMessage(msg);
                return (false, message);
            }

            // This starts true and is only ever set to false, so one bad file fails the whole
            // action even when later files are clean. For example, a.trx with 3 failures followed
            // by a clean b.trx returns (false, "3 tests in file a.trx failed. ").
            bool result = true;

            foreach (var path in inputFiles)
            {
                try
                {
                    // A matched path can be gone by the time it is read. Such a file is logged and
                    // marks the result false, but the loop carries on with the remaining files.
                    if (!File.Exists(path))
                    {
                        message = "The input file " + path + " was not found.";
                        Message msg = new Message(MessageStatusType.Error, message);
                        context.SendLogMessage(msg);
                        result = false;
                        continue;
                    }

                    var parser = new MSTestParserHelper { ReportFile = path };
                    UnitTestParseResult parseResult = parser.ParseReport(context);

                    if (!quiet)
                    {
                        Message msg = new Message(MessageStatusType.Information,
                            "MSTest results from file '{0}': {1} ", path, parseResult.ToString());
                        context.SendLogMessage(msg);
                    }

                    // UnitTests may be null, in which case the count logged is 0.
                    var unitTestCount = parseResult.UnitTests?.Count ?? 0;
                    if (verbose)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Registering {0} unit tests with server", unitTestCount)));
                    }

                    // Registration happens before the failure checks, so tests from a file that
                    // fails the action are still recorded with the server.
                    context.RegisterUnitTests(parseResult.UnitTests, parseResult.UnitTestTotals);
                    context.AdjustMetricsForShelvedUnitTests(parseResult);

                    if (!quiet)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Success, string.Format("Finished registering {0} unit tests with server", unitTestCount)));
                    }

                    // Each appended sentence ends with a space, so several files and conditions
                    // read as consecutive sentences in one message.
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

                    // Parse errors are gated by FailIfTestErrors rather than by a separate option,
                    // so turning that flag off also tolerates parse errors.
                    if (FailIfTestErrors && parseResult.ParseErrors > 0)
                    {
                        message += string.Format("{0} tests in file {1} had parse errors.", parseResult.ParseErrors, path);
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while importing a file ends the loop at once. Later files are
                    // not imported, and the action returns false with this text as the whole
                    // message.
                    message = "Error importing file " + path + " \n" + ex.Message + ".";
                    Message msg = new Message(MessageStatusType.Error, message);
                    context.SendLogMessage(msg);
                    return (false, message);
                }
            }
            // The message is empty when every file was found and no enabled failure condition was
            // hit.
            return (result, message);
        }

        /// <summary>
        /// Validates the specified field values
        /// </summary>
        /// <param name="context">The current expansion context</param>
        /// <returns>True if successful</returns>
        public override bool Validate(IExpansionContext context)
        {
            // Missing patterns throw rather than return false, and a list whose entries are all
            // blank counts as missing.
            if (FilePatterns == null || !FilePatterns.Any(f => !string.IsNullOrWhiteSpace(f)))
            {
                throw new ValidationException("TRX Files is required");
            }
            // Only non-blank entries are checked as expression paths, which matches the
            // blank-skipping done in ExpandFilePatterns.
            foreach (string item in FilePatterns)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    ExpressionUtils.ValidateExpressionPathField(item, "TRX Files", true, false);
                }
            }

            // Base validation runs last, and only once the patterns have passed.
            return base.Validate(context);
        }
    }
}
