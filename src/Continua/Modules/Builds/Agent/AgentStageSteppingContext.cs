using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Continua.Common.Stepping;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Querying.Conditions;
using Continua.Querying.Descriptors;
using Continua.Querying.Expressions;
using Continua.Shared.Utils;
using Continua.Shared;
using Continua.Shared.Logging;
using Continua.Shared.Extensions;
using Continua.Stepping;
using Continua.Variables;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.API.Actions;

namespace Continua.Modules.Builds.Agent
{
	public class AgentStageSteppingContext: SteppingContext, IBuildSteppingContext
	{
		#region Private Members

		private BuildDTO _build;
		private Guid _stageId;
		private IAgentCallbackService _agentCallbackSvc;

		private AgentBuildHelper _buildhelper;

		private IList<BuildRepositoryDTO> _buildRepos;

		private MessageParser _parser;

		private Continua.Common.Stepping.Action _currentAction;

		#endregion

		#region Constructor

		public AgentStageSteppingContext(
			ISteppingLog log, 
			IServiceProvider services, 
			Descriptor rootDescriptor, 
			VariableNamespace variableNamespace,
			IAgentCallbackService callbackSvc,
			BuildDTO build,
			IList<BuildRepositoryDTO> buildRepos,
			Guid stageId,
			AgentBuildHelper buildhelper,
			CancellationTokenSource cancellationTokenSource)
			: base(log, services, rootDescriptor, variableNamespace, cancellationTokenSource)
		{
			_agentCallbackSvc = callbackSvc;
			_build = build;
			_buildRepos = buildRepos;
			_stageId = stageId;
			_buildhelper = buildhelper;

			_parser = new MessageParser();
		}

		#endregion
		#region Public Implementation

		public void SetCurrentAction(Continua.Common.Stepping.Action value)
		{
			_currentAction = value;
		}

		/// <summary>
		/// Sends a build metric to the stepping log
		/// </summary>
		/// <param name="name"></param>
		/// <param name="value"></param>
		public void SendMetric(string category, string name, decimal value)
		{
			this.SendMetric(category, name, value, MetricType.Count);
		}

		/// <summary>
		/// Sends a build metric to the stepping log
		/// </summary>
		/// <param name="name"></param>
		/// <param name="value"></param>
		public void SendMetric(string category, string name, decimal value, MetricType type)
		{
			Log.OnMetric(new Metric(category, name, value, type));
		}

		/// <summary>
		/// Called by the stepping engine when a step output message needs logging.
		/// </summary>
		/// <param name="message"></param>
		public override void SendLogMessage(string message)
		{
			if (string.IsNullOrEmpty(message))
			{
				this.SendLogMessage(Message.Blank);
				return;
			}

			// Step output may hold several lines in one call; each line is handled on its own, and
			// a trailing '\r' from CRLF endings is dropped so the prefix check and parsed values
			// are not polluted.
			foreach (var msg in message.Split('\n'))
			{
				var line = msg.Trim('\r');

				try
				{

					if (line.Length < 2)
					{
						this.SendLogMessage(new Message(MessageStatusType.Info, line));
						continue;
					}

					var sig = line.Substring(0, 2);

					if (!sig.Equals("@@") && !sig.Equals("##"))
					{
						this.SendLogMessage(new Message(MessageStatusType.Info, line));
						continue;
					}

					// Only lines beginning with "@@" or "##" reach the parser; every other line,
					// including one shorter than two characters, is logged as plain info text.
					var parsed = _parser.Parse(line);
					bool usedSet = false;
					
					// A parsed line is applied as exactly one kind of instruction, in this order:
					// metrics, then variables, then build version, then build status, and only if
					// none of these is present is the parsed message logged. A line carrying both
					// metrics and variables therefore only sends the metrics.
					foreach (var metric in parsed.Metrics)
					{
						this.SendMetric(metric);
						usedSet = true;
					}

					if (usedSet)
						continue;
					
					foreach (var variable in parsed.Variables)
					{
						// A variable with no value object is set to null and is never skipped; the
						// skip flag only applies when a value object exists. Variable names are
						// lower-cased before being set.
						string value = variable.Value == null ? null : variable.Value.Value;
						bool skipIfMissing = variable.Value != null && variable.Value.SkipIfNotDefined;

						this.SetVariable(variable.Key.ToLower(), value, false, skipIfMissing);
						usedSet = true;
					}

					if (usedSet)
						continue;

					if (!string.IsNullOrEmpty(parsed.BuildVersionString))
					{
						SetBuildVersionString(parsed.BuildVersionString);
						continue;
					}

					if (!string.IsNullOrEmpty(parsed.BuildStatus))
					{
						SetBuildStatus(parsed.BuildStatus);
						continue;
					}

					this.SendLogMessage(parsed.Message);

				}
				catch (Exception ex)
				{
					this.BuildFailed = true;

					Continua.Shared.Logging.Log.Write.Debug("Build failed set to true");

					var errortype = ex is Continua.Common.Exceptions.ValidationException ? "validation" : ex is VariableNotFoundException ? "variable not found" : "unexpected";
					var error = string.Format("An {0} error occurred while handling log message line '{1}'. Error message is: {2}", errortype, line, ex.Message);

					Continua.Shared.Logging.Log.Write.Error("Agent Stepping", error);

					var errorMessage = new Continua.Common.Stepping.Message(MessageStatusType.Error, error);
					this.SendLogMessage(errorMessage);
				}
			}
		}


