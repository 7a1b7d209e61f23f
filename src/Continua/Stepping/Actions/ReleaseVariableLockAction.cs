using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Stepping.Common;
using Action = Continua.Stepping.Common.Action;
using Continua.Shared.Variables;
using Continua.Stepping.Variables;
using Continua.Modules.Builds.API.Actions;

namespace Continua.Stepping.Actions
{
	/// <summary>
	/// Releases a server build write lock on the specified variable name
	/// </summary>
	[DataContract]
	[PlugIn("Miscellaneous", "Release Variable Lock", DefaultInstanceName = "Release Variable Lock [${Variable}]", HelpUrlKey = "ReleaseVariableLockHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
	public class ReleaseVariableLockAction : Action, IExecutable<IBuildSteppingContext>
	{
		/// <summary>
		/// Create an instance of <see cref="ReleaseVariableLockAction" />
		/// </summary>
		public ReleaseVariableLockAction()
		{
		}

		/// <summary>
		/// The name of the variable to release
		/// </summary>
		[DataMember(Order = 1)]
		[PlugInProperty("Variable", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameTypeValueOptionsGetter), Order = 10, IsRequired = true, UseSmallInputBox = true, Description = "Select the name of the server variable to release write locks for")]
		public string Variable { get; set; }

		/// <summary>
		/// Specify whether to write extra logging to the log during lock release. Default is False.
		/// </summary>
		[DataMember(Order = 3)]
		[PlugInProperty("Variable", "Verbose logging", Order = 13, Type = PlugInPropertyType.Boolean)]
		public bool Verbose { get; set; }

		/// <summary>
		/// Execute the <see cref="ReleaseVariableLockAction" /> action
		/// </summary>
		/// <param name="context">The <see cref="IBuildSteppingContext" /> to use when executing the action</param>
		/// <returns><b>True</b> if the action executed successfully; otherwise <b>False</b></returns>
		public bool Execute(IBuildSteppingContext context)
		{
			// Any exception from the release call is turned into a single Failed log message and a
			// false result, so a broken release fails the step instead of aborting the build
			// runner.
			try
			{
				var result = context.ReleaseServerVariableLock(Variable, Verbose);

				// Server messages are forwarded even when the release failed, so the log explains
				// why before false is returned.
				foreach (Message message in result.Messages)
				{
					context.SendLogMessage(message);
				}

				return result.Success;
			}
			catch (Exception ex)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message, true));
				return false;
			}
		}
	}
}
