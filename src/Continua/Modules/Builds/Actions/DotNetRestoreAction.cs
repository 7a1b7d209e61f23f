/*
 * Holds the settings of a dotnet restore step and turns them into its command line; a plug-in host
 * shows them as grouped properties, and data-contract serialization saves them. GetCommandLine
 * reads the properties in a fixed order and expands each user value through the stepping context.
 * It anchors the project and packages paths to the workspace. It adds some flags only when the
 * .NET version in PropertyNamespace, or DotNetMajorVersionIsLeast, allows them. Legacy members
 * copy values from older saved settings into their replacements and return null, so they are not
 * written back. Validate checks two path fields and then defers to the base class.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The PlugInGroupOrder attributes below order the groups that properties name in their Group
    /// setting: Settings, Flags, Configuration, Additional Arguments, Options, then Environment.
    /// </summary>
    [PlugIn("Package Managers", "DotNet Restore", DefaultInstanceName = "DotNet Restore [${Project}]", HelpUrlKey = nameof(ActionResources.DotNetRestoreActionHelp), HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Flags", 2)]
    [PlugInGroupOrder("Configuration", 3)]
    [PlugInGroupOrder("Additional Arguments", 4)]
    [PlugInGroupOrder("Options", 5)]
    [PlugInGroupOrder("Environment", 6)]
    [DataContract]
    public sealed class DotNetRestoreAction : DotNetArtifactActionBase
    {
        /// <summary>
        /// Legacy member for older saved settings. The getter returns null and EmitDefaultValue is
        /// false, so serialization never writes it back. The setter keeps only one path in Project.
        /// </summary>
        [DataMember(Order = 90, EmitDefaultValue = false)]
        [Obsolete("Replaced with Project")]
        public string[] ProjectPaths 
        {
            get { return null; }
            set
            {
                // Takes the first entry that is not blank: ["", "a.csproj", "b.csproj"] sets
                // Project to "a.csproj" and drops "b.csproj". If every entry is blank,
                // FirstOrDefault yields null and Project becomes null.
                if (value != null && value.Length > 0)
                    Project = value.FirstOrDefault(x => !String.IsNullOrWhiteSpace(x));
            }
        }

        /// <summary>
        /// Its Order is higher than that of PackageSources, so the serializer reads a legacy
        /// element after the new one. A non-null legacy value then replaces the whole
        /// PackageSources array with a single entry.
        /// </summary>
        [DataMember(Order = 91, EmitDefaultValue = false)]
        [Obsolete("Replaced with PackageSources")]
        public string PackageSource 
        {
            get { return null; }
            set
            {
                if(value != null)
                    PackageSources = new []{value};
            }
        }

        [DataMember(Order = 10)]
        [PlugInProperty(
            "Settings", 
            "Package Sources",
            Order = 10,
            IsRequired = false,
            Size = 3,
            Type = PlugInPropertyType.Memo,
            Expandable = true,
            Group = "Settings",
            Description =
                "One or more NuGet package sources to use during the restore operation. This overrides all of the sources specified in the NuGet.config file(s). [--source]")]
        public string[] PackageSources { get; set; }

        [DataMember(Order = 92, EmitDefaultValue = false)]
        [Obsolete("No longer supported by dotnet cli")]
        public string FallbackPackageSources { get; set; }

        /// <summary>
        /// Legacy single runtime: a non-null value replaces Runtimes with a one-element array; null
        /// leaves Runtimes unchanged.
        /// </summary>
        [DataMember(Order = 93, EmitDefaultValue = false)]
        [Obsolete("Replaced with Runtimes")]
        public string Runtime
        {
            get { return null; }
            set
            {
                if (value != null)
                    Runtimes = new[] { value };
            }
        }

        /// <summary>
        /// Each non-blank line becomes its own --runtime argument. Blank lines are dropped before
        /// expansion, so an empty memo adds nothing.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty(
            "Settings", 
            "Runtimes",
            Order = 11,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Memo,
            Size = 3,
            Group = "Settings",
            IsRequired = false,
            Expandable = true,
            Description =
                "One or more target runtimes to restore packages for. This is used to restore packages for runtimes not explicitly listed in the <RuntimeIdentifiers> tag in the .csproj file. For a list of Runtime Identifiers (RIDs), see the <a target=\"_blank\" href=\"https://docs.microsoft.com/en-us/dotnet/core/rid-catalog\">RID catalog</a>. [--runtime]")]
        public string[] Runtimes { get; set; }

        /// <summary>
        /// After expansion, a blank value adds no --packages option. Otherwise the trimmed value is
        /// anchored to the workspace, so a relative path resolves under it.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Settings",
            "Packages Directory",
            Order = 12,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            IsRequired = false,
            Group = "Settings",
            Expandable = true,
            Description =
                "Directory to install packages in. If not specified, the default NuGet package cache is used, which is found in the .nuget/packages directory under agents home directory. [--packages]",
            PlaceHolderText = "$Workspace$\\Project")]
        public string PackagesDirectory { get; set; }

        /// <summary>
        /// Inverted flag: the default True adds nothing, and only False adds --disable-parallel.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Flags",
            "Enable restoring multiple projects in parallel.", 
            Order = 20,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "True",
            Group = "Flags",
            Description = "Untick to disable parallel restoring. [--disable-parallel]")]
        public bool EnableParallelProcessing { get; set; }

        [DataMember(Order = 94, EmitDefaultValue = false)]
        public bool ForceEnglishOutput { get; set; }

        [DataMember(Order = 21)]
        [PlugInProperty("Flags",
            "Ignore failed sources", 
            Order = 21,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Flags",
            Description = "Only warn on failed sources if there are packages meeting a version requirement. [--ignore-failed-sources]")]
        public bool IgnoreFailedSources { get; set; }

        /// <summary>
        /// Also inverted: False adds --no-http-cache when the .NET major version is at least 8, and
        /// --no-cache below that.
        /// </summary>
        [DataMember(Order = 22)]
        [PlugInProperty("Flags",
            "Cache packages and http requests.", 
            Order = 22,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "True",
            Group = "Flags",
            Description = "Untick to disable caching. [--no-cache]")]
        public bool UseCache { get; set; }

        [DataMember(Order = 23)]
        [PlugInProperty("Flags",
            "Ignore dependencies.", 
            Order = 23,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Flags",
            Description = "Tick this to ignore project-to-project (P2P) references and only build the root project. [--no-dependencies]")]
        public bool IgnoreDependencies { get; set; }

        /// <summary>
        /// The rule compares PropertyNamespace with "NetCore.App.1.". GetCommandLine also omits
        /// --force when the namespace starts with that text or is null.
        /// </summary>
        [DataMember(Order = 24)]
        [PlugInProperty("Flags",
            "Force all dependencies to be resolved even if the last restore was successful. [--force]",
            Order = 24,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Flags")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.NotEqualTo, "NetCore.App.1.")]
        public bool Force { get; set; }

        /// <summary>
        /// The pattern matches namespaces for 1.x, 2.0.x and 2.1.0 through 2.1.5. In GetCommandLine
        /// the flag is also gated by the namespace list checked before the lock-file options.
        /// </summary>
        [DataMember(Order = 25)]
        [PlugInProperty("Flags",
            "Force restore to reevaluate all dependencies even if a lock file already exists. [--force-evaluate]",
            Order = 25,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Flags",
            VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And)]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.MatchesRegEx, @"^NetCore\.App\.(1\.|2\.0\.|2\.1\.[0-5]$)")]
        public bool ForceEvaluate { get; set; }

        [DataMember(Order = 26)]
        [PlugInProperty("Flags",
            "Lock the project lock file - don't update it. [--locked-mode]",
            Order = 26,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Flags",
            VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And)]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.MatchesRegEx, @"^NetCore\.App\.(1\.|2\.0\.|2\.1\.[0-5]$)")]
        public bool LockedMode { get; set; }

        [DataMember(Order = 27)]
        [PlugInProperty("Flags",
            "Generate a project lock file to be used with the restore. [--use-lock-file]",
            Order = 27,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Flags",
            HoverInformation = "An alternative lock file path can be specified on the Configuration tab",
            VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And)]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.MatchesRegEx, @"^NetCore\.App\.(1\.|2\.0\.|2\.1\.[0-5]$)")]
        public bool UseLockFile { get; set; }

        [DataMember(Order = 30)]
        [PlugInProperty("Settings",
            "Configuration File",
            Order = 30,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            Group = "Configuration",
            IsRequired = false, 
            Expandable = true,
            Description = "The NuGet configuration file (NuGet.config) to use for the restore operation. [--configfile]",
            PlaceHolderText = @"$Workspace$\NuGet.config")]
        public string ConfigurationFile { get; set; }

        /// <summary>
        /// Only passed with --use-lock-file, so a value here has no effect unless UseLockFile is
        /// ticked. It is trimmed but not anchored to the workspace.
        /// </summary>
        [DataMember(Order = 31)]
        [PlugInProperty("Settings",
            "Lock File",
            Order = 31,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            Group = "Configuration",
            IsRequired = false,
            Expandable = true,
            Description = "The path to write the project lock file to. Leave empty to use the default path of packages.lock.json in the root folder of each project. [--lock-file-path]",
            PlaceHolderText = "version_1_packages.lock.json",
            VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And)]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.MatchesRegEx, @"^NetCore\.App\.(1\.|2\.0\.|2\.1\.[0-5]$)")]
        [VisibilityRule("UseLockFile", PlugInRuleOperator.EqualTo, "True")]
        public string LockFilePath { get; set; }

        
        /// <summary>
        /// The rule pattern matches major versions 1 to 5, but GetCommandLine emits the flag only
        /// when DotNetMajorVersionIsLeast(6) holds.
        /// </summary>
        [DataMember(Order = 28)]
        [PlugInProperty("Flags",
            "Use current runtime",
            Description = "Use the current runtime as the target runtime. [--use-current-runtime]",
            Order = 28,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Flags")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.MatchesRegEx, @"^NetCore\.App\.[1-5]\.")]
        public bool UseCurrentRuntime { get; set; }

        /// <summary>
        /// The pattern matches majors 1 and 2. The flag is emitted only for major version 3 or
        /// later.
        /// </summary>
        [DataMember(Order = 60)]
        [PlugInProperty("Options",
            "No logo", 
            Order = 60,
            Description = "Suppress the startup banner and copyright message. [--nologo]",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Options")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.MatchesRegEx, @"^NetCore\.App\.[12]\.")]
        public bool NoLogo { get; set; }

        /// <summary>
        /// Legacy verbosity: a non-null value goes through MapOldToNewVebository into
        /// LoggingVerbosity, and null is ignored. The nullable getter returns null, so with
        /// EmitDefaultValue false it is never serialized.
        /// </summary>
        [DataMember(Order = 95, EmitDefaultValue = false)]
        [Obsolete("Replaced with LoggingVerbosity")]
        public DotNetActionBase.DotNetCliVerbosityPre1_0_0? Verbosity
        {
            get { return null; }
            set
            {
                if (value.HasValue)
                    LoggingVerbosity = MapOldToNewVebository(value.Value);
            }
        }

        /// <summary>
        /// Builds the arguments that follow the dotnet executable. "restore" and the quoted project
        /// path come first, then options in the order of the checks below. Logger, common and
        /// additional arguments come last.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();
            arguments.Add("restore");

            // The project path is always emitted, even if expansion yields an empty string.
            // Trimming comes before anchoring, so stray spaces do not end up inside the quoted
            // path.
            string project = context.ExpandSafeString(Project, "Project/Solution Path");
            string projectPath = context.AnchorPathToWorkspace(project.Trim());
            arguments.Add(projectPath, QuoteType.Double);

            // A null array counts as empty, and whitespace-only entries are removed before
            // expansion. Each expanded source is trimmed and becomes a separate --source pair, so
            // three lines give three --source options.
            string[] packageSources = (PackageSources ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            if (packageSources.Length > 0)
            {
                foreach (var item in context.ExpandSafeStrings(packageSources, "NuGet Package Sources"))
                    arguments.AddWithValue("--source", item.Trim());
            }

            string[] runtimes = (Runtimes ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            if (runtimes.Length > 0)
            {
                foreach (var item in context.ExpandSafeStrings(runtimes, "Runtimes"))
                    arguments.AddWithValue("--runtime", item.Trim());
            }

            // Expansion happens before the blank check, so an expression that expands to nothing
            // adds no --packages option.
            string packageDirectory = context.ExpandSafeString(PackagesDirectory, "Packages Directory");
            if (!String.IsNullOrWhiteSpace(packageDirectory))
            {
                string packageDirectoryPath = context.AnchorPathToWorkspace(packageDirectory.Trim());
                arguments.AddWithValue("--packages", packageDirectoryPath);
            }

            if (!EnableParallelProcessing)
                arguments.Add("--disable-parallel");

            // Unlike the packages directory, the configuration file is passed trimmed but not
            // anchored to the workspace.
            string configFile = context.ExpandSafeString(ConfigurationFile, "Configuration File");
            if (!String.IsNullOrWhiteSpace(configFile))
            {
                arguments.AddWithValue("--configfile", configFile.Trim());
            }

            // Renamed in .NET 8
            if (!UseCache)
                arguments.Add(DotNetMajorVersionIsLeast(8) ? "--no-http-cache" : "--no-cache");

            if (IgnoreDependencies)
                arguments.Add("--no-dependencies");

            if (Force)
            {
                // The comparison with false means a null PropertyNamespace gives null == false,
                // which is false. So --force is added only when a namespace is set and does not
                // start with "NetCore.App.1.".
                if (PropertyNamespace?.StartsWith("NetCore.App.1.") == false)
                    arguments.Add("--force");
            }

            if (IgnoreFailedSources)
                arguments.Add("--ignore-failed-sources");

            // A null namespace skips all three lock-file options. "NetCore.App.2.1.4" and
            // "NetCore.App.2.0.3" are excluded, while "NetCore.App.2.1.5" and "NetCore.App.3.1.0"
            // pass. The 2.0 test uses StartsWith and the 2.1.x tests use exact matches.
            if (PropertyNamespace != null && 
                !PropertyNamespace.StartsWith("NetCore.App.1.") &&           // .NET Core 1.0
                !PropertyNamespace.StartsWith("NetCore.App.2.0") &&         // .NET Core 2.0
                !PropertyNamespace.Equals("NetCore.App.2.1.0") &&           // .NET Core 2.1.0
                !PropertyNamespace.Equals("NetCore.App.2.1.1") &&           // .NET Core 2.1.1
                !PropertyNamespace.Equals("NetCore.App.2.1.2") &&           // .NET Core 2.1.2
                !PropertyNamespace.Equals("NetCore.App.2.1.3") &&           // .NET Core 2.1.3
                !PropertyNamespace.Equals("NetCore.App.2.1.4"))             // .NET Core 2.1.4
            {
                if (ForceEvaluate)
                    arguments.Add("--force-evaluate");
                if (LockedMode)
                    arguments.Add("--locked-mode");
                if (UseLockFile)
                {
                    arguments.Add("--use-lock-file");

                    // Only support specifying a different lock file path if using lock files (https://github.com/NuGet/Home/issues/8752)
                    string lockFile = context.ExpandSafeString(LockFilePath, "Lock File");
                    // A blank expansion falls back to the default lock file location; otherwise
                    // the trimmed text is passed unchanged.
                    if (!string.IsNullOrWhiteSpace(lockFile))
                    {
                        arguments.AddWithValue("--lock-file-path", lockFile.Trim());
                    }
                }
            }

            // Both the flag and a major version of 6 or more are required; a lower version
            // silently drops the request.
            if (UseCurrentRuntime && DotNetMajorVersionIsLeast(6))
                arguments.Add("--use-current-runtime");

            // With LogDotNetOutput false, verbosity is always "quiet". Otherwise the
            // MSBuildVerbosity member name is lowercased, so a member named Detailed gives
            // "detailed". A value with no member name makes Enum.GetName return null and ToLower
            // throw.
            string verbosity = LogDotNetOutput ? Enum.GetName(typeof(MSBuildVerbosity), LoggingVerbosity).ToLower() : "quiet";
            arguments.AddWithValue("--verbosity", verbosity);
            // Ticking NoLogo has no effect below major version 3.
            if (NoLogo && DotNetMajorVersionIsLeast(3))
                arguments.Add("--nologo");

            // The base helpers run after every restore-specific option, in this order: logger,
            // common, then user-supplied additional arguments.
            AddLoggerArgument(arguments);
            AddCommonArguments(context, arguments);
            AddAdditionalArguments(context, arguments);

            return arguments;
        }

        /// <summary>
        /// Only non-blank path fields are checked, so empty Packages Directory and Configuration
        /// File values pass here. The result is whatever the base validation returns.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (!String.IsNullOrWhiteSpace(PackagesDirectory))
                ExpressionUtils.ValidateExpressionPathField(PackagesDirectory, "Packages Directory", false, true);

            if (!String.IsNullOrWhiteSpace(ConfigurationFile))
                ExpressionUtils.ValidateExpressionPathField(ConfigurationFile, "Configuration File", false, false);
            
            return base.Validate(context);
        }
    }
}
