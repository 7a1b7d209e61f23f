/*
 * Turns the DotNet Build settings into the argument list for a dotnet build run and checks those
 * settings before a run. GetCommandLine starts with "build" and the optional project path, then
 * adds each option whose expanded, trimmed value is non-blank, anchoring path values to the
 * workspace. Options the older SDKs lack are added only past a major-version gate (2.0 or 6.0).
 * Verbosity, the logger, the common arguments and the user's extra arguments come last, in that
 * order. The deprecated members read older stored settings during deserialization and map them
 * onto Project and LoggingVerbosity.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The default instance name is built with nameof(Project), so it follows the property if that
    /// is renamed.
    /// </summary>
    [DataContract]
    [PlugIn("Build Runners", "DotNet Build", DefaultInstanceName = "DotNet Build [${" + nameof(Project) + "}]", 
        HelpUrlKey = "DotNetBuildActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 1), PlugInGroupOrder("Flags", 2), PlugInGroupOrder("Additional Arguments", 3), PlugInGroupOrder("Options", 4), PlugInGroupOrder("Environment", 5)]
    public sealed class DotNetBuildAction : DotNetBuildActionBase
    {
        #region PlugIn Properties
        /// <summary>
        /// Anchored to the workspace when used, so a relative value lands under the workspace and
        /// not the process working directory.
        /// </summary>
        [DataMember(Order = 15), PlugInProperty("Settings", "Output Directory", Order = 15, IsRequired = false, Type = PlugInPropertyType.Text, 
            Expandable = true, Description = "Directory in which to place the built artifacts. [--output]")]
        public string OutputDirectory { get; set; }
        
        /// <summary>
        /// Has no version gate: any non-blank value is trimmed and always quoted after
        /// --version-suffix.
        /// </summary>
        [DataMember(Order = 16), PlugInProperty("Settings", "Version Suffix", Order = 16, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, 
            IsRequired = false, Expandable = true, Group = "Settings", Description = @"The version suffix for an asterisk (*) in the version field of the project file. The format follows NuGet's version guidelines. [--version-suffix]")]
        public string VersionSuffix { get; set; }
        
        /// <summary>
        /// Hidden for NetCore.App.1 to 5, matching the 6.0+ gate where --source is emitted.
        /// </summary>
        [DataMember(Order = 17), PlugInProperty("Settings", "Source", Order = 17, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, 
            IsRequired = false, Expandable = true, Group = "Settings", Description = @"The URI of the NuGet package source to use during the restore operation. [--source]"), 
         VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotMatchRegEx, @"^NetCore\.App\.[1-5]\.")]
        public string Source { get; set; }
        #endregion
        
        #region Flags
        
        /// <summary>
        /// Emitted as --no-incremental for every SDK version whenever set.
        /// </summary>
        [DataMember(Order = 31), PlugInProperty("Flags", "No incremental build", Order = 31, Description = "Set this flag to mark the build as unsafe for incremental build. This turns off incremental compilation and forces a clean rebuild of the project dependency graph. [--no-incremental]",
            Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Flags")]
        public bool NoIncremental { get; set; }
        
        [DataMember(Order = 32), PlugInProperty("Flags", "No dependencies", Order = 32, Description = "Set this flag to ignore project-to-project references and only build the root project. [--no-dependencies]", 
            Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Flags")]
        public bool NoDependencies { get; set; }

        /// <summary>
        /// The UI hides this for NetCore.App.1. namespaces, and GetCommandLine adds --force only
        /// when the major version is at least 2, so a value left set on a 1.x target is ignored.
        /// </summary>
        [DataMember(Order = 33), PlugInProperty("Flags", "Force all dependencies to be resolved. [--force]", Order = 33, Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, 
            Default = "False", Group = "Flags"), VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotStartWith, @"NetCore.App.1.")]
        public bool Force { get; set; }
        
        /// <summary>
        /// Three states: Default adds nothing, True adds "--self-contained true" and False adds
        /// "--self-contained false", and only on 2.0 or later.
        /// </summary>
        [DataMember(Order = 34), PlugInProperty("Flags", "Self-contained", Description = "Publish the .NET Core runtime with your application. [--self-contained]", Order = 34, Validation = PluginValidationType.None, UseSmallInputBox = true, Type = PlugInPropertyType.Selection, 
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = nameof(TrueFalseDefault.Default), Group = "Flags"), VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotStartWith, @"NetCore.App.1.")]
        public TrueFalseDefault SelfContainedOption { get; set; }


        /// <summary>
        /// Added as --use-current-runtime only on 6.0 or later, the same versions the regex leaves
        /// visible.
        /// </summary>
        [DataMember(Order = 35), PlugInProperty("Flags", "Use current runtime", Order = 35, Description = "Use the current runtime as the target runtime. [--use-current-runtime]", Validation = PluginValidationType.None, 
            Type = PlugInPropertyType.Boolean, Default = "False", Group = "Flags"), VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotMatchRegEx, @"^NetCore\.App\.[1-5]\.")]
        public bool UseCurrentRuntime { get; set; }
        #endregion

        #region Deprecated Properties
        /// <summary>
        /// Kept only to read older stored settings: the setter moves the first non-blank entry into
        /// Project, and the getter returns null so nothing is written back.
        /// </summary>
        [DataMember(Order = 90, EmitDefaultValue=false), Obsolete("Replaced with Project")]
        public string[] Projects
        {
            get
            {
                // no data

                return null;
            }
            set
            {
#pragma warning disable 618
                // A null or empty array leaves Project as it was; an array holding only blank
                // entries sets Project to null, because FirstOrDefault finds no match.
                if (value != null && value.Length > 0)
                {
                    // Example: ["", " app.csproj", "lib.csproj"] sets Project to " app.csproj";
                    // the leading space stays here and is trimmed later in GetCommandLine.
                    Project = value.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                }
#pragma warning restore 618
            }
        }
        
        /// <summary>
        /// Still read from stored settings, but GetCommandLine never emits it.
        /// </summary>
        [DataMember(Order = 91, EmitDefaultValue=false), Obsolete("No longer supported by dotnet cli")]
        public string BuildBasePath { get; set; }
        /// <summary>
        /// Like BuildBasePath, kept for reading only and never turned into an argument.
        /// </summary>
        [DataMember(Order = 92, EmitDefaultValue=false), Obsolete("No longer supported by dotnet cli")]
        public bool BuildProfile { get; set; }
        
        /// <summary>
        /// Legacy flag mapped onto LoggingVerbosity: any non-null value, even false, sets Detailed.
        /// </summary>
        [DataMember(Order = 93, EmitDefaultValue=false), Obsolete("Replaced with LoggingVerbosity")]
        public bool? Verbose { 
            get { return null; } 
            // Whatever LoggingVerbosity held when this member is read is replaced by Detailed.
            set { if (value != null) { LoggingVerbosity = MSBuildVerbosity.Detailed; } }
        }

        #endregion

        /// <summary>
        /// Example: Project "app.csproj", NoIncremental set, LogDotNetOutput on and
        /// LoggingVerbosity Detailed give: build "&lt;anchored app.csproj&gt;" --no-incremental
        /// --verbosity detailed, followed by the logger, common and additional arguments.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments args = new ProcessArguments();
            
            // The sub-command must come first, so the path added next is read as its operand and
            // not as an option value.
            args.Add("build");
            
            string projectPath = context.ExpandSafeString(this.Project, "Project/Solution Path"); 
            // A blank or whitespace-only expansion adds no positional path at all.
            if (!string.IsNullOrWhiteSpace(projectPath))
            {
                string projectPathAdjusted = context.AnchorPathToWorkspace(projectPath.Trim());
                // Always quoted, so a workspace path with spaces stays one argument.
                args.Add(projectPathAdjusted, QuoteType.Always);
            }
            
            // output directory
            string outputDirectory = context.ExpandSafeString(this.OutputDirectory, "Output Directory");
            if (!string.IsNullOrWhiteSpace(outputDirectory))
            {
                // Trimmed before anchoring so stray whitespace from the setting does not become
                // part of the directory name.
                string outputDirectoryAdjusted = context.AnchorPathToWorkspace(outputDirectory.Trim());
                args.AddWithValue("--output", outputDirectoryAdjusted, QuoteType.Always);
            }
            
            // version suffix
            string versionSuffix = context.ExpandSafeString(this.VersionSuffix, "Version Suffix"); 
            if (!string.IsNullOrWhiteSpace(versionSuffix))
            {
                // Trimmed and quoted like the other text options.
                args.AddWithValue("--version-suffix", versionSuffix.Trim(), QuoteType.Always);
            }
            
            // no incremental
            if (this.NoIncremental)
            {
                args.Add("--no-incremental");
            }
            
            // no dependencies
            if (this.NoDependencies)
            {
                args.Add("--no-dependencies");
            }
            
            // 2.0+ only
            if (this.DotNetMajorVersionIsLeast(2))
            {
                // force
                if (this.Force)
                {
                    args.Add("--force");
                }

                // The inner version test repeats the enclosing check; Default means no
                // --self-contained argument at all.
                if (this.SelfContainedOption != TrueFalseDefault.Default && this.DotNetMajorVersionIsLeast(2))
                {
                    // No QuoteType is given here; the value is only ever the literal "true" or
                    // "false".
                    args.AddWithValue("--self-contained", this.SelfContainedOption == TrueFalseDefault.True ? "true" : "false");
                }
            }
            
            // 6.0+ only
            if (this.DotNetMajorVersionIsLeast(6))
            {
                // source
                string source = context.ExpandSafeString(this.Source, nameof(this.Source)); 
                if (!string.IsNullOrWhiteSpace(source))
                {
                    // Emitted only inside the 6.0+ gate, so a Source set for an older target is
                    // dropped without a message.
                    args.AddWithValue("--source", source.Trim(), QuoteType.Always);
                }
                
                // use current runtime
                if (this.UseCurrentRuntime)
                {
                    args.Add("--use-current-runtime");
                }
            }

            // verbosity
            string verbosity = this.LogDotNetOutput ? Enum.GetName(typeof(MSBuildVerbosity), this.LoggingVerbosity).ToLower() : "quiet";
            // When LogDotNetOutput is off, "quiet" is used whatever LoggingVerbosity holds;
            // otherwise the enum name is lower-cased, e.g. Detailed becomes "detailed".
            args.AddWithValue("--verbosity", verbosity);
            
            AddLoggerArgument(args);

            // The third argument selects DotNetBuildActionBase's overload rather than
            // DotNetArtifactActionBase's two-parameter one.
            AddCommonArguments(context, args, includeRuntime: true);

            // User-supplied extra arguments go last so they follow every generated option.
            AddAdditionalArguments(context, args);

            return args;
        }

        /// <summary>
        /// Checks only the raw, unexpanded Output Directory text for path syntax; a blank value is
        /// skipped, and no directory has to exist.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            // output directory
            if (!String.IsNullOrWhiteSpace(this.OutputDirectory))
            {
                ExpressionUtils.ValidateExpressionPathField(this.OutputDirectory, "Output Directory", isDirectory: true);
            }

            // The base checks run after this class's own output directory check.
            return base.Validate(context);
        }
    }
}
