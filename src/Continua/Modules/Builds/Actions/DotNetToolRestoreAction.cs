/*
 * Builds the argument list for a `dotnet tool restore` run from the settings a user sets on this
 * build action. The DataContract and DataMember attributes make those settings serialisable, and
 * the PlugIn attributes describe how they are grouped and shown. GetCommandLine expands each
 * setting's expressions through the stepping context and adds path options only when they are
 * non-blank. It adds boolean flags only when a setting departs from the tool's own default, and it
 * always ends with a verbosity option. Validate checks the syntax of the two path fields before
 * deferring to the base class checks.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Collections;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The group orders place the Settings tab first, then Flags, Options and Environment; the
    /// default instance name carries the ${Project} expression.
    /// </summary>
    [DataContract]
    [PlugIn("Package Managers", "DotNet Tool Restore", DefaultInstanceName = "DotNet Tool Restore [${Project}]", HelpUrlKey = "DotNetToolRestoreActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Flags", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    public class DotNetToolRestoreAction : DotNetActionBase
    {

        #region Inputs
        /// <summary>
        /// Overridden so this action can attach its own serialisation order, help text and
        /// workspace placeholder to the inherited working folder property.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Settings", "Working Folder", Order = 3, IsRequired = false, Type = PlugInPropertyType.Text, Expandable = true, Description = "Optional working folder for running the executable. Defaults to the workspace folder.", PlaceHolderText = "$Workspace$")]
        public override string WorkingFolder { get; set; }

        [DataMember(Order = 5)] //DataMember has to be added to all base properties to be serialisable
        [PlugInProperty("Settings", "Configuration File", Order = 5, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, Group = "Settings", Expandable = true, Description = "The NuGet configuration file (nuget.config) to use for the restore operation. [--configfile]", PlaceHolderText = "$Workspace$\\nuget.config")]
        public string ConfigurationFile { get; set; }

        [DataMember(Order = 6)] //DataMember has to be added to all base properties to be serialisable
        [PlugInProperty("Settings", "Additional Package Sources", Order = 6, Size = 3, Type = PlugInPropertyType.Memo, Expandable = true, Group = "Settings", Description = "One or more additional NuGet package sources to use during the restore operation. [--add-source]")]
        public string[] AdditionalPackageSources { get; set; }

        [DataMember(Order = 7)] //DataMember has to be added to all base properties to be serialisable
        [PlugInProperty("Settings", "Tool Manifest", Order = 7, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, Group = "Settings", Expandable = true, Description = "Path to the manifest file. Defaults to .config\\dotnet-tools.json. [--tool-manifest]", PlaceHolderText = ".config\\dotnet-tools.json")]
        public string ToolManifest { get; set; }


        /// <summary>
        /// The flag is inverted on the command line: the default True adds nothing, and unticking
        /// it adds --disable-parallel. Its serialisation order (10) differs from its display order
        /// (8), because each attribute orders a different thing.
        /// </summary>
        [DataMember(Order = 10)] //DataMember has to be added to all base properties to be serialisable
        [PlugInProperty("Flags", "Enable restoring multiple projects in parallel.", Order = 8, Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "True", Group = "Flags", Description = "Untick to disable parallel restoring. [--disable-parallel]")]
        public bool EnableParallelProcessing { get; set; }

        [DataMember(Order = 11)] //DataMember has to be added to all base properties to be serialisable
        [PlugInProperty("Flags", "Ignore failed sources", Order = 11, Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Flags", Description = "Treat package source failures as warnings. [--ignore-failed-sources]")]
        public bool IgnoreFailedSources { get; set; }


        /// <summary>
        /// Like the parallel flag, this is inverted: only a False value emits --no-cache, so
        /// existing configurations keep caching by default.
        /// </summary>
        [DataMember(Order = 12)] //DataMember has to be added to all base properties to be serialisable
        [PlugInProperty("Flags", "Cache packages and http requests.", Order = 12, Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "True", Group = "Flags", Description = "Untick to disable caching. [--no-cache]")]
        public bool UseCache { get; set; }

        //Base class has this...
        public override string[] AdditionalArguments { get; set; }

        //Base class has this...
        public override string Project { get; set; }

        //Base class has this...
        [DataMember(Order = 99)]
        [PlugInProperty("Collector", "Using", Order = 99, UseSmallInputBox = true, Default = "NetCore.App.Default", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VersionedCollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = @"NetCore\.App\.(Default|[3-9])")]
        public override string PropertyNamespace
        {
            // Only forwards to the base property, so the override adds the Collector attributes
            // and nothing else. The tag filter admits names such as NetCore.App.Default or
            // NetCore.App.6, but not NetCore.App.2.
            get => base.PropertyNamespace; set => base.PropertyNamespace = value;
        }

        #endregion

        #region Internal
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();
            //Add the command as the first parameters of the arguments list
            arguments.Add("tool");
            arguments.Add("restore");

            //Add the configfile
            string configurationFileExpanded = context.ExpandSafeString(ConfigurationFile, "Configuration File");
            // The check runs on the expanded value, so an expression that expands to whitespace
            // omits the option entirely and lets dotnet use its own config lookup.
            if (!string.IsNullOrWhiteSpace(configurationFileExpanded))
            {
                string fullConfigurationFile = AnchorPathToWorkingDirectory(context, configurationFileExpanded.Trim());
                arguments.AddWithValue("--configfile", fullConfigurationFile, QuoteType.Automatic, false);
            }

            //Add the source arguments - param is --add-source
            if (AdditionalPackageSources != null)
            {
                //Remove any blank lines
                string[] targetFrameworks = AdditionalPackageSources.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();

                //If there aren't any lines left at this point, don't include the argument
                if (targetFrameworks.Length > 0)
                {
                    // Blank lines are dropped before expansion, and each remaining line becomes
                    // its own --add-source pair. Three source lines therefore produce three
                    // repeated options in their input order.
                    string[] tfs = context.ExpandSafeStrings(targetFrameworks, "Additional Package Sources");
                    foreach (string t in tfs)
                    {
                        arguments.AddWithValue("--add-source", t.Trim(), QuoteType.Automatic, false);
                    }

                }
            }

            string toolManifestExpanded = context.ExpandSafeString(ToolManifest, "Tool Manifest File");
            // When the manifest is blank, the option is omitted, leaving dotnet to look for its
            // default manifest location, as the property's description states.
            if (!string.IsNullOrWhiteSpace(toolManifestExpanded))
            {
                string anchoredPath = AnchorPathToWorkingDirectory(context, toolManifestExpanded.Trim());
                arguments.AddWithValue("--tool-manifest", anchoredPath, QuoteType.Automatic, false);
            }

            //Add the parallel flag
            if (!EnableParallelProcessing)
                arguments.Add("--disable-parallel");

            //Add the failed sources flag
            if (IgnoreFailedSources)
                arguments.Add("--ignore-failed-sources");

            //Add the cache flag
            if (!UseCache)
                arguments.Add("--no-cache");

            // When LogDotNetOutput is off, the verbosity is forced to quiet regardless of
            // LoggingVerbosity. Otherwise the enum member's name is lower-cased, so a member named
            // Detailed would become "detailed".
            string verbosity = LogDotNetOutput ? Enum.GetName(typeof(MSBuildVerbosity), LoggingVerbosity).ToLower() : "quiet";
            arguments.AddWithValue("--verbosity", verbosity);

            return arguments;
        }
        #endregion

        /// <summary>
        /// The raw, unexpanded field text is checked here, so only expression and path syntax can
        /// be judged, not whether the file exists. Blank fields are skipped because both are
        /// optional, and the overall result comes from base.Validate.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (!string.IsNullOrWhiteSpace(ToolManifest))
            {
                ExpressionUtils.ValidateExpressionPathField(ToolManifest, "Tool Manifest", false, false);
            }

            if (!string.IsNullOrWhiteSpace(ConfigurationFile))
            {
                ExpressionUtils.ValidateExpressionPathField(ConfigurationFile, "Configuration File", false, false);
            }

            return base.Validate(context);
        }
    }
}
