/*
 * Builds the argument list for a "dotnet publish" build step from the values a user sets on this
 * plug-in. GetCommandLine starts with the verb and the project path. It adds optional settings
 * only when their expanded text is non-blank. It adds flags only when the selected
 * PropertyNamespace or the major .NET version allows them, which mirrors the VisibilityRule
 * attributes that hide those fields in the editor. Some serialized members exist so older saved
 * steps still load: SelfContained and Verbose are mapped into SelfContainedOption and
 * LoggingVerbosity when read or written.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    [PlugIn("Deployment", "DotNet Publish",
         DefaultInstanceName = "DotNet Publish [${Project}]",
         HelpUrlKey = "DotNetPublishActionHelp",
         HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Manifests", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Flags", 3)]
    [PlugInGroupOrder("Additional Arguments", 4)]
    [PlugInGroupOrder("Options", 5)]
    [PlugInGroupOrder("Environment", 6)]
    public sealed class DotNetPublishAction : DotNetBuildActionBase
    {
        /// <summary>
        /// Backing field for SelfContainedOption. The getter can overwrite it when a legacy
        /// SelfContained value is present, so read it only through the property.
        /// </summary>
        private TrueFalseDefault _selfContainedOption;

        [DataMember(Order = 12)]
        [PlugInProperty(
            "Settings",
             "Runtime",
             Order = 12,
             Description = "Target runtime to publish for. This is used when creating a self-contained deployment (SCD). For a list of Runtime Identifiers (RIDs), see the <a target=\"_blank\" href=\"https://docs.microsoft.com/en-us/dotnet/core/rid-catalog\">RID catalog</a>. Default is to publish a framework-dependent deployment (FDD). [--runtime]",
             Validation = PluginValidationType.None,
             Type = PlugInPropertyType.Text,
             IsRequired = false,
             Expandable = true,
             Group = "Settings")]
        public override string Runtime { get; set; }

        [DataMember(Order = 15)]
        [PlugInProperty("Settings",
            "Output Directory",
            Order = 15,
            IsRequired = false,
            Type = PlugInPropertyType.Text,
            Expandable = true,
            HoverInformation = "If left empty, it will default to ./bin/[configuration]/[framework]/ for a framework-dependent deployment or ./bin/[configuration]/[framework]/[runtime] for a self-contained deployment.",
            Description = "Directory in which to place the published artifacts. [--output]")]
        public string OutputDirectory { get; set; }

        /// <summary>
        /// Kept for deserialization only. GetCommandLine never reads it, and EmitDefaultValue=false
        /// leaves it out of newly written data while it is null.
        /// </summary>
        [DataMember(Order = 90, EmitDefaultValue = false)]
        [Obsolete("No longer supported by dotnet cli")]
        public string BuildBasePath { get; set; }

        [DataMember(Order = 16)]
        [PlugInProperty(
            "Settings",
            "Version Suffix",
            Order = 16,
            Description = "Defines what * should be replaced with in the version field in the project file. The format follows NuGet's version guidelines. [--version-suffix]",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            IsRequired = false,
            Expandable = true,
            Group = "Settings")]
        public string VersionSuffix { get; set; }

        [DataMember(Order = 20)]
        [PlugInProperty(
            "Settings",
            "Manifests",
            Order = 20,
            Description = "Specify one or more paths of target manifest files to use to trim the set of packages published with the app. [--manifest]",
            Type = PlugInPropertyType.Memo,
            IsRequired = false,
            Expandable = true,
            Group = "Manifests",
            Size = 8)]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotStartWith, "NetCore.App.1.")]
        public string[] Manifests { get; set; }

        [DataMember(Order = 91, EmitDefaultValue = false)]
        [Obsolete("No longer supported by dotnet cli")]
        public bool NativeSubdirectories { get; set; }

        /// <summary>
        /// Hidden for namespaces matching NetCore.App.1.x or NetCore.App.2.0.x. GetCommandLine
        /// applies the same two exclusions through nested checks, so the True default emits no
        /// --no-build there.
        /// </summary>
        [DataMember(Order = 31)]
        [PlugInProperty(
            "Flags",
            "No build",
            Order = 31,
            Description = "When this flag is set, the project is not built before publishing. [--no-build]",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "True",
            Group = "Flags")]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotMatchRegEx, @"^NetCore\.App\.(1|2\.0)\.")]
        public bool NoBuild { get; set; }

        [DataMember(Order = 32)]
        [PlugInProperty(
            "Flags",
             "No dependencies",
            Order = 32,
            Description = "Set this flag to ignore project-to-project references and only restores the root project. [--no-dependencies]",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Flags")]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotStartWith, "NetCore.App.1.")]
        public bool NoDependencies { get; set; }

        [DataMember(Order = 33)]
        [PlugInProperty(
            "Flags",
            "Force all dependencies to be resolved even if the last restore was successful. [--force]",
            Order = 33,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Flags")]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotStartWith, "NetCore.App.1.")]
        public bool Force { get; set; }

        /// <summary>
        /// Legacy nullable flag read from older data. The SelfContainedOption getter converts a
        /// non-null value and then sets this back to null, so with EmitDefaultValue=false it drops
        /// out of the next serialization.
        /// </summary>
        [Obsolete("Replaced with SelfContainedOption")]
        [DataMember(Order = 92, EmitDefaultValue = false)]
        public bool? SelfContained { get; set; }

        [DataMember(Order = 34)]
        [PlugInProperty("Flags",
            "Self-contained",
            Order = 34,
            Description = "Publish the .NET Core runtime with your application. [--self-contained]",
            Validation = PluginValidationType.None,
            UseSmallInputBox = true,
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = "Default",
            Group = "Flags")]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotStartWith, "NetCore.App.1.")]
        public TrueFalseDefault SelfContainedOption
        {
            get
            {
                // One-time migration. For example, a stored SelfContained=true becomes
                // TrueFalseDefault.True here. Clearing SelfContained stops it from overriding a
                // value later set through the setter.
                if (SelfContained != null)
                {
                    _selfContainedOption = SelfContained.Value ? TrueFalseDefault.True : TrueFalseDefault.False;
                    SelfContained = null;
                }

                return _selfContainedOption;
            }
            set => _selfContainedOption = value;
        }

        /// <summary>
        /// UseCurrentRuntime and Source are hidden for namespaces NetCore.App.1. through
        /// NetCore.App.5. GetCommandLine gates both on DotNetMajorVersionIsLeast(6) rather than on
        /// the namespace.
        /// </summary>
        [DataMember(Order = 35)]
        [PlugInProperty(
            "Flags",
            "Use current runtime",
            Order = 35,
            Description = "Use the current runtime as the target runtime. [--use-current-runtime]",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Group = "Flags")]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotMatchRegEx, @"^NetCore\.App\.[1-5]\.")]
        public bool UseCurrentRuntime { get; set; }

        [DataMember(Order = 18)]
        [PlugInProperty(
            "Settings",
            "Source",
            Order = 18,
            Description = "The URI of the NuGet package source to use during the restore operation. [--source]",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            IsRequired = false,
            Expandable = true,
            Group = "Settings")]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotMatchRegEx, @"^NetCore\.App\.[1-5]\.")]
        public string Source { get; set; }

        /// <summary>
        /// The getter always returns null, so this member is never written out again. Any non-null
        /// stored value switches LoggingVerbosity to Detailed.
        /// </summary>
        [Obsolete("Replaced with LoggingVerbosity")]
        [DataMember(Order = 93, EmitDefaultValue = false)]
        public bool? Verbose
        {
            get => null;
            set
            {
                if (value.HasValue)
                {
                    LoggingVerbosity = MSBuildVerbosity.Detailed;
                }
            }
        }

        #region Protected Methods

        /// <summary>
        /// Order matters: the verb comes first, then the project. Additional arguments are appended
        /// last, after the verbosity, logger and common arguments.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var arguments = new ProcessArguments();

            arguments.Add("publish");

            var expandedProject = context.ExpandSafeString(Project, "Project/Solution Path");
            // Trimming before anchoring keeps whitespace from the expanded text out of the path.
            // The project argument is added even when empty, unlike the optional settings below.
            var projectPath = context.AnchorPathToWorkspace(expandedProject.Trim());

            arguments.Add(projectPath, QuoteType.Single);

            var expandedOutputDirectory = context.ExpandSafeString(OutputDirectory, "Output Directory");

            if (!string.IsNullOrWhiteSpace(expandedOutputDirectory))
            {
                var outputArgument = context.AnchorPathToWorkspace(expandedOutputDirectory.Trim());
                arguments.AddWithValue("--output", outputArgument, QuoteType.Single);
            }

            var expandedVersionSuffix = context.ExpandSafeString(VersionSuffix, "Version Suffix");

            if (!string.IsNullOrWhiteSpace(expandedVersionSuffix))
            {
                arguments.AddWithValue("--version-suffix", expandedVersionSuffix.Trim(), QuoteType.Single);
            }

            // Comparing to false means a null PropertyNamespace skips this whole block, as does
            // any namespace starting with NetCore.App.1. Only a non-null namespace outside that
            // prefix reaches the manifest and flag handling.
            if (PropertyNamespace?.StartsWith("NetCore.App.1.") == false)
            {
                var expandedManifests = context.ExpandSafeStrings(Manifests, "Manifests");

                // Each non-blank line of the Manifests memo becomes its own --manifest pair, so
                // two lines yield "--manifest a --manifest b". Blank lines are dropped.
                foreach (var expandedManifest in expandedManifests.Where(a => !string.IsNullOrWhiteSpace(a)))
                {
                    arguments.AddWithValue("--manifest", expandedManifest.Trim(), QuoteType.Double);
                }

                if (PropertyNamespace?.StartsWith("NetCore.App.2.0.") == false && NoBuild)
                {
                    arguments.Add("--no-build");
                }

                if (NoDependencies)
                {
                    arguments.Add("--no-dependencies");
                }

                if (Force)
                {
                    arguments.Add("--force");
                }

                // Default emits nothing. True or False is written as an explicit value, e.g.
                // "--self-contained false", and only when DotNetMajorVersionIsLeast(2) holds.
                if (SelfContainedOption != TrueFalseDefault.Default && DotNetMajorVersionIsLeast(2))
                {
                    arguments.AddWithValue("--self-contained", SelfContainedOption == TrueFalseDefault.True ? "true" : "false");
                }
            }

            if (DotNetMajorVersionIsLeast(6))
            {
                var expandedSource = context.ExpandSafeString(Source, "Source");

                if (!string.IsNullOrWhiteSpace(expandedSource))
                {
                    arguments.AddWithValue("--source", expandedSource.Trim(), QuoteType.Single);
                }

                if (UseCurrentRuntime)
                {
                    arguments.Add("--use-current-runtime");
                }
            }

            // When LogDotNetOutput is off, the value is forced to "quiet". Otherwise the enum
            // member name is lowercased, so MSBuildVerbosity.Detailed becomes "--verbosity
            // detailed".
            var verbosity = LogDotNetOutput ? Enum.GetName(typeof(MSBuildVerbosity), LoggingVerbosity).ToLower() : "quiet";
            arguments.AddWithValue("--verbosity", verbosity);

            AddLoggerArgument(arguments);

            AddCommonArguments(context, arguments, true);

            AddAdditionalArguments(context, arguments);

            return arguments;
        }

        /// <summary>
        /// The output directory is validated only when non-blank, matching GetCommandLine, which
        /// emits no --output for a blank value.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (!string.IsNullOrWhiteSpace(OutputDirectory))
            {
                ExpressionUtils.ValidateExpressionPathField(OutputDirectory, "Output Directory", false, true);
            }

            return base.Validate(context);
        }

        #endregion Protected Methods
    }
}
