using System;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Newtonsoft.Json;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Builds a "pip download" command line. The group order attributes set the order of the
    /// settings groups in the action editor.
    /// </summary>
    [DataContract]
    [PlugIn("Package Managers", "Pip Download", DefaultInstanceName = "Pip Download [${PipDownloadName}]",
        HelpUrlKey = "PipDownloadActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Connection", 3)]
    [PlugInGroupOrder("Python", 4)]
    [PlugInGroupOrder("Installation", 5)]
    [PlugInGroupOrder("Package Index", 6)]
    [PlugInGroupOrder("Extra Arguments", 7)]
    [PlugInGroupOrder("Options", 8)]
    [PlugInGroupOrder("Environment", 9)]
    public class PipDownloadAction : PipActionWithPlatform
    {
        /// <summary>
        /// Gets or sets the package to download
        /// The name of the Python package, the URL of the VCS project, a local project directory, or the path/URL of a local/remote package archive to install.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Package To Download", Order = 2, Type = PlugInPropertyType.Text, Expandable = true, 
			Description = "The name of the Python package, the URL of the VCS project, a local project directory, or the path/URL of a local/remote package archive to install. Leave blank or '.' to search in working folder.", 
			PlaceHolderText = "MyPackage")]
        public string PackageID { get; set; }

        /// <summary>
        /// Hidden identifier of the action, taken from the package or the requirements files.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Tags", "Action Name", Description = "Hidden control to store action identifier.", Type = PlugInPropertyType.Hidden)]
        [ConditionalValueRule("PackageID", PlugInRuleOperator.EqualTo, "", FieldIfTrue = "RequirementsFiles",
            FieldIfFalse = "PackageID")]
        public string PipDownloadName { get; set; }

        #region File Options

        /// <summary>
        /// Download packages into dir. [-d], [--dest], [--destination-dir], [--download-dir] 
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Output Directory", Order = 5, Type = PlugInPropertyType.Text, Expandable = true,
			Description = "The directory the packages will be downloaded to. Defaults to the current working directory. [--dest]", 
			PlaceHolderText = "MyPackage")]
        public string OutputDirectory { get; set; }

        #endregion

        /// <summary>
        /// Produces the arguments in the order: subcommand, shared global and filter options,
        /// destination, then the package. When no package resolves, "." is used unless at least one
        /// non-blank requirements file is set.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();

            // The subcommand must be the first argument, because every option after it is
            // interpreted by the download command.
            args.Add("download");

            // Advanced Logging
            AddGlobalCommandLineArguments(context, args);

            // File Options
			var resolvedPath = context.ExpandStringWithMask(OutputDirectory, "Output Directory");
            // A blank or whitespace-only expansion omits -d, leaving pip to use its default
            // destination.
            if (!String.IsNullOrWhiteSpace(resolvedPath.Value))
            {
                args.AddWithValue("-d", resolvedPath.Value, QuoteType.Double, false, SecretType.None, resolvedPath.MaskedValue);
            }

            // Download package
			var resolvedPackageId = context.ExpandStringWithMask(PackageID, "Package To Download");
			// The package is a positional argument and is added last, after every option.
			if (!String.IsNullOrWhiteSpace(resolvedPackageId.Value))
            {
                args.Add(resolvedPackageId.Value, QuoteType.Double, false, SecretType.None, resolvedPackageId.MaskedValue);
            }
            else if (RequirementsFiles == null)
            {
                // With no package and no requirements file list, "." makes pip work on the project
                // in the working folder.
                args.Add(".");
            }
            else
            {
                // The first non-blank requirements file ends the method without a package
                // argument. Those files are expected to have been added by the base arguments. A
                // list holding only blank entries falls through to ".".
                foreach (var file in RequirementsFiles)
                    if (!string.IsNullOrWhiteSpace(file))
                        return args;

                // Nothing entered, search current folder

                args.Add(".");
            }

            return args;
        }

        /// <summary>
        /// Validates all properties of the current step.
        /// </summary>
        /// <param name="context">
        /// Context that provides useful functions for expanding variables and the likes.
        /// </param>
        /// <returns></returns>
        public override bool Validate(IExpansionContext context)
        {
            // The raw unexpanded text is validated only when it is non-blank, so an empty output
            // folder is allowed and means the default destination.
            if (!string.IsNullOrWhiteSpace(OutputDirectory))
                ExpressionUtils.ValidateExpressionPathField(OutputDirectory, "Output Directory", false, true);

            return base.Validate(context);
        }
    }
}
