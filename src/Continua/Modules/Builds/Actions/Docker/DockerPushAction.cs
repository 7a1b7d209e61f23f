/*
 * Builds the command line for a docker push step, which uploads a named image to a registry. It
 * derives from the registry-aware Docker base class. Its GetCommandLine emits the common
 * arguments, the push subcommand, an optional content-trust flag, and the expanded image name
 * last.
 */
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Actions.Docker
{
    [DataContract]
    [PlugIn("Containers", "Docker Push", IsPremium = true, DefaultInstanceName = "Docker Push [${ImageName}]", HelpUrlKey = nameof(Continua.Modules.Builds.Actions.ActionResources.DockerPushActionHelp), HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Docker Push", 1)]
    [PlugInGroupOrder(NameofStrings.Host, 2)]
    [PlugInGroupOrder(NameofStrings.Registry, 3)]
    [PlugInGroupOrder(NameofStrings.Options, 4)]
    [PlugInGroupOrder(NameofStrings.Environment, 5)]
    public class DockerPushAction : DockerActionWithRegistry
    {
        /// <summary>
        /// Required, and validated by the same character regex as the other image-name fields. A
        /// value like user/webapp:42 passes, while one with inner spaces does not.
        /// </summary>
        [DataMember(Order = 101)]
        [PlugInProperty(NameofStrings.Settings, "Image Name", Order = 101, IsRequired = true, Expandable = true,
            Validation = PluginValidationType.None,
            CustomValidationMessage = " can only contain alphanumeric characters (no spaces) and the following special characters: _-.:/@",
            CustomValidationRegex = "^\\s*[\\w\\d\\-\\.:@/]*\\s*$",
            Type = PlugInPropertyType.Text,
            Description = "Name of the image to push to the registry in the format your-username/image-name[:tag]",
            PlaceHolderText = "your-username/webapp:$Build.Id$")]
        public string ImageName { get; set; }
        /// <summary>
        /// When true, --disable-content-trust is written before the image name.
        /// </summary>
        [DataMember(Order = 102)]
        [PlugInProperty(NameofStrings.Settings, "Skip image signing. [--disable-content-trust]", Order = 102, Expandable = false, Type = PlugInPropertyType.Boolean)]
        public bool DisableContentTrust { get; set; }

        /// <summary>
        /// Docker expects options before the image, so the flag comes first and the image name is
        /// appended last.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();
            AppendCommonArgs(arguments, context);
            arguments.Add("push");

            if (DisableContentTrust)
            {
                arguments.Add("--disable-content-trust");
            }

            // The image name is expanded and added without a blank check.
            string imageName = context.ExpandSafeString(ImageName, "Image Name");
            arguments.Add(imageName);

            return arguments;
        }
    }
}
