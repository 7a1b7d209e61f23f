namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage.File
{
    using System.Runtime.Serialization;
    using Continua.API.PlugIns;
    using Continua.Modules.Builds.API.Actions;
    using Continua.Shared.Utils;
    using Continua.Stepping.Common;

    /// <summary>
    /// This action lets you delete a file on Azure storage.
    /// </summary>
    [DataContract, PlugIn(
        "Deployment",
        "Delete Azure File",
        IsPremium = true,
        DefaultInstanceName = "Delete Azure File [${FileShareName}${ToDelete}]",
        HelpUrlKey = "AzureDeleteFileActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Storage Account", 2)]
    [PlugInGroupOrder("Settings", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class AzureDeleteFileAction : AzureStorageBaseAction
    {
        /// <summary>
        /// Used to collect which type of action it is.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty(
            "Settings",
            "ToDelete",
            Order = 10,
            Description = "Hidden control to store action identifier.",
            Type = PlugInPropertyType.Hidden)]
        [ConditionalValueRule("DeleteBatch", PlugInRuleOperator.EqualTo, "True", FieldIfTrue = "Pattern", FieldIfFalse = "Path")]
        public string ToDelete { get; set; }

        /// <summary>
        /// Gets or sets a value deciding whether single or multiple files should be deleted.
        /// </summary>
        /// <value>
        /// True if deleting multiple files, false for only one.
        /// </value>
        [DataMember(Order = 11)]
        [PlugInProperty(
            "Settings",
            "Batch delete all files in file share matching pattern",
            Order = 11,
            IsRequired = true,
            Type = PlugInPropertyType.Boolean)]
        public bool DeleteBatch { get; set; }

        /// <summary>
        /// Gets or sets the path of the file in the file share.
        /// <para>[--path]</para>
        /// </summary>
        /// <value>
        /// The path of the file in the file share.
        /// </value>
        [DataMember(Order = 12)]
        [PlugInProperty(
            "Settings",
            "File Path",
            Order = 12,
            Expandable = true,
            IsRequired = true,
            Validation = PluginValidationType.Path,
            Type = PlugInPropertyType.Text,
            Description = "The path to the file to delete within the file share. [--source]")]
        [VisibilityRule("DeleteBatch", PlugInRuleOperator.EqualTo, "False")]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the name of the file share.
        /// <para>[--source | --share-name]</para>
        /// </summary>
        /// <value>
        /// The name of the file share.
        /// </value>
        [DataMember(Order = 13)]
        [PlugInProperty(
            "Settings",
            "File Share Name",
            Order = 13,
            Expandable = true,
            IsRequired = true,
            Validation = PluginValidationType.None,
            CustomValidationRegex = @"^[a-z\d][a-z\d\-]+[a-z\d]$",
            CustomValidationMessage = " can only contain lowercase alphanumeric characters and hyphens without spaces, and must begin and end with a letter or a number.",
            Type = PlugInPropertyType.Text,
            Description = "The source file share which the file(s) will be deleted from. [--source | --sharename]")]
        public string FileShareName { get; set; }

        /// <summary>
        /// Gets or sets the globbing pattern to use for selecting files to delete.
        /// <para>[--pattern]</para>
        /// </summary>
        /// <value>
        /// The globbing pattern.
        /// </value>
        [DataMember(Order = 14)]
        [PlugInProperty(
            "Settings",
            "Pattern", 
            Order = 14,
            Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "A globbing pattern used to select files in the file share. Leave blank to match all files. [--pattern]",
            HoverInformation = "The supported pattern characters are: <dl class=\"dl-horizontal\"><dt>*</dt><dd>Matches zero or more of any character.</dd>" +
            "<dt>?</dt><dd>Matches exactly one of any character.</dd>" +
            "<dt>[seq]</dt><dd>Matches one character of any of the characters within the square brackets.</dd>" +
            "<dt>[!seq]</dt><dd>Matches one character which is not one of the characters within the square brackets.</dd></dl>" +
            "Note that matching is case-insensitive.")]
        [VisibilityRule("DeleteBatch", PlugInRuleOperator.EqualTo, "True")]
        public string Pattern { get; set; }

        /// <summary>
        /// Gets or sets the number of seconds to wait for the file to be deleted. Leave zero to wait indefinitely.
        ///<para>[--timeout]</para>
        /// </summary>
        /// <value>
        /// The time in seconds to wait for the file to be deleted.
        /// </value>
        [DataMember(Order = 15)]
        [PlugInProperty(
            "Settings",
            "Command Timeout (in seconds)",
            Order = 15,
            Default = "0",
            Group = "Settings",
            UseSmallInputBox = true,
            Validation = PluginValidationType.PositiveIntegerOr0,
            Type = PlugInPropertyType.Numeric,
            Description = "The time in seconds to wait for the file(s) to be deleted. Leave zero to wait until complete. [--timeout]")]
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
            // The verb that follows depends on DeleteBatch, and the two verbs take different
            // options for the share: delete-batch uses --source, delete uses --share-name.
            args.Add("file");

            // Storage Action
            string storageTaskType = this.DeleteBatch == false ? "delete" : "delete-batch";
            // A false DeleteBatch gives "storage file delete" and a true one gives "storage file
            // delete-batch".
            args.Add(storageTaskType);

            // Add common arguments
            this.AppendCommonArgs(args, context);

            // Only the options that belong to the chosen verb are added, so Path is ignored in
            // batch mode and Pattern is ignored in single mode, even if either still holds a saved
            // value.
            if (this.DeleteBatch == true)
            {
                // File Share Name
                var fileShareName = context.ExpandSafeString(this.FileShareName, "File Share Name");
                if (!string.IsNullOrWhiteSpace(fileShareName))
                {
                    // In batch mode the share is passed as --source, not --share-name, because
                    // delete-batch names its share differently.
                    args.AddWithValue("--source", fileShareName.Trim(), QuoteType.Double);
                }

                // Pattern
                var pattern = context.ExpandSafeString(this.Pattern, "Pattern");
                // A blank pattern leaves out --pattern; as the property description says, the CLI
                // then matches every file in the share.
                if (!string.IsNullOrWhiteSpace(pattern))
                {
                    // Double quotes keep glob characters such as * and ? from being split or
                    // expanded before they reach the CLI.
                    args.AddWithValue("--pattern", pattern.Trim(), QuoteType.Double);
                }
            }
            else
            {
                // Path
                var path = context.ExpandSafeString(this.Path, "File Path");
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // The path is relative to the share; for example "dir/a.txt" deletes that one
                    // file from the share named below.
                    args.AddWithValue("--path", path.Trim(), QuoteType.Double);
                }

                // File Share Name
                var fileShareName = context.ExpandSafeString(this.FileShareName, "File Share Name");
                if (!string.IsNullOrWhiteSpace(fileShareName))
                {
                    // The single-file delete names its share with --share-name, unlike the batch
                    // form above.
                    args.AddWithValue("--share-name", fileShareName.Trim(), QuoteType.Double);
                }
            }

            // Timeout
            if (this.Timeout > 0)
            {
                // Only positive values are sent; zero, which is the default, means no time limit.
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
        /// <exception cref="Shared.Exceptions.ValidationException">
        /// Thrown when validation fails.
        /// </exception>
        public override bool Validate(IExpansionContext context)
        {
            // The path is only validated when one was given.
            if (!string.IsNullOrWhiteSpace(this.Path))
            {
                // The raw, unexpanded path is checked only when one is given, so batch mode with
                // an empty Path passes this step. The last argument differs from the directory
                // action's, which passes true.
                Shared.Utils.ExpressionUtils.ValidateExpressionPathField(
                    this.Path,
                    "File Path",
                    false,
                    false);
            }

            // Share-name and other shared checks are left to the base class and run last.
            return base.Validate(context);
        }
    }
}
