using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Docker
{
    /// <summary>
    /// A build action to be used to run docker commands.
    /// </summary>
    [DataContract]
	[PlugIn(
		"Containers",
		"Docker Command",
		"Generic Docker action to allow you to run any Docker actions",
		IsPremium = true,
		DefaultInstanceName = "Docker Command [${CommandLine}]",
		HelpUrlKey = nameof(ActionResources.DockerCommandActionHelp),
		HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
	[PlugInGroupOrder("Docker Command", 1)]
	[PlugInGroupOrder("Host", 2)]
	[PlugInGroupOrder("Options", 3)]
	[PlugInGroupOrder("Environment", 4)]
	public class DockerCommandAction : DockerActionBase
    {
		//----- Settings Parameters -----//
		[DataMember(Order = 101)]
		[PlugInProperty(
            "Settings",
			"Command Line",
            IsRequired = true,
			Expandable = true, Type = PlugInPropertyType.Text,
			MaxLength = 10240,
			Description = "Docker command line and arguments.")]
		public string CommandLine { get; set; }

		/// <summary>
		/// Build the command line for the Docker command.
		/// </summary>
		/// <param name="context">Build context.</param>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			// Common arguments must come before the user's command, since the command text follows
			// them directly.
			var commandArgs = new ProcessArguments();

			//----- Add the common args -----//

			AppendCommonArgs(commandArgs, context);

			//----- Append the docker command -----//

			var command = context.ExpandSafeString(CommandLine, "Command Line");
			// The whole expanded command line is added as one entry with no parsing or checks, so
			// its words and quoting reach the engine exactly as the user typed them.
			commandArgs.Add(command);

			return commandArgs;
        }
    }
}