		public bool BuildStoppedByAction { get; private set; }

		/// <summary>
		/// A stop requested through Stop is reported here as well as any stop coming from the base
		/// context.
		/// </summary>
		public override bool StopRequested
		{
			get
			{
				return BuildStoppedByAction || base.StopRequested;
			}
		}

		public StopTarget StopTarget { get; private set; }

		
		public void Stop(StopTarget target)
		{
			StopTarget = target;
			BuildStoppedByAction = true;
		}


				/// <summary>
		/// Creates an instance of a unit test result DTO object, initializing its identity properties.
		/// </summary>
		/// <param name="assemblyName">Name of the assembly the test was contained in.</param>
		/// <param name="namespace">Namespace that the test was contained in.</param>
		/// <param name="fixture">Name of the class containing the test.</param>
		/// <param name="test">Name of the test.</param>
		/// <param name="success">Whether the test succeeded or failed.</param>
		/// <param name="testResult">One of the test result constants in UnitTestDTO, eg: passed or failed</param>
		/// <param name="executed">Whether the test was executed, if not passed, failed and messages will be ignored.</param>
		/// <param name="time">The time the test took.</param>
		/// <param name="messages">Output messages from the test.</param>
		/// <param name="stackTrace">Stack trace if the test caused a failure.</param>
		/// <returns></returns>
		public UnitTestDTO CreateUnitTest(string assemblyName, string @namespace, string fixture, string test, bool success, string testResult, bool executed, decimal time, string messages, string stackTrace)
		{
			// The configuration and stage ids are set again after construction as well as passed
			// to the constructor.
			return new UnitTestDTO(_build.Configuration.Id, _build.Id, _stageId, assemblyName, @namespace, fixture, test, success, testResult, messages, stackTrace, executed, time, false) {
				ConfigurationId = _build.Configuration.Id,
				StageId = _stageId
			};
		}

		/// <summary>
		/// Registers a group of unit test results.
		/// </summary>
		/// <param name="tests">The unit tests to record.</param>
		public void RegisterUnitTests(IList<UnitTestDTO> tests, IList<MetricTotalDTO> metrics)
		{
			// Incoming totals are merged into the build's own metrics, matching on category and
			// name ignoring case plus the metric type; a match has its value added to, otherwise
			// the total is added as a new metric.
			foreach (var metric in metrics)
			{
				var found = _build.Metrics.FirstOrDefault(x => String.Equals(x.Category, metric.Category, StringComparison.InvariantCultureIgnoreCase) && String.Equals(x.Name, metric.Name, StringComparison.InvariantCultureIgnoreCase) && x.Type == metric.Type);
				if (found != null)
					found.Value += metric.Value;
				else
					_build.Metrics.Add(metric);
			}
			// Sorting by assembly, namespace and fixture lets the loop below group tests by only
			// comparing with the previous test. Each batch holds at most 1000 tests, so 2500 tests
			// go out as three calls of 1000, 1000 and 500.
			var batches = tests.OrderBy(x => x.AssemblyName).ThenBy(x => x.Namespace).ThenBy(x => x.Fixture).Batch(1000, x=> x.ToList());

			bool registered = false;
			foreach (var batch in batches)
			{
				// Only cache the metrics the first time one is sent
				UnitTestAssemblyDTO lastAssembly = null;
				UnitTestNamespaceDTO lastNamespace = null;
				UnitTestFixtureDTO lastFixture = null;
				var unitTestResults = new UnitTestResultsDTO();

				// Every batch carries the full metric totals, but only the first call asks for
				// them to be registered; later batches send them with Register false so they are
				// not counted twice.
				var metricTotals = new MetricTotalsDTO() { Totals = metrics, Register = !registered };

				foreach (UnitTestDTO test in batch)
				{
					// Starting a new assembly or namespace clears the lower levels, so a fixture
					// of the same name under a different namespace gets its own entry.
					if(lastAssembly == null || !String.Equals(lastAssembly.AssemblyName, test.AssemblyName, StringComparison.InvariantCultureIgnoreCase))
					{
						lastAssembly = new UnitTestAssemblyDTO() { AssemblyName = test.AssemblyName };
						unitTestResults.Assemblies.Add(lastAssembly);
						lastNamespace = null;
						lastFixture = null;
					}

					if(lastNamespace == null || !String.Equals(lastNamespace.Namespace, test.Namespace, StringComparison.InvariantCultureIgnoreCase))
					{
						lastNamespace = new UnitTestNamespaceDTO() { Namespace = test.Namespace };
						lastAssembly.Namespaces.Add(lastNamespace);
						lastFixture = null;
					}

					if(lastFixture == null || !String.Equals(lastFixture.Fixture, test.Fixture, StringComparison.InvariantCultureIgnoreCase))
					{
						lastFixture = new UnitTestFixtureDTO() { Fixture = test.Fixture };
						lastNamespace.Fixtures.Add(lastFixture);
					}

					var testInfo = new UnitTestInfoDTO(test.Name, test.Success, test.Result, test.Messages, test.StackTrace, test.Executed, test.TestTime, test.Shelved, test.TestHash);
					lastFixture.Tests.Add(testInfo);
				}
				_agentCallbackSvc.RegisterUnitTests(_build.Configuration.Id, _build.Id, _stageId, unitTestResults, metricTotals);
				registered = true;
			}
			

			// With no tests at all, one empty result set is still sent so the metric totals get
			// registered.
			if (!registered)
			{
				var unitTestResults = new UnitTestResultsDTO();
				var metricTotals = new MetricTotalsDTO() { Totals = metrics, Register = true };
				_agentCallbackSvc.RegisterUnitTests(_build.Configuration.Id, _build.Id, _stageId, unitTestResults, metricTotals);
			}
		}

