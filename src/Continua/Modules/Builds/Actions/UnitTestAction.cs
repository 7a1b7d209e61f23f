/*
 * Abstract base for build actions that run a unit test tool, parse its report files, register the
 * tests with the server and decide whether the action fails. OnInterpretResult gets report paths
 * from the subclass, can write the console output into them, parses each with the subclass's
 * Parser and merges the counts into one result. It then calls the subclass message hook, registers
 * the tests and applies HandleFailOn before handing over to the base class. Subclasses set the
 * meaning of exit codes through IsFailedExitCode and IsErroredExitCode.
 */
namespace Continua.Modules.Builds.Actions
{
	using Continua.Modules.Builds.API.Actions;
	using Continua.Modules.Builds.Enums;
	using System;
	using System.Collections.Generic;
	using Continua.API.PlugIns;
	using Continua.Stepping.Common;
	using System.Runtime.Serialization;
	using Shared.Extensions;
	using Shared.Exceptions;
	using UnitTest;
	using Alphaleonis.Win32.Filesystem;

	[DataContract]
	public abstract class UnitTestAction : BuildExecuteAction
	{
		/// <summary>
		/// Read once per interpretation and reused for every report file, with ConsoleOutput and
		/// ReportFile set again before each Parse.
		/// </summary>
		protected abstract IUnitTestParserHelper Parser { get; }

		[DataMember(Order = 1)]
		[PlugInProperty("Options", "Fail action if any tests fail", Order = 80, Group="Options", Type = PlugInPropertyType.Boolean, Default = "False")]
		public bool FailIfTestFails { get; set; }

		[DataMember(Order = 2)]
		[PlugInProperty("Options", "Fail action if any tests error", Order = 81, Group="Options", Type = PlugInPropertyType.Boolean, Default = "True")]
		public bool FailIfTestErrors { get; set; }

		[DataMember(Order = 3)]
		[PlugInProperty("Options", "Fail action if any tests are inconclusive", Order = 82, Group="Options", Type = PlugInPropertyType.Boolean, Default = "True")]
		public bool FailIfTestIsInconclusive { get; set; }

		protected bool AllPassed { get; set; }

		public UnitTestAction()
		{
			// Console output is needed because report paths, generated report files and the parser
			// all take it.
			RequireOutput = true;
		}

		protected abstract void OnInterpretResultMessage(IBuildSteppingContext context, UnitTestParseResult parseResult, int exitCode);

		protected abstract List<String> GetUnitTestReportFiles(IBuildSteppingContext context, String output);

		/// <summary>
		/// By default no exit code counts as a test failure, so only subclasses that override this
		/// make one.
		/// </summary>
		protected virtual Boolean IsFailedExitCode(int exitCode)
		{
			return false;
		}

		/// <summary>
		/// Codes already classed as failures are excluded; otherwise any positive code is an error,
		/// e.g. 1 is an error, while 0 and -1 are not.
		/// </summary>
		protected virtual Boolean IsErroredExitCode(int exitCode)
		{
			if (IsFailedExitCode(exitCode))
			{
				return false;
			}
			return exitCode > 0;
		}

		/// <summary>
		/// Checks run in order (inconclusive, failures, errors), and the first that matches logs a
		/// warning and returns false. On success exitCode is set to 0, so the base class receives a
		/// zero code.
		/// </summary>
		protected Boolean HandleFailOn(IBuildSteppingContext context, UnitTestParseResult parseResult, ref int exitCode)
		{

			if (this.FailIfTestIsInconclusive && parseResult.Inconclusive > 0)
			{
				context.SendLogMessage(new Message(MessageStatusType.Warning, "Failing action as there are inconclusive test results"));
				return false;
			}

			bool IsExpectedFailedExitCode = IsFailedExitCode(exitCode);

			// A failure exit code with no failures or inconclusive tests in the totals still fails
			// the action when FailIfTestFails is set.
			bool FailOnNoTest = (parseResult.TotalFailures + parseResult.TotalInconclusive) == 0 && IsExpectedFailedExitCode;

			if (this.FailIfTestFails && (parseResult.Failures > 0 || FailOnNoTest))
			{

				if (parseResult.Failures > 0)
				{
					context.SendLogMessage(new Message(MessageStatusType.Warning, "Failing action as there are failures"));
				}
				else
				{
					context.SendLogMessage(new Message(MessageStatusType.Warning, $"Failing action as there a failure exit code '{exitCode}' was returned"));
				}

				return false;
			}

			Boolean isErroredExitCode = IsErroredExitCode(exitCode);

			// With the default rules, exit code 2 with zero error and failure totals fails the
			// action when FailIfTestErrors is set.
			bool failOnNoTest = (parseResult.TotalErrors + parseResult.TotalFailures) == 0 && isErroredExitCode;

			if (this.FailIfTestErrors && (parseResult.Errors > 0 || failOnNoTest))
			{
				if (parseResult.Errors > 0)
				{
					context.SendLogMessage(new Message(MessageStatusType.Warning, "Failing action as there are errors"));
				}
				else
				{
					context.SendLogMessage(new Message(MessageStatusType.Warning, $"Failing action as there a error exit code '{exitCode}' was returned"));
				}
				return false;
			}
			exitCode = 0;
			return true;
		}

