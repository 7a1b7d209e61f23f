namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage.File
{
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using Continua.API.PlugIns;
    using Continua.Modules.Builds.API.Actions;
    using Continua.Shared.Exceptions;
    using Continua.Shared.Utils;
    using Continua.Stepping.Common;

    /// <summary>
    /// This action lets you delete a directory in a file share on Azure storage.
    /// </summary>
    [DataContract, PlugIn(
        "Deployment",
        "Delete Azure Directory",
        IsPremium = true,
        DefaultInstanceName = "Delete Azure Directory [${DirectoryName}]",
        HelpUrlKey = "AzureDeleteDirectoryActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    public class AzureDeleteDirectoryAction : AzureStorageBaseAction
    {
        /// <summary>
        /// Gets or sets the name of the directory to delete.
        ///<para>[--name]</para>
        /// </summary>
        /// <value>
        /// The name of the directory to delete.
        /// </value>
        [DataMember(Order = 10)]
        [PlugInProperty(
            "Settings",
            "Directory Name",
            Order = 10,
            Expandable = true,
            IsRequired = true,
            Type = PlugInPropertyType.Text,
            Description = "Name of the directory to delete. [--name]")]
        public string DirectoryName { get; set; }

        /// <summary>
        /// Gets or sets the name of the file share which holds the directory to delete.
        ///<para>[--share-name]</para>
        /// </summary>
        /// <value>
        /// The name of the file share which holds the directory to delete.
        /// </value>
        [DataMember(Order = 11)]
        [PlugInProperty(
            "Settings",
            "File Share Name",
            Order = 11,
            Expandable = true,
            IsRequired = true,
            Validation = PluginValidationType.None,
            CustomValidationRegex = @"^[a-z\d][a-z\d\-]+[a-z\d]$",
            CustomValidationMessage = " can only contain lowercase alphanumeric characters and hyphens without spaces, and must begin and end with a letter or a number.",
            Type = PlugInPropertyType.Text,
            Description = "Name of the file share which the directory to delete is under. [ --share-name]")]
        public string FileShareName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to fail the operation if the directory does not exist.
        ///<para>[--fail-not-exist]</para>
        /// </summary>
        /// <value>
        /// <c>true</c> to fail the operation if the directory does not exist; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Order = 12)]
        [PlugInProperty(
            "Settings",
            "Fail if directory does not exist. [--fail-not-exist]",
            Order = 12,
            Type = PlugInPropertyType.Boolean)]
        public bool FailOnNotExist { get; set; }

        /// <summary>
        /// Gets or sets the number of seconds to wait for the directory to be deleted. Leave zero to wait indefinitely.
        ///<para>[--timeout]</para>
        /// </summary>
        /// <value>
        /// The time in seconds to wait for the directory to be deleted.
        /// </value>
        [DataMember(Order = 13)]
        [PlugInProperty(
            "Settings",
            "Command Timeout (in seconds)",
            Order = 13,
            Default = "0",
            Group = "Settings",
            UseSmallInputBox = true,
            Validation = PluginValidationType.PositiveIntegerOr0,
            Type = PlugInPropertyType.Numeric,
            Description = "The time in seconds to wait for the directory to be deleted. Leave zero to wait until complete. [--timeout]")]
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
            // The first three tokens select the Azure CLI command group and verb, so they have to
            // come before any option; the base class then appends its shared authentication and
            // account options after them.
            var args = new ProcessArguments();

            // Add special arguments
            args.Add("storage");
            // The CLI reads "storage directory delete" as one command path, so these words must
            // stay in this order and ahead of every "--" option.
            args.Add("directory");
            args.Add("delete");

            // Add common arguments
            this.AppendCommonArgs(args, context);

            // Directory Name
            var directoryName = context.ExpandSafeString(this.DirectoryName, "Directory Name");
            // The name is expanded before it is checked, so a value that expands to blank or
            // whitespace leaves out --name entirely, even though Validate has already rejected a
            // blank raw value.
            if (!string.IsNullOrWhiteSpace(directoryName))
            {
                // Trimming after expansion removes stray whitespace that would otherwise end up
                // inside the quoted value, for example " logs " becomes "logs".
                args.AddWithValue("--name", directoryName.Trim(), QuoteType.Double);
            }

            // File Share Name
            var fileShareName = context.ExpandSafeString(this.FileShareName, "File Share Name");
            // The share name is validated against its pattern only as entered, before expansion,
            // so an expanded value is passed on without the pattern being checked again; blank
            // results are dropped here.
            if (!string.IsNullOrWhiteSpace(fileShareName))
            {
                args.AddWithValue("--share-name", fileShareName.Trim(), QuoteType.Double);
            }

            // Fail on not exist?
            if (this.FailOnNotExist)
            {
                // This is a bare flag with no value, and it is added only when the box is ticked.
                args.Add("--fail-not-exist");
            }

            // Timeout
            if (this.Timeout > 0)
            {
                // Zero or any negative number leaves out --timeout, so the CLI waits until the
                // delete finishes; a value of 30 adds "--timeout 30".
                args.AddWithValue("--timeout", this.Timeout.ToString());
            }

            return args;
        }

        /// <summary>
        /// When overridden in a derived class, validates this instance.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>
        /// True if validated successfully, false otherwise.
        /// </returns>
        /// <exception cref="ValidationException">
        /// Thrown when validation fails.
        /// </exception>
        public override bool Validate(IExpansionContext context)
        {
            // Whitespace counts as missing, so "  " fails here even though the property is also
            // marked as required.
            if (string.IsNullOrWhiteSpace(this.DirectoryName))
            {
                throw new ValidationException("The Directory Name is required!");
            }

            // The raw, unexpanded text is checked here, so any expression in it is validated as a
            // path field before it is expanded at run time.
            Shared.Utils.ExpressionUtils.ValidateExpressionPathField(
                this.DirectoryName,
                "Directory Name",
                false,
                true);

            // The base validation runs only after the directory checks pass, because a failed
            // check throws before reaching it.
            return base.Validate(context);
        }
    }
}
