/*
 * Gives a build stage's steps their running context: the stage, the session and a workspace
 * directory, on top of the base SteppingContext's log and variables. Relative paths are resolved
 * against the workspace, metrics go to the base class's log as Metric records, and a stop request
 * ends the run only when it targets the run itself.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Utils;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.API.Actions;
using Continua.Querying;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Variables;

namespace Continua.Modules.Builds
{
	public class StageSteppingContext : SteppingContext, IBuildSteppingContext
	{
		/// <summary>
		/// Set only by the seven-argument constructor, so it stays null after the
		/// service-provider-only one.
		/// </summary>
		private string _workspacePath;

		public StageSteppingContext(IServiceProvider serviceProvider)
			: base(serviceProvider)
		{
		}

		public StageSteppingContext(ISteppingLog log, IServiceProvider serviceProvider, IApplicationSessionContext session, IQueryExpansionEngine enquirer, VariableNamespace variables, Stage stage, string workspacePath) : base(log, serviceProvider, enquirer, variables)
		{
			Session = session;
			Stage = stage;
			_workspacePath = workspacePath;
		}

		public Stage Stage { get; set; }
		internal IApplicationSessionContext Session { get; set; }

		/// <summary>
		/// Uses the Count metric type by default.
		/// </summary>
		public void SendMetric(string category, string name, decimal value)
		{
			SendMetric(category, name, value, Common.Stepping.MetricType.Count);
		}

		public void SendMetric(string category, string name, decimal value, Common.Stepping.MetricType type)
		{
			Log.OnMetric(new Common.Stepping.Metric(category, name, value, type));
		}

		/// <summary>
		/// A rooted path is returned unchanged; otherwise, for example, "out/app.dll" is combined
		/// onto the workspace path.
		/// </summary>
		public string AnchorPathToWorkspace(string path)
		{
			if (PathUtilities.IsRooted(path))
			{
				return path;
			}
			else
			{
				return PathUtilities.Combine(_workspacePath, path);
			}
		}

		public UnitTestDTO CreateUnitTest(string assemblyName, string @namespace, string fixture, string test, bool success, string testResult, bool executed, decimal time, string messages, string stackTrace)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Calls the base Stop() only for StopTarget.Run; any other target is ignored.
		/// </summary>
		public void Stop(StopTarget target)
		{
			if (target == StopTarget.Run)
				Stop();
		}

		public void RegisterBuildTags(string[] tags, bool appendTags)
		{
			throw new NotImplementedException();
		}

		public void RegisterUnitTests(IList<UnitTestDTO> tests, IList<MetricTotalDTO> metrics)
		{
			throw new NotImplementedException();
		}

		public string GetWorkspacePath()
		{
			return _workspacePath;
		}

		public void SetBuildVersionString(string value)
		{
			throw new NotImplementedException();
		}
	}
}