		protected override bool OnInterpretResult(IBuildSteppingContext context, String commandName, int exitCode, String consoleOutput)
		{
			// Without waiting for completion, success is returned without reading any reports.
			if (!WaitForCompletion)
			{
				return true;
			}
			// A build failure message that is already set fails the action before any parsing.
			if (context.BuildFailedMessage != null)
			{
				return false;
			}

			List<string> unitTestReportFiles = GetUnitTestReportFiles(context, consoleOutput);

			// With no report files, parsing, registration and the fail rules are skipped and only
			// the base interpretation applies.
			if (unitTestReportFiles.Count > 0)
			{
				try
				{
					if (this.GenerateReportFileFromOutput)
					{
						foreach (String unitTestReportFile in unitTestReportFiles)
						{
							if (String.IsNullOrWhiteSpace(unitTestReportFile)) continue;
							// Blank paths are skipped. The parent directory is created first so
							// the write does not fail on a missing folder, and any exception logs
							// an error and fails the action.
							FileInfo unitTestReportFileInfo = new FileInfo(unitTestReportFile);
							unitTestReportFileInfo.Directory.Create();
							File.WriteAllText(unitTestReportFileInfo.FullName, consoleOutput);
						}
					}
				}
				catch (Exception e)
				{
					context.SendLogMessage(new Message(MessageStatusType.Error, "An error occurred while generating unit test report file.\n" + e.ToDetailedString()));
					return false;

				}

				// Counts and tests from every report file are merged into this single result.
				UnitTestParseResult result = new UnitTestParseResult();
				try
				{
					IUnitTestParserHelper parser = Parser;

					foreach (String unitTestReportFile in unitTestReportFiles)
					{
						parser.ConsoleOutput = consoleOutput;
						parser.ReportFile = unitTestReportFile;
						UnitTestParseResult unitTestParseResult = parser.Parse(context);
						result.Accumulate(unitTestParseResult);
					}

				}
				catch (Shared.Exceptions.ParsingException pe)
				{
					context.SendLogMessage(new Message(MessageStatusType.Error, pe.Message ?? ""));
					return false;
				}
				catch (SteppingException ex)
				{
					context.SendLogMessage(new Message(MessageStatusType.Error, "An error occurred while parsing unit test results output.\n" + ex.ToDetailedString()));
					return false;
				}

				// The hook sees the original exit code, before HandleFailOn can reset it.
				OnInterpretResultMessage(context, result, exitCode);

				int unitTestsCount = result.UnitTests?.Count ?? 0;
				context.SendLogMessage(new Message(MessageStatusType.Warning, $"Registering {unitTestsCount} unit tests with server"));
				context.RegisterUnitTests(result.UnitTests, result.UnitTestTotals);
				context.AdjustMetricsForShelvedUnitTests(result);
				context.SendLogMessage(new Message(MessageStatusType.Information, $"Finished registering {unitTestsCount} unit tests with server"));
				// This may zero exitCode, which is then passed to the base interpretation.
				if (!HandleFailOn(context, result, ref exitCode))
				{
					return false;
				}
			}
			return base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
		}

		/// <summary>
		/// Subclasses override this to have the console output saved as the report file before
		/// parsing.
		/// </summary>
		protected virtual Boolean GenerateReportFileFromOutput => false;
	}
}
