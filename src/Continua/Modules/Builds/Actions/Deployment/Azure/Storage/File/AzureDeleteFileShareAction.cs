namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage.File
{
    using System.Runtime.Serialization;
    using Continua.API.PlugIns;
    using Continua.Modules.Builds.API.Actions;
    using Continua.Shared.Utils;
    using Continua.Stepping.Common;

    /// <summary>
    /// This action lets you delete a file share on Azure storage.
    /// </summary>
    [DataContract, PlugIn(
        "Deployment",
        "Delete Azure File Share",
        IsPremium = true,
        DefaultInstanceName = "Delete Azure File Share [${FileShareName}]",
        HelpUrlKey = "AzureDeleteFileShareActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Storage Account", 2)]
    [PlugInGroupOrder("Settings", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class AzureDeleteFileShareAction : AzureStorageBaseAction
    {
        /// <summary>
        /// Gets or sets the name of the file share to delete.
        ///<para>[--name]</para>
        /// </summary>
        /// <value>
        /// The name of the file share to delete.
        /// </value>
        [DataMember(Order = 10)]
        [PlugInProperty(
            "Settings",
            "File Share Name",
            Order = 10,
            Expandable = true,
            IsRequired = true,
            Validation = PluginValidationType.None,
            CustomValidationRegex = @"^[a-z\d][a-z\d\-]+[a-z\d]$",
            CustomValidationMessage = " can only contain lowercase alphanumeric characters and hyphens without spaces, and must begin and end with a letter or a number.",
            Type = PlugInPropertyType.Text,
            Description = "Name of file share to delete. [--name]")]
        public string FileShareName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to fail the operation if the file share does not exist.
        ///<para>[--fail-not-exist]</para>
        /// </summary>
        /// <value>
        /// <c>true</c> to fail the operation if the file share does not exist; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Order = 11)]
        [PlugInProperty(
            "Settings",
            "Fail if file share does not exist [--fail-not-exist]",
            Order = 11,
            Type = PlugInPropertyType.Boolean)]
        public bool FailOnNotExist { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to include any snapshots when deleting a file share.
        ///<para>[--delete-snapshots include]</para>
        /// </summary>
        /// <value>
        /// <c>true</c> to include snapshots when deleting; otherwise, <c>false</c> to not.
        /// </value>
        [DataMember(Order = 12)]
        [PlugInProperty(
            "Settings",
            "Include snapshots",
            Order = 12,
            Group = "Settings",
            Type = PlugInPropertyType.Boolean,
            Description = "Tick to include any snapshots when deleting the file share. [--delete-snapshots include]")]
        public bool DeleteSnapshots { get; set; }

        /// <summary>
        /// Gets or sets the exact snapshot to delete.
        /// <para>[--snapshot]</para>
        /// </summary>
        /// <value>
        /// The exact snapshot to delete.
        /// </value>
        [DataMember(Order = 13)]
        [PlugInProperty(
            "Settings",
            "Snapshot",
            Order = 13,
            Group = "Settings",
            Expandable = true,
            PlaceHolderText = "2019-04-01T03:26:24.97Z",
            Type = PlugInPropertyType.Text,
            Description = "The exact snapshot date time in the format yyyy-MM-dd'T'hh:mm:ss.fffffff'Z' identifying the snapshot to delete." +
            "<br/>[--snapshot]")]
        public string Snapshot { get; set; }

        /// <summary>
        /// Gets or sets the number of seconds to wait for the file share to be deleted. Leave zero to wait indefinitely.
        ///<para>[--timeout]</para>
        /// </summary>
        /// <value>
        /// The time in seconds to wait for the file share to be deleted.
        /// </value>
        [DataMember(Order = 14)]
        [PlugInProperty(
            "Settings",
            "Command Timeout (in seconds)",
            Order = 14,
            Default = "0",
            Group = "Settings",
            UseSmallInputBox = true,
            Validation = PluginValidationType.PositiveIntegerOr0,
            Type = PlugInPropertyType.Numeric,
            Description = "The time in seconds to wait for the file share to be deleted. Leave zero to wait until complete. [--timeout]")]
        public int Timeout { get; set; }

        /// <summary>
        /// Determines the command line arguments to be sent to the process from the action.
        /// </summary>
        /// <param name="context">
        /// The context the action is being executed within.
        /// </param>
        /// <returns>
        /// The command line arguments to be sent to the process from the action.
        /// </returns>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();

            // Add special arguments
            args.Add("storage");
            // This builds "storage share delete", which removes the whole share rather than files
            // inside it.
            args.Add("share");
            args.Add("delete");

            // Add common arguments
            this.AppendCommonArgs(args, context);

            // Fileshare Name
            var containerName = context.ExpandSafeString(this.FileShareName, "File Share Name");
            // The share name is expanded at run time; if it expands to blank, --name is left out
            // and the CLI reports the missing name itself.
            if (!string.IsNullOrWhiteSpace(containerName))
            {
                args.AddWithValue("--name", containerName.Trim(), QuoteType.Double);
            }

            // Fail on not exist?
            if (this.FailOnNotExist == true)
            {
                args.Add("--fail-not-exist");
            }

            // Delete Snapshots?
            if (this.DeleteSnapshots == true)
            {
                // The CLI option takes a value, and "include" deletes the share together with its
                // snapshots; when the box is unticked the option is left out and the CLI's default
                // applies.
                args.AddWithValue("--delete-snapshots", "include");
            }

            // Snapshot
            var snapshot = context.ExpandSafeString(this.Snapshot, "Snapshot");
            // A blank snapshot leaves out --snapshot, so the share itself is the target; a value
            // such as 2019-04-01T03:26:24.97Z targets only that snapshot. The value is not
            // validated here, so a badly formed timestamp is left for the CLI to reject.
            if (!string.IsNullOrWhiteSpace(snapshot))
            {
                args.AddWithValue("--snapshot", snapshot.Trim(), QuoteType.Double);
            }

            // Timeout
            if (this.Timeout > 0)
            {
                // As in the other actions, a value of zero or less adds no --timeout, so the
                // command waits until it completes.
                args.AddWithValue("--timeout", this.Timeout.ToString());
            }

            return args;
        }
    }
}
