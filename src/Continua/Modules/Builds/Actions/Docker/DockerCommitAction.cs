/*
 * Builds the command line for a docker commit build step, which saves an existing container as a
 * new image. The serialized, attribute-described properties below hold the user's settings.
 * GetCommandLine turns them into arguments in a fixed order: the base class's common arguments,
 * the commit subcommand, any optional flags, and then the container and target image as positional
 * values.
 */
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Actions.Docker
{
    [DataContract]
    [PlugIn("Containers", "Docker Commit", IsPremium = true, DefaultInstanceName = "Docker Commit [${DockerImageName}]", HelpUrlKey = nameof(Continua.Modules.Builds.Actions.ActionResources.DockerCommitActionHelp), HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Docker Commit", 1)]
    [PlugInGroupOrder(NameofStrings.Host, 2)]
    [PlugInGroupOrder(NameofStrings.Settings, 3)]
    [PlugInGroupOrder(NameofStrings.Options, 4)]
    [PlugInGroupOrder(NameofStrings.Environment, 5)]
    public class DockerCommitAction : DockerActionBase
    {
        /// <summary>
        /// Required. It is expanded at run time and placed after all options as the first
        /// positional argument.
        /// </summary>
        [DataMember(Order = 101)]
        [PlugInProperty(NameofStrings.Settings, "Container ID", Order = 101, IsRequired = true, Expandable = true, 
            Type = PlugInPropertyType.Text,
            Description = "ID of the container to create a new image from.",
            PlaceHolderText = "your-username/webapp:$Build.Id$")]
        public string ContainerId { get; set; }
        /// <summary>
        /// The custom regex allows whitespace around the value but only word characters and -.:@/
        /// inside it. So registry/user/app:1.0 matches and 'my app' does not.
        /// </summary>
        [DataMember(Order = 102)]
        [PlugInProperty(NameofStrings.Settings, "Target Image", Order = 102, Expandable = true,
            Validation = PluginValidationType.None,
            CustomValidationMessage = " can only contain alphanumeric characters (no spaces) and the following special characters: _-.:/@",
            CustomValidationRegex = "^\\s*[\\w\\d\\-\\.:@/]*\\s*$",
            Type = PlugInPropertyType.Text,
            Description = "Target name and tag for the image in the format [registry/]user_name/image-name[:tag]",
            PlaceHolderText = "registry_name/user_name/image_name:$Build.Id$")]
        public string TargetImageName { get; set; }
        [DataMember(Order = 103)]
        [PlugInProperty(NameofStrings.Settings, "Author", Order = 103, Group = NameofStrings.Settings, Expandable = true, 
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            PlaceHolderText = "$Build.StartedBy.FullName$ $Build.StartedBy.EmailAddress")]
        public string Author { get; set; }
        [DataMember(Order = 104)]
        [PlugInProperty(NameofStrings.Settings, "Commit Message", Order = 104, Expandable = true,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text)]
        public string Message { get; set; }
        /// <summary>
        /// This is a single string, so each step emits at most one --change flag.
        /// </summary>
        [DataMember(Order = 105)]
        [PlugInProperty(NameofStrings.Settings, "Change", Order = 105, Group = NameofStrings.Settings, Expandable = true,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            Description = "Dockerfile instruction to apply to the created image [--change]. Supported instructions are: CMD|ENTRYPOINT|ENV|EXPOSE|LABEL|ONBUILD|USER|VOLUME|WORKDIR",
            PlaceHolderText = "ENV BuildWithContinuaCI true")]
        public string Change { get; set; }
        /// <summary>
        /// Defaults to true. Docker already pauses by default, so a flag is written only when this
        /// is false.
        /// </summary>
        [DataMember(Order = 106)]
        [PlugInProperty(NameofStrings.Settings, "Pause container during commit. [--pause]", Group = NameofStrings.Settings, Order = 106, Default = NameofStrings.True, Type = PlugInPropertyType.Boolean)]
        public bool Pause { get; set; }

        /// <summary>
        /// All options are appended before the container ID and image name, because docker commit
        /// takes its flags ahead of its positional arguments. Each optional text value is expanded
        /// first and skipped when the result is empty or whitespace, so a blank Author produces no
        /// --author flag at all.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();
            // Anything the base class adds goes ahead of the subcommand.
            AppendCommonArgs(arguments, context);
            arguments.Add("commit");

            string author = context.ExpandSafeString(Author, nameof(Author));
            if (!string.IsNullOrWhiteSpace(author))
            {
                // Double quoting keeps a value that contains spaces, such as a full name followed
                // by an email address, together as one argument.
                arguments.AddWithValue("--author", author, QuoteType.Double);
            }

            string message = context.ExpandSafeString(Message, nameof(Message));
            if (!string.IsNullOrWhiteSpace(message))
            {
                arguments.AddWithValue("--message", message, QuoteType.Double);
            }

            string change = context.ExpandSafeString(Change, nameof(Change));
            if (!string.IsNullOrWhiteSpace(change))
            {
                arguments.AddWithValue("--change", change, QuoteType.Double);
            }

            // With Pause left at its default of true, nothing is added here. Unchecking it writes
            // --pause=false.
            if (!Pause)
            {
                arguments.Add("--pause=false");
            }

            string containerId = context.ExpandSafeString(ContainerId, "Container ID");
            arguments.Add(containerId);

            // The target image is added last. Unlike the optional flags above, it has no blank
            // check.
            string targetImageName = context.ExpandSafeString(TargetImageName, "Target Image");
            arguments.Add(targetImageName);

            return arguments;
        }
    }
}
