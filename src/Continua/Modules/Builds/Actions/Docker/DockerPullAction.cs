/*
 * Builds the command line for a docker pull step, which downloads an image or repository from a
 * registry. It derives from the registry-aware Docker base class. Its GetCommandLine adds the
 * common arguments, the pull subcommand, up to two optional flags, and finally the expanded image
 * name.
 */
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Actions.Docker
{
    [DataContract]
    [PlugIn("Containers", "Docker Pull", IsPremium = true, DefaultInstanceName = "Docker Pull [${DockerImageName}]", HelpUrlKey = nameof(Continua.Modules.Builds.Actions.ActionResources.DockerPullActionHelp), HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Docker Pull", 1)]
    [PlugInGroupOrder(NameofStrings.Host, 2)]
    [PlugInGroupOrder(NameofStrings.Registry, 3)]
    [PlugInGroupOrder(NameofStrings.Options, 4)]
    [PlugInGroupOrder(NameofStrings.Environment, 5)]
    public class DockerPullAction : DockerActionWithRegistry
    {
        /// <summary>
        /// The regex lets a tag through ':' or a digest through '@', as in user/app:latest, but
        /// rejects spaces inside the name.
        /// </summary>
        [DataMember(Order = 101)]
        [PlugInProperty(NameofStrings.Settings, "Image or Repository Name", Order = 101, IsRequired = true, Expandable = true,
            Validation = PluginValidationType.None,
            CustomValidationMessage = " can only contain alphanumeric characters (no spaces) and the following special characters: _-.:/@",
            CustomValidationRegex = "^\\s*[\\w\\d\\-\\.:@/]*\\s*$",
            Type = PlugInPropertyType.Text,
            Description = "Name of the image to pull from the registry in the format your-username/image-name[:tag|@digest]",
            PlaceHolderText = "your-username/webapp:latest")]
        public string ImageName { get; set; }
        /// <summary>
        /// When set, GetCommandLine writes --all-tags so that docker pulls every tagged image of
        /// the repository.
        /// </summary>
        [DataMember(Order = 102)]
        [PlugInProperty(NameofStrings.Settings, "Download all tagged images [--all-tags]", Order = 102, Type = PlugInPropertyType.Boolean)]
        public bool AllTags { get; set; }
        /// <summary>
        /// When set, GetCommandLine writes --disable-content-trust ahead of the image name.
        /// </summary>
        [DataMember(Order = 103)]
        [PlugInProperty(NameofStrings.Settings, "Skip image signing. [--disable-content-trust]", Order = 103, Type = PlugInPropertyType.Boolean)]
        public bool DisableContentTrust { get; set; }

        /// <summary>
        /// The flags are written before the image name, which is always the final argument,
        /// matching the order docker pull expects.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();
            AppendCommonArgs(arguments, context);
            arguments.Add("pull");

            if (AllTags)
            {
                arguments.Add("--all-tags");
            }

            if (DisableContentTrust)
            {
                arguments.Add("--disable-content-trust");
            }

            // The name is expanded and added without a blank check.
            string imageName = context.ExpandSafeString(ImageName, "Image or Repository Name");
            arguments.Add(imageName);

            return arguments;
        }
    }
}
