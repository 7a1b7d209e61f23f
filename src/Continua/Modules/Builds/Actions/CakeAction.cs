/*
 * Runs a Cake build script as a build action, either through the dotnet host with the Cake .NET
 * tool or through a cake.exe for .NET Framework. Each setting is a serialized data member shown in
 * the plug-in UI, and its visibility rules tie it to the chosen Runner and install options. The
 * overrides supply the executable path, working directory and command line, and each one branches
 * on Runner first and then on InstallCake. GetFirstAdditionalAction adds a NuGet install or a
 * dotnet tool restore step that runs before Cake. The cake.exe lookup depends on that install
 * writing versioned folders. Agent requirements and validation follow the same runner and install
 * branches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

using Alphaleonis.Win32.Filesystem;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The PlugInGroupOrder attributes set the order of the UI groups. The DataMember Order values
    /// fix the serialization order of the settings, so new members take new order numbers rather
    /// than reusing existing ones.
    /// </summary>
    [DataContract]
    [PlugIn("Build Runners", "Cake", DefaultInstanceName = "Cake [${CakeFile}]", HelpUrlKey = "CakeActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("NuGet", 2)]
    [PlugInGroupOrder(".Net Tool", 3)]
    [PlugInGroupOrder("Settings", 4)]
    [PlugInGroupOrder("Options", 5)]
    [PlugInGroupOrder("Additional Arguments", 6)]
    [PlugInGroupOrder("Environment", 7)]
    public class CakeAction : BuildExecuteAction, IHasAdditionalExecuteActions<IBuildSteppingContext>
    {
        /// <summary>
        /// Required by Validate. It is expanded with masking into the command line, and its folder
        /// becomes the working directory when WorkingFolder is empty.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Paths", "Cake Script", Order = 3, IsRequired = true, Expandable = true, Description = "The path and file name of your Cake script file.", PlaceHolderText = @"$Source.MyRepository$\src\build.cake", UseFileSpecs = true, FileSpecs = "cake")]
        public String CakeFile { get; set; }

        /// <summary>
        /// A relative value is anchored to the workspace in GetWorkingDirectory. The resolved
        /// folder is also given to the dotnet tool restore step.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Paths", "Working Folder", Order = 4, IsRequired = false, Expandable = true, PlaceHolderText = @"$Workspace$\build")]
        public String WorkingFolder { get; set; }

        /// <summary>
        /// Sent as a double-quoted --target value only when it is not blank after trimming checks;
        /// secrets expanded into it are masked in the log.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Paths", "Target", Order = 1, Group = "Settings", Description = "A specific target to run. Note that 'target' must be defined as an Argument in the Cake build script. See <a href=\"https://cakebuild.net/docs/writing-builds/running-targets\" target=\"_blank\" >Running Targets</a> for details. [--target]", IsRequired = false, Expandable = true)]
        public String Target { get; set; }

        /// <summary>
        /// Adds --exclusive whenever ticked, whether or not a Target is set.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Options", "Exclusive", Order = 2, Default = "False", Group = "Settings", Description = "Tick to cause RunTarget to execute a single task without any dependencies. [--exclusive]", Type = PlugInPropertyType.Boolean)]
        public Boolean Exclusive { get; set; }

        [DataMember(Order = 7)]
        [PlugInProperty("Settings", "Dry run", Order = 3, Default = "False", Description = "Performs a dry run. [--dryrun]", Group = "Settings", Type = PlugInPropertyType.Boolean)]
        public Boolean DryRun { get; set; }

        /// <summary>
        /// Normal sends no flag at all; any other level is sent lowercased.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Options", "Verbosity", Order = 4, UseSmallInputBox = true, Default = "Normal", Description = "Specifies the amount of information to display in the build log. [--verbosity]", Type = PlugInPropertyType.Selection, Group = "Settings", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public CakeVerbosity Verbosity { get; set; }

        /// <summary>
        /// Nullable backing fields let values stored before these settings existed deserialize as
        /// unset and read as true, matching the UI default.
        /// </summary>
        private Boolean? _dotNetToolEnableParallelProcessing;
        private Boolean? _dotNetToolUseCache;

        /// <summary>
        /// Runner drives every branch in this class. The visibility rules compare against these
        /// member names as strings, so renaming a member means changing those strings too.
        /// </summary>
        public enum CakeRunner
        {
            [Description("Cake Runner for .NET Framework")]
            CakeRunnerDotNetFramework,
            [Description(".NET Cake Tool")]
            GlobalDotNetCoreTool
        }

        /// <summary>
        /// Each member name is lowercased to form the --verbosity value, so the names themselves
        /// are what Cake receives.
        /// </summary>
        public enum CakeVerbosity
        {
            Quiet,
            Minimal,
            Normal,
            Verbose,
            Diagnostic
        }

        #region Runtime Group

        [DataMember(Order = 9)]
        [PlugInProperty("Runtime", "Cake Runner", Order = 5, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, Description = "", Default = "GlobalDotNetCoreTool", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public CakeRunner Runner { get; set; }

        /// <summary>
        /// Only has an effect with the .NET Framework runner. GetExecutablePath and
        /// GetFirstAdditionalAction test Runner first, so a stored true is ignored under the dotnet
        /// tool runner.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Runtime", "Install Cake on agent using NuGet", Order = 7, Type = PlugInPropertyType.Boolean, Default = "False")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "CakeRunnerDotNetFramework")]
        public Boolean InstallCake { get; set; }

        /// <summary>
        /// Passed unexpanded as the NuGet OutputDirectory and expanded when searching for cake.exe,
        /// so both sides resolve the same expression.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Runtime", "Install Cake To", Order = 8, Type = PlugInPropertyType.Text, IsRequired = true, Default = @"$Workspace$\CakeInstallation")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "CakeRunnerDotNetFramework")]
        [VisibilityRule("InstallCake", PlugInRuleOperator.EqualTo, "true")]
        public string CakeInstallationFolder { get; set; }

        [DataMember(Order = 12)]
        [PlugInProperty("Runtime", "Restore local .Net cake tool", Order = 9, Type = PlugInPropertyType.Boolean, Default = "False", Description = "Restore local .Net cake tool as defined in tool manifest file. Leave unticked to use global .Net cake tool")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "GlobalDotNetCoreTool")]
        public Boolean RestoreLocalTool { get; set; }

        /// <summary>
        /// Used through the base executable lookup only when the .NET Framework runner is chosen
        /// without InstallCake. PropertyNamespaceIsVisible hides it while installing.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Runtime", "Using", Order = 10, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "Cake")]
        [VisibilityRule("InstallCake", PlugInRuleOperator.EqualTo, "false")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "CakeRunnerDotNetFramework")]
        public override String PropertyNamespace { get; set; }

        /// <summary>
        /// The tag filter offers collectors whose tag contains "NetCore.App." followed by Default,
        /// 2.1 to 2.9, or a version starting with 3 to 9. This value also becomes the
        /// PropertyNamespace of the restore step.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Runtime", "Using DotNet Version", Order = 11, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "NetCore\\.App\\.(Default|2\\.[1-9]|[3-9])")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "GlobalDotNetCoreTool")]
        public String DotNetPropertyNamespace { get; set; }

        /// <summary>
        /// Used only when DotNetPropertyNamespace is "Custom". It then supplies the executable
        /// path, and GetAgentRequirements uses it as the requirement namespace.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, Order = 12, DependencyFieldName = nameof(DotNetPropertyNamespace), DependencyValue = "Custom", IsRequired = true, Description = "Directory and filename of executable used to run this action.")]
        [VisibilityRule(nameof(DotNetPropertyNamespace), PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "GlobalDotNetCoreTool")]
        public String DotNetCustomProperty { get; set; }

        [DataMember(Order = 16)]
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, Order = 13, DependencyFieldName = nameof(PropertyNamespace), DependencyValue = "Custom", IsRequired = true, Description = "Directory and filename of executable used to run this action.")]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule("InstallCake", PlugInRuleOperator.EqualTo, "false")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "CakeRunnerDotNetFramework")]
        public override String CustomProperty { get; set; }

        /// <summary>
        /// Copied as is into the NuGet install step; the semicolon-separated list is interpreted
        /// there.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("NuGet", "Sources", Order = 1, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, Group = "NuGet", Expandable = true, Description = "A list of packages sources to use for the install. Delimiter is semi-colon. Optional.", PlaceHolderText = "source_a;source_b;source_c")]
        [VisibilityRule("InstallCake", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "CakeRunnerDotNetFramework")]
        public String NuGetSources { get; set; }

        [DataMember(Order = 18)]
        [PlugInProperty("NuGet", "Install prerelease packages", Order = 2, Validation = PluginValidationType.None, Group = "NuGet", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("InstallCake", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "CakeRunnerDotNetFramework")]
        public Boolean NuGetPrerelease { get; set; }

        [DataMember(Order = 19)]
        [PlugInProperty("NuGet", "Use cache", Order = 3, Description = "Use the machine cache as the first package source.", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "True", Group = "NuGet")]
        [VisibilityRule("InstallCake", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "CakeRunnerDotNetFramework")]
        public Boolean NuGetUseCache { get; set; }

        /// <summary>
        /// An empty value under NuGet install makes GetAgentRequirements return a message naming
        /// the action instead of a property path.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Collector", "Using NuGet", Order = 4, Group = "NuGet", UseSmallInputBox = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "NuGet")]
        [VisibilityRule("InstallCake", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "CakeRunnerDotNetFramework")]
        public String NuGetPropertyNamespace { get; set; }

        [DataMember(Order = 21)]
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, Order = 5, DependencyFieldName = nameof(NuGetPropertyNamespace), Group = "NuGet", DependencyValue = "Custom", IsRequired = true, Description = "Directory and filename of the NuGet executable.")]
        [VisibilityRule(nameof(NuGetPropertyNamespace), PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule("InstallCake", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "CakeRunnerDotNetFramework")]
        public String NuGetCustomProperty { get; set; }
        #endregion

        /// <summary>
        /// This and the following .Net Tool settings are only copied into the
        /// DotNetToolRestoreAction built in GetFirstAdditionalAction; they do not affect the Cake
        /// command line.
        /// </summary>
        [DataMember(Order = 31)]
        [PlugInProperty("Settings", "Configuration File", Order = 1, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, PlaceHolderText = @"$Workspace$\nuget.config", Expandable = true, Group = ".Net Tool", Description = "The NuGet configuration file (nuget.config) to use for the .Net tool restore operation. [--configfile]")]
        [VisibilityRule("RestoreLocalTool", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "GlobalDotNetCoreTool")]
        public String DotNetToolConfigurationFile { get; set; }

        [DataMember(Order = 32)]
        [PlugInProperty(".Net Tool", "Additional Package Sources", Order = 2, Size = 3, Type = PlugInPropertyType.Memo, Expandable = true, Description = "One or more additional NuGet package sources to use during the .Net tool restore operation. [--add-source]", Group = ".Net Tool")]
        [VisibilityRule("RestoreLocalTool", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "GlobalDotNetCoreTool")]
        public String[] DotNetToolAdditionalPackageSources { get; set; }

        [DataMember(Order = 33)]
        [PlugInProperty("Settings", "Tool Manifest", Order = 3, PlaceHolderText = @".config\dotnet-tools.json", Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, Expandable = true, Group = ".Net Tool", Description = "Path to the .Net tool manifest file. Defaults to .config\\dotnet-tools.json. [--tool-manifest]")]
        [VisibilityRule("RestoreLocalTool", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "GlobalDotNetCoreTool")]
        public String DotNetToolManifest { get; set; }

        /// <summary>
        /// Reads true when never set, via the nullable backing field, so older stored actions keep
        /// parallel restore on.
        /// </summary>
        [DataMember(Order = 34)]
        [PlugInProperty("Flags", "Enable restoring multiple projects in parallel.", Order = 4, Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "True", Group = ".Net Tool", Description = "Untick to disable parallel restoring of the .Net tool. [--disable-parallel]")]
        [VisibilityRule("RestoreLocalTool", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "GlobalDotNetCoreTool")]
        public Boolean DotNetToolEnableParallelProcessing { get => _dotNetToolEnableParallelProcessing ?? true; set => _dotNetToolEnableParallelProcessing = value; }

        [DataMember(Order = 35)]
        [PlugInProperty("Flags", "Ignore failed sources", Order = 5, Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Group = ".Net Tool", Description = "Treat package source failures as warnings when restoring the .Net tool. [--ignore-failed-sources]")]
        [VisibilityRule("RestoreLocalTool", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "GlobalDotNetCoreTool")]
        public Boolean DotNetToolIgnoreFailedSources { get; set; }

        [DataMember(Order = 36)]
        [PlugInProperty("Flags", "Cache packages and http requests.", Order = 6, Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "True", Group = ".Net Tool", Description = "Untick to disable caching when restoring the .Net tool. [--no-cache]")]
        [VisibilityRule("RestoreLocalTool", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("Runner", PlugInRuleOperator.EqualTo, "GlobalDotNetCoreTool")]
        public Boolean DotNetToolUseCache { get => _dotNetToolUseCache ?? true; set => _dotNetToolUseCache = value; }

        /// <summary>
        /// Each line is one argument, parsed and validated by AddAdditionalArguments after
        /// expansion.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Settings", "Additional Arguments", Order = 1, Size = 12, Type = PlugInPropertyType.Memo, MaxLength = 10 * 1024, Group = "Additional Arguments", Expandable = true, Description = "Use this to specify additional command line arguments to be passed to the script.", PlaceHolderText = "--showstuff=true")]
        public String[] AdditionalArguments { get; set; }

        /// <summary>
        /// Overridden only to attach this plug-in's UI metadata, with True as the default.
        /// </summary>
        [DataMember(Order = 1002)]
        [PlugInProperty("Environment", "Generate system environment variables", Type = PlugInPropertyType.Boolean, Default = "True", Order = 1002, Group = "Environment", Description = "Tick this to set new environment variables prefixed with 'ContinuaCI.' for system objects and variables.")]
        public override Boolean SendSystemEnvironmentVariables { get; set; }

        /// <summary>
        /// Captures the text between "\Cake." and the next backslash, e.g.
        /// "...\Cake.1.3.0\cake.exe" yields "1.3.0"; NuGet folder names carry the version because
        /// ExcludeVersion is false in the install step.
        /// </summary>
        static readonly Regex _extractVersionRegex = new Regex(@"\\Cake\.(?<Version>[^\\]*)\\", RegexOptions.Compiled);

        /// <summary>
        /// Picks the executable by branch. The dotnet tool runner resolves dotnet from the selected
        /// runtime namespace. NuGet install searches the install folder for cake.exe. Otherwise the
        /// base lookup uses PropertyNamespace or CustomProperty.
        /// </summary>
        protected override String GetExecutablePath(IBuildSteppingContext context)
        {
            String cakeInstallFolder;

            if (Runner == CakeRunner.GlobalDotNetCoreTool)
            {
                // The default namespace is read at ".CLI.Path" and every other version at
                // ".2_Plus.CLI.Path"; a null DotNetPropertyNamespace throws here, so the .NET tool
                // runner needs a selected dotnet version.
                String dotNetEnvVarNameProperty = DotNetPropertyNamespace.EndsWith("Default") ? DotNetPropertyNamespace + ".CLI.Path" : DotNetPropertyNamespace + ".2_Plus.CLI.Path";
                // The chosen property name is passed to the base overload with the custom path,
                // which is used when the namespace is "Custom".
                return GetExecutablePath(context, DotNetPropertyNamespace, dotNetEnvVarNameProperty, DotNetCustomProperty);
            }
            else if (InstallCake)
            {
                // The label passed with the expression identifies the setting in any expansion
                // error.
                cakeInstallFolder = context.ExpandSafeString(CakeInstallationFolder, "Cake Installation Folder");
                if (Directory.Exists(cakeInstallFolder))
                {
                    // An empty result falls through to the wildcard path below rather than failing
                    // here.
                    var cakeInstalls = PathUtilities.EnumerateFilesSafe(cakeInstallFolder, "cake.exe");
                    if (cakeInstalls.Any())
                    {
                        // A single match is returned directly, so version parsing only runs when
                        // there is a choice to make.
                        if (cakeInstalls.Count() < 2)
                            return cakeInstalls.FirstOrDefault();
                        else
                        {
                            // With several cake.exe files under the folder, the one whose path
                            // holds the highest version after "\Cake." is chosen, since ordering
                            // ascends and the last entry is taken.
                            var installation = cakeInstalls.OrderBy(f => NuGetInstallationHelper.GetVersionFromInstallationPath(f, _extractVersionRegex)).LastOrDefault();
                            // For example, paths holding "Cake.0.38.5" and "Cake.1.3.0" order by
                            // the parsed version, so the one holding 1.3.0 is returned.
                            return installation;
                        }
                    }
                }
                // When nothing is found, a wildcard path is returned; the install step that runs
                // first is expected to have populated the folder by then.
                return cakeInstallFolder + @"\*\cake.exe";
            }
            else
                return base.GetExecutablePath(context);
        }

        /// <summary>
        /// The working folder comes from an explicit setting first, then the Cake script's folder,
        /// then the workspace root.
        /// </summary>
        protected override String GetWorkingDirectory(IBuildSteppingContext context)
        {
            // An explicit WorkingFolder wins even when a Cake script is set.
            if (!String.IsNullOrEmpty(WorkingFolder))
            {
                var workingDirectory = context.ExpandSafeString(WorkingFolder, "Working Folder");
                // Anchoring turns a relative folder into one under the workspace.
                workingDirectory = context.AnchorPathToWorkspace(workingDirectory);
                return workingDirectory;
            }
            // The script path is expanded and anchored the same way before its directory is taken.
            if (!String.IsNullOrEmpty(CakeFile))
            {
                var expandedCakeFile = context.ExpandSafeString(CakeFile, "Cake File");
                var anchoredFile = context.AnchorPathToWorkspace(expandedCakeFile);
                try
                {
                    // Path.GetDirectoryName throws on malformed paths; the failure is rethrown as
                    // a SteppingException naming the script so the build log shows which path was
                    // bad.
                    return Path.GetDirectoryName(anchoredFile);
                }
                catch (Exception exc)
                {
                    throw new SteppingException($"An error occurred while getting working directory from the Cake file '{anchoredFile}'. Details: {exc.Message}", exc);
                }
            }
            else
                return context.GetWorkspacePath();
        }

        /// <summary>
        /// Argument order matters: "cake" must come first for the dotnet host, then the script
        /// path, then options, then the additional arguments.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // The "=" separator joins names and values added with AddWithValue, giving forms such
            // as --target="Build".
            var cakeArgs = new ProcessArguments("=");

            if (Runner == CakeRunner.GlobalDotNetCoreTool)
            {
                // With the .NET tool runner the executable is dotnet, so "cake" is passed as the
                // first argument to select the tool.
                cakeArgs.Add("cake");
            }

            if (!String.IsNullOrWhiteSpace(CakeFile))
            {
                // The masked form keeps secrets expanded into the path out of the logged command
                // line.
                var maskedPath = context.ExpandStringWithMask(CakeFile, "Cake File");
                // The path is double-quoted so spaces in the script path stay one argument.
                cakeArgs.Add(maskedPath.Value, QuoteType.Double, maskedValue: maskedPath.MaskedValue);
            }

            // Normal is Cake's own default, so the flag is sent only for other levels, lowercased,
            // e.g. Verbose becomes "--verbosity=verbose".
            if (Verbosity != CakeVerbosity.Normal)
            {
                // TypeSafeGetName gives the member name, e.g. Diagnostic becomes "diagnostic".
                cakeArgs.AddWithValue("--verbosity", EnumUtils.TypeSafeGetName(Verbosity).ToLower());
            }
            if (DryRun)
                cakeArgs.Add("--dryrun");
            if (!String.IsNullOrWhiteSpace(Target))
            {
                var maskedTarget = context.ExpandStringWithMask(Target, "Target");
                cakeArgs.AddWithValue("--target", maskedTarget.Value, QuoteType.Double, maskedValue: maskedTarget.MaskedValue);
            }
            if (Exclusive)
                cakeArgs.Add("--exclusive");

            // Additional arguments are appended last, after every built-in option.
            AddAdditionalArguments(context, cakeArgs);

            return cakeArgs;
        }

        /// <summary>
        /// Supplies the install or restore step that runs before this action; nothing runs after
        /// it, and nothing runs when neither install option applies.
        /// </summary>
        public Continua.Stepping.Common.Action GetFirstAdditionalAction(IBuildSteppingContext context, ActionExecutionTiming executionTiming)
        {
            // Only a before-step is ever produced.
            if (executionTiming == ActionExecutionTiming.After)
                return null;

            if (Runner == CakeRunner.GlobalDotNetCoreTool)
            {
                if (RestoreLocalTool)
                {
                    // The restore runs in the same working folder that Cake will use, so a
                    // relative tool manifest resolves against that folder. It also gets the same
                    // environment variables as this action.
                    var dotNetToolRestoreAction = new DotNetToolRestoreAction
                    {
                        AdditionalPackageSources = DotNetToolAdditionalPackageSources,
                        ConfigurationFile = DotNetToolConfigurationFile,
                        ToolManifest = DotNetToolManifest,
                        EnableParallelProcessing = DotNetToolEnableParallelProcessing,
                        UseCache = DotNetToolUseCache,
                        IgnoreFailedSources = DotNetToolIgnoreFailedSources,
                        Enabled = true,
                        Name = "DotNet Tool Install for Cake",
                        WorkingFolder = GetWorkingDirectory(context),
                        PropertyNamespace = DotNetPropertyNamespace,
                        CustomProperty = DotNetCustomProperty,
                        EnvironmentVariables = GetEnvironmentVars()
                    };

                    return dotNetToolRestoreAction;
                }
            }
            else if (InstallCake)
            {
                // PackageID "Cake" with ExcludeVersion false makes NuGet write folders named
                // "Cake.<version>", which is the shape _extractVersionRegex expects. The output
                // folder is the unexpanded CakeInstallationFolder expression.
                var nugetActionInstall =
                    new NuGetInstallAction
                    {
                        SolutionDirectory = String.Empty,
                        Sources = NuGetSources,
                        Prerelease = NuGetPrerelease,
                        UseCache = NuGetUseCache,
                        RequireConsent = false,
                        Enabled = true,
                        Name = "NuGet Install for Cake",
                        PackageID = "Cake",
                        OutputDirectory = CakeInstallationFolder,
                        PropertyNamespace = NuGetPropertyNamespace,
                        ConfigFile = String.Empty,
                        CustomProperty = NuGetCustomProperty,
                        EnablePackageRestore = false,
                        EnvironmentVariables = GetEnvironmentVars(),
                        ExcludeVersion = false,
                    };

                return nugetActionInstall;
            }

            // Reached for the dotnet tool runner without RestoreLocalTool and for the .NET
            // Framework runner without InstallCake.
            return null;
        }

        /// <summary>
        /// Matches a namespace exactly or followed by a dot, so "Cake.Runtime.Default" matches
        /// "Cake.Runtime.Default.Path" but not "Cake.Runtime.Default2".
        /// </summary>
        public override String PropertyCollectorPattern => @"^{0}(?:\.|$)";

        /// <summary>
        /// Agents are required to expose the chosen runtime's path property; a custom path imposes
        /// no property requirement on the NuGet branch.
        /// </summary>
        public override IEnumerable<String> GetAgentRequirements()
        {
            // The dotnet branch requires "<namespace>.Path"; a blank namespace or blank custom
            // path yields no requirement.
            if (Runner == CakeRunner.GlobalDotNetCoreTool)
            {
                var dotNetPropertyNamespace = DotNetPropertyNamespace;
                // For a custom dotnet selection the custom path itself is used as the namespace of
                // the requirement.
                if (String.Equals("Custom", dotNetPropertyNamespace))
                {
                    // For example, choosing Custom with the path "C:\dotnet\dotnet.exe" yields the
                    // requirement "C:\dotnet\dotnet.exe.Path".
                    dotNetPropertyNamespace = DotNetCustomProperty;
                }

                if (String.IsNullOrWhiteSpace(dotNetPropertyNamespace))
                    return Array.Empty<String>();
                else
                    return new String[] { $"{dotNetPropertyNamespace}.Path" };
            }
            else if (InstallCake)
            {
                // In the NuGet branch, a blank namespace returns a quoted message as the
                // requirement text, and Custom returns none.
                if (String.IsNullOrWhiteSpace(NuGetPropertyNamespace))
                    return new[] { $"'Using NuGet property is empty for action with name {base.SafeExpandedName()}'" };
                else if (!String.Equals("Custom", NuGetPropertyNamespace))
                    return new String[] { $"{NuGetPropertyNamespace}.Path" };
                else
                    return Array.Empty<String>();
            }
            else
                return base.GetAgentRequirements();
        }

        /// <summary>
        /// Registers one agent-run collector under the namespace "Cake.Runtime.Default". It
        /// searches the directories in PATH for cake.exe and stores the result as "Path", which
        /// PropertyCollectorPattern then matches as "Cake.Runtime.Default.Path".
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new List<PropertyCollectorDefinition>
            (
                new PropertyCollectorDefinition[]
                {
                    new PropertyCollectorDefinition(
                        new Guid("{E6100337-DEBB-4519-A3CD-26A26231E4CD}"),
                        "Cake.Runtime.Default",
                        "Cake Default Runtime Property Collector.",
                        new PathFinderPlugIn
                        {
                            Executable = "cake.exe",
                            PropertyName = "Path",
                            SearchPaths = new String[] { "%PATH%"}
                        },
                        PropertyCollectorRunOn.Agent
                    )
                }
            );
        }

        /// <summary>
        /// The "Using" selector is hidden while Cake is installed by NuGet, because the executable
        /// then comes from the install folder.
        /// </summary>
        public override Boolean PropertyNamespaceIsVisible()
        {
            // Only InstallCake is checked here, not Runner; the visibility rules on the property
            // add the runner condition.
            return !InstallCake;
        }

        /// <summary>
        /// Only the .NET Framework runner with NuGet install adds checks for the install folder and
        /// a custom NuGet path; other settings rely on the base validation.
        /// </summary>
        public override Boolean Validate(IExpansionContext context)
        {
            // A blank script is rejected before any path expression check runs.
            if (String.IsNullOrWhiteSpace(CakeFile))
                throw new ValidationException("Cake Script is required");
            ExpressionUtils.ValidateExpressionPathField(CakeFile, "Cake Script");
            if (!String.IsNullOrWhiteSpace(WorkingFolder))
            {
                // The working folder is checked as a directory path only when one is given.
                ExpressionUtils.ValidateExpressionPathField(WorkingFolder, "Working Folder", isDirectory: true);
            }
            if (Runner == CakeRunner.CakeRunnerDotNetFramework)
            {
                if (InstallCake)
                {
                    if (String.IsNullOrWhiteSpace(CakeInstallationFolder))
                    {
                        throw new ValidationException("Install Cake To is required");
                    }
                    ExpressionUtils.ValidateExpressionPathField(CakeInstallationFolder, "Install Cake To");
                    // The Custom check compares case-sensitively, matching the string used by the
                    // visibility rules.
                    if (NuGetPropertyNamespace == "Custom")
                    {
                        if (String.IsNullOrWhiteSpace(NuGetCustomProperty))
                        {
                            throw new ValidationException("Path is required");
                        }
                        ExpressionUtils.ValidateExpressionPathField(NuGetCustomProperty, "Path");
                    }
                }
            }
            // The base validation runs only after every check here passes, since each failure
            // throws.
            return base.Validate(context);
        }

        /// <summary>
        /// Each entry must look like "--name" or "--name=value"; anything else is logged as a
        /// warning and skipped rather than failing the build.
        /// </summary>
        protected void AddAdditionalArguments(IBuildSteppingContext context, ProcessArguments args)
        {
            // A null array and an array of only blank entries both add nothing and log nothing.
            if (AdditionalArguments == null)
                return;

            var notEmptyAdditionalArguments = AdditionalArguments.Where(a => !String.IsNullOrWhiteSpace(a));
            if (!notEmptyAdditionalArguments.Any())
                return;

            // Blank entries are dropped before expansion, and entries that expand to blank are
            // skipped in the loop.
            var expandedAdditionalArguments = context.ExpandStringsWithMask(notEmptyAdditionalArguments.ToArray(), "Additional Arguments");

            foreach (var additionalArg in expandedAdditionalArguments)
            {
                if (!String.IsNullOrWhiteSpace(additionalArg.Value))
                {
                    // Value and masked value are trimmed separately so that they keep matching
                    // forms.
                    var value = additionalArg.Value.Trim();
                    var maskedValue = additionalArg.MaskedValue.Trim();
                    // For example, "-v" or "target=Build" is logged with its masked text and
                    // skipped.
                    if (!value.StartsWith(@"--"))
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Warning, $"Unable to add Additional Argument '{maskedValue}'. Invalid format.", true), false);
                    }
                    else
                    {
                        // Splits on the first "=" only, so "--a=b=c" gives the name "a" and the
                        // value "b=c".
                        var argumentName = value.Substring(2).SplitOnFirstMatch("=", out var argumentValue);
                        if (String.IsNullOrWhiteSpace(argumentName))
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Warning, $"Unable to add Additional Argument '{maskedValue}'. Invalid format - empty argument name.", true), false);
                        }
                        else
                        {
                            // Spaces around the name are removed, so "-- target =x" becomes the
                            // name "--target".
                            argumentName = argumentName.Trim();
                            argumentName = $"--{argumentName}";
                            if (String.IsNullOrWhiteSpace(argumentValue))
                            {
                                // With no value, the whole masked entry is passed as the masked
                                // form of the bare flag.
                                args.Add(argumentName, maskedValue: maskedValue);
                            }
                            else
                            {
                                // The real value is trimmed on its own, independent of the masked
                                // form used for logging.
                                argumentValue = argumentValue.Trim();
                                // The masked value is split separately so the logged value hides
                                // any secret while the real value is passed to the process.
                                var maskedArgumentValue = maskedValue.GetRestAfterFirst("=");
                                // The masked split can come back empty or null, in which case it
                                // is passed on untrimmed.
                                if (!String.IsNullOrEmpty(maskedArgumentValue))
                                {
                                    maskedArgumentValue = maskedArgumentValue.Trim();
                                }
                                // Values are double-quoted and joined with "=", e.g.
                                // "--config=Release" becomes --config="Release".
                                args.AddWithValue(argumentName, argumentValue, "=", QuoteType.Double, maskedValue: maskedArgumentValue);
                            }
                        }
                    }
                }
            }
        }
    }
}