		/// <summary>
		/// Sets double underscored build tags for a build
		/// </summary>
		/// <param name="tags">Tags to set the build to</param>
		/// <param name="appendTags">Specifies whether to append the specified tags or replace the current tags</param>
		public void RegisterBuildTags(string[] tags, bool appendTags)
		{
			_agentCallbackSvc.RegisterBuildTags(_build.Id, tags, appendTags);
		}

		/// <summary>
		/// Sets a comment in the title bar of a build
		/// </summary>
		/// <param name="comment">Comment to set the build pin with</param>
		/// <param name="appendComment">Specifies whether to append the comment or replace the current pin comment</param>
		public void RegisterBuildPin(string comment, bool appendComment)
		{
			_agentCallbackSvc.RegisterBuildPin(_build.Id, comment, appendComment);
		}

		/// <summary>
		///  Returns the normal path that a project/solution file should use (needed when persisting from one
		/// agent host system to another - paths need to work in build workspace scenarios)
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public string AnchorPathToWorkspace(string path)
		{
			if (PathUtilities.IsRooted(path))
				return path;

			// Relative paths are combined with the workspace path; rooted paths are returned
			// unchanged.
			string repositoryDefaultPath = PathUtilities.Combine(_buildhelper.WorkspacePath, path);

			return repositoryDefaultPath;
		}

		/// <summary>
		///  This method returns the path relative to the workspace path, any files that
		/// were not downloaded from a repository will not show up but the logic is there
		/// just in case the need arises.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public string GetPathRelativeToWorkspace(string path)
		{
			string value = path;
			// The prefix match is case-sensitive and culture-sensitive. For a workspace of C:\ws
			// and path C:\ws\src\a.sln the result is \src\a.sln, with a leading backslash added
			// when missing; paths outside the workspace come back as given.
			if (path.StartsWith(_buildhelper.WorkspacePath))
			{
				value = path.Substring(_buildhelper.WorkspacePath.Length);
				value = value.AddLeadingPathDelimiter("\\");
			}
			return value;
		}

		/// <summary>
		/// Returns the workspace path of the build
		/// </summary>
		/// <returns></returns>
		public string GetWorkspacePath()
		{
			return _buildhelper.WorkspacePath;
		}

		public void SetBuildVersionString(string value)
		{
			// The local build copy is updated before the server so later reads of Build.Version in
			// this stage see the new value.
			_build.Version = value;
			_agentCallbackSvc.UpdateBuildVersion(_build.Id, value);
			this.SendLogMessage(new Message(MessageStatusType.Info, "Build version has been set to '{0}'.", value));
		}

		public void SetBuildStatus(string value)
		{
			// The status change is logged against the action currently running, as set by
			// SetCurrentAction, with the build id as run id.
			var action = new LogAction(_currentAction);
			action.RunId = _build.Id;
			this.SendLogMessage(new Message(MessageStatusType.Info, "Setting Build Status to '{0}'.", value));
			_agentCallbackSvc.UpdateBuildStatus(_build.Id, action, value);
		}

		#endregion

		#region IBuildSteppingContext

		public BuildDTO Build
		{
			get { return _build; }
		}

		public IList<BuildRepositoryDTO> BuildRepositories
		{
			get { return _buildRepos; }
		}

		#endregion
	}
}
