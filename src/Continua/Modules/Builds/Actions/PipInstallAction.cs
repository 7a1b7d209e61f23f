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
    /// Builds a "pip install" command line. Editable mode chooses between the source and target
    /// folder options, and it also forces a package argument of "." when no package is given.
    /// </summary>
    [DataContract]
    [PlugIn("Package Managers", "Pip Install", DefaultInstanceName = "Pip Install [${PipInstallName}]",
        HelpUrlKey = "PipInstallActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Connection", 3)]
    [PlugInGroupOrder("Python", 4)]
    [PlugInGroupOrder("Installation", 5)]
    [PlugInGroupOrder("Package Index", 6)]
    [PlugInGroupOrder("Extra Arguments", 7)]
    [PlugInGroupOrder("Options", 8)]
    [PlugInGroupOrder("Environment", 9)]
    public class PipInstallAction : PipActionWithPlatform
    {
        /// <summary>
        /// Gets or sets the package to download
        /// The name of the Python package, the URL of the VCS project, a local project directory, or the path/URL of a local/remote package archive to install.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Package To Install", Order = 2, Type = PlugInPropertyType.Text, Expandable = true, 
			Description = "The name of the Python package, the URL of the VCS project, a local project directory, or the path/URL of a local/remote package archive to install. Leave blank or '.' to search in working folder.", 
			PlaceHolderText = "MyPackage")]
        public string PackageID { get; set; }

        /// <summary>
        /// Install a project in editable mode [-e], [--editable]
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Install the project in editable mode. [--editable]", Order = 2, Type = PlugInPropertyType.Boolean)]
        public bool EditableMode { get; set; }

        /// <summary>
        /// Path to the directory where the packages will be installed. This will not replace existing files/folders, unless the Upgrade option is ticked. [-t], [--target]
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Target Directory", Order = 5, Type = PlugInPropertyType.Text, Expandable = true,
			Description = "Path to the directory where the packages will be installed. This will not replace existing files/folders, unless the Upgrade option is ticked. [--target]", 
			PlaceHolderText = "MyPackage")]
        [VisibilityRule("EditableMode", PlugInRuleOperator.EqualTo, "false")]
        public string TargetDirectory { get; set; }

        /// <summary>
        /// Directory to check out editable projects into. The default is "src" under the current working folder (or virtual environment folder). [--src]
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Source Directory", Order = 6, Type = PlugInPropertyType.Text, Expandable = true,
			Description = "Directory to check out editable projects into. The default is \"src\" under the current working folder (or virtual environment folder). [--src]", 
			PlaceHolderText = "MyPackage")]
        [VisibilityRule("EditableMode", PlugInRuleOperator.EqualTo, "true")]
        public string Src { get; set; }

        #region Python

        /// <summary>
        /// Ignore the Requires-Python information. [--ignore-requires-python]
        /// </summary>
        [DataMember]
        [PlugInProperty("Python", "Ignore the Requires-Python information. [--ignore-requires-python]", Order = 5, Type = PlugInPropertyType.Boolean)]
        public bool IgnoreRequiresPython { get; set; }

        #endregion

        #region Installation Options

        /// <summary>
        /// Upgrade all specified packages to newest available version. [-U], [--upgrade]
        /// <para>The handling of dependencies depends on the upgrade-strategy used.</para>
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Upgrade all specified packages to newest available version. [--upgrade]", Order = 7, Type = PlugInPropertyType.Boolean)]
        public bool Upgrade { get; set; }

        /// <summary>
        /// Determines how dependency upgrading should be handled. [--upgrade-strategy]
        /// <para>Eager - dependencies are upgraded regardless of whether the currently installed version satisfies the requirements of the upgraded package(s). [eager]</para>
        /// <para>Only If Needed - are upgraded only when they do not 'satisfy the requirements of the upgraded package(s). [only-if-needed]</para>
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Upgrade Strategy", Order = 8, Type = PlugInPropertyType.Selection,
			Description = "Determines how dependency upgrading should be handled. [--upgrade-strategy]",
			HoverInformation = @"<dl class=""dl-horizontal"">
									<dt>Eager</dt>
									<dd>dependencies are upgraded regardless of whether the currently installed version satisfies the requirements of the upgraded package(s). [eager]</dd>
									<dt>Only If Needed</dt>
									<dd>are upgraded only when they do not 'satisfy the requirements of the upgraded package(s). [only-if-needed]</dd>
								</dl>
								As of pip version 10.0, the default strategy is 'Only If Needed'", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = "Default", UseSmallInputBox = true)]
        [VisibilityRule("Upgrade", PlugInRuleOperator.EqualTo, "true")]
        public PipUpgradeStrategy UpgradeStrategy { get; set; }

        /// <summary>
        /// Reinstall all packages even if they are already up-to-date. [--force-reinstall]
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Reinstall all packages even if they are already up-to-date. [--force-reinstall]", Order = 9, Type = PlugInPropertyType.Boolean)]
        public bool ForceReinstall { get; set; }

        #endregion

        #region Advanced Local Install Options

        /// <summary>
        /// Install everything relative to this alternate root directory. [--root]
        /// </summary>
        [DataMember]
        [PlugInProperty("Installation", "Root", Order = 1, Type = PlugInPropertyType.Text, Expandable = true,
			Description = "Install everything relative to this alternate root directory. [--root]", 
			PlaceHolderText = "MyPackage")]
        public string Root { get; set; }

        /// <summary>
        /// Installation prefix where lib, bin and other top-level folders are placed. [--prefix]             
        /// </summary>
        [DataMember]
        [PlugInProperty("Installation", "Prefix", Order = 2, Type = PlugInPropertyType.Text, Expandable = true, 
			Description = "Installation prefix where lib, bin and other top-level folders are placed. [--prefix]", 
			PlaceHolderText = "MyPackage")]
        public string Prefix { get; set; }

        /// <summary>
        /// Install to the Python user install directory for your platform. Typically in %APPDATA%\Python. [--user]
        /// <para>NOTE: Implies --upgrade-strategy=only-if-needed</para>
        /// </summary>
        [DataMember]
        [PlugInProperty("Installation", "Install to the Python user install directory for your platform. Typically in %APPDATA%\\Python. [--user]", Order = 4, Type = PlugInPropertyType.Boolean)]
        public bool User { get; set; }

        /// <summary>
        /// Compile Python source files to bytecode [--compile] or not [--no-compile].
        /// </summary>
        [DataMember]
        [PlugInProperty("Installation", "Compilation Option", Order = 6, Type = PlugInPropertyType.Selection, Description = "Select whether or not to compile Python source files to bytecode. [--compile | --no-compile]", 
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Default", UseSmallInputBox = true)]
        public PipCompileOption Compile { get; set; }

        #endregion

        #region Advanced Warning Options

        /// <summary>
        /// Do not warn when installing scripts outside PATH. [--no-warn-script-location]
        /// </summary>
        [DataMember]
        [PlugInProperty("Options", "Do not warn when installing scripts outside PATH. [--no-warn-script-location]", Order = 6, Type = PlugInPropertyType.Boolean)]
        public bool NoWarnScriptLocation { get; set; }

        /// <summary>
        /// Do not warn about broken dependencies. [--no-warn-conflicts]
        /// </summary>
        [DataMember]
        [PlugInProperty("Options", "Do not warn about broken dependencies. [--no-warn-conflicts]", Order = 7, Type = PlugInPropertyType.Boolean)]
        public bool NoWarnConflicts { get; set; }

        #endregion

        #region Extra Options

        /// <summary>
        /// Extra arguments to be supplied to the setup.py install command. [--install-option]
        /// </summary>
        [DataMember]
        [PlugInProperty("Extra Arguments", "Install Options", Order = 2, Type = PlugInPropertyType.Memo, Expandable = true,
			Description = "Extra arguments to be supplied to the setup.py install command. One per line. [--install-option]",
			PlaceHolderText = "--install-scripts=/usr/local/bin")]
        public string[] InstallOption { get; set; }

        #endregion

        /// <summary>
        /// Hidden identifier of the action, taken from the package or the requirements files.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Tags", "Action Name", Description = "Hidden control to store action identifier.", Type = PlugInPropertyType.Hidden)]
        [ConditionalValueRule("PackageID", PlugInRuleOperator.EqualTo, "", FieldIfTrue = "RequirementsFiles",
            FieldIfFalse = "PackageID")]
        public string PipInstallName { get; set; }

        /// <summary>
        /// Argument order is: subcommand, install options, shared global and filter options, then
        /// Python, upgrade, local install and warning switches, then src or target, then -e and
        /// finally the package. Keep -e directly before the package, since the package value
        /// becomes its operand.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();

            // The subcommand must come first so that the following options are read by the install
            // command.
            args.Add("install");

            // Options
            foreach (var resolvedPath in context.ExpandStringsWithMask(InstallOption, "Install Option"))
            {
                if (!String.IsNullOrWhiteSpace(resolvedPath.Value))
                {
                    // Each non-blank line is written as one --install-option=value argument,
                    // quoted only when needed. For example, two lines produce two separate
                    // --install-option arguments.
                    args.AddWithValue("--install-option", resolvedPath.Value, "=", QuoteType.AutoDouble, false, SecretType.None, resolvedPath.MaskedValue);
                }
            }

            // Advanced Logging
            AddGlobalCommandLineArguments(context, args);

            // Python
            if (IgnoreRequiresPython)
                args.Add("--ignore-requires-python");

            // Installation Options
            if (Upgrade)
            {
                // UpgradeStrategy is consulted only inside this branch. It matches the editor,
                // which shows that field only when Upgrade is ticked.
                args.Add("--upgrade");

                // Default emits no --upgrade-strategy, so pip's built-in default applies. Every
                // value other than Default and Eager maps to only-if-needed.
                if (UpgradeStrategy != PipUpgradeStrategy.Default)
                {
                    // As of pip version 10.0 the default strategy is only-if-needed
                    var upgradeStrategy = "";
                    if (UpgradeStrategy == PipUpgradeStrategy.Eager)
                        upgradeStrategy = "eager";
                    else
                        upgradeStrategy = "only-if-needed";

                    // A null mask is passed because the strategy text is fixed here and never
                    // comes from expansion.
                    args.AddWithValue("--upgrade-strategy", upgradeStrategy, QuoteType.Double, false, SecretType.None, null);
                }
            }
            if (ForceReinstall)
                args.Add("--force-reinstall");
            
            // Advanced Local Installation Options
            var resolvedRoot = context.ExpandStringWithMask(Root, "Root");
            // Root and prefix are each omitted when their expansion is blank. They do not depend
            // on editable mode.
            if (!String.IsNullOrWhiteSpace(resolvedRoot.Value))
            {
                args.AddWithValue("--root", resolvedRoot.Value, QuoteType.Double, false, SecretType.None, resolvedRoot.MaskedValue);
            }

            var resolvedPrefix = context.ExpandStringWithMask(Prefix, "Prefix");
            if (!String.IsNullOrWhiteSpace(resolvedPrefix.Value))
            {
                args.AddWithValue("--prefix", resolvedPrefix.Value, QuoteType.Double, false, SecretType.None, resolvedPrefix.MaskedValue);
            }

            if (User)
                args.Add("--user");

            // For the compile option, Default writes neither flag, so pip's own compile behaviour
            // applies. The two flags are mutually exclusive here.
            if (Compile == PipCompileOption.Compile)
                args.Add("--compile");
            else if (Compile == PipCompileOption.DoNotCompile)
                args.Add("--no-compile");

            // Warning Options
            if (NoWarnScriptLocation)
                args.Add("--no-warn-script-location");
            if (NoWarnConflicts)
                args.Add("--no-warn-conflicts");

            // Package Installation Options
            if (EditableMode)
            {
                // Src is used only in editable mode and TargetDirectory only outside it, which
                // matches their visibility rules. A value left in the hidden field is ignored.
                var resolvedSrc = context.ExpandStringWithMask(Src, "Source Directory");
                if (!String.IsNullOrWhiteSpace(resolvedSrc.Value))
                {
                    args.AddWithValue("--src", resolvedSrc.Value, QuoteType.Double, false, SecretType.None, resolvedSrc.MaskedValue);
                }

                // -e is written without a value, so the argument that follows it is taken as the
                // editable project. For that reason the package must be the next argument added.
                args.Add("-e");
            }
            else
            {
                var resolvedTarget = context.ExpandStringWithMask(TargetDirectory, "Target Directory");
                if (!String.IsNullOrWhiteSpace(resolvedTarget.Value))
                {
                    args.AddWithValue("-t", resolvedTarget.Value, QuoteType.Double, false, SecretType.None, resolvedTarget.MaskedValue);
                }
            }

            // Package To Install
            var resolvedPackageId = context.ExpandStringWithMask(PackageID, "Package To Install");
            // The package is the final positional argument. In editable mode it is the operand of
            // the preceding -e.
            if (!String.IsNullOrWhiteSpace(resolvedPackageId.Value))
            {
                args.Add(resolvedPackageId.Value, QuoteType.Double, false, SecretType.None, resolvedPackageId.MaskedValue);
            }
            else if (EditableMode || RequirementsFiles == null)
            {
                // In editable mode, -e always needs an operand, so "." is added even when
                // requirements files are set.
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
            // Only the directory that matches the current mode is validated, so a stale value in
            // the hidden field cannot fail validation. Blank fields are skipped because they mean
            // pip's default.
            if (EditableMode && !String.IsNullOrWhiteSpace(Src))
                ExpressionUtils.ValidateExpressionPathField(Src, "Source Directory", false, true);
            else if (!EditableMode && !string.IsNullOrWhiteSpace(TargetDirectory))
                ExpressionUtils.ValidateExpressionPathField(TargetDirectory, "Target Directory", false, true);
            // Root and prefix are validated in both modes, since both are emitted whether or not
            // editable mode is on.
            if (!String.IsNullOrWhiteSpace(Root))
                ExpressionUtils.ValidateExpressionPathField(Root, "Root Directory", false, true);
            if (!String.IsNullOrWhiteSpace(Prefix))
                ExpressionUtils.ValidateExpressionPathField(Prefix, "Prefix", false, true);

            // Base validation runs after the field checks and supplies the result.
            return base.Validate(context);
        }
    }
}
