/*
 * Builds the shared part of every NuGet command-line step. It exposes the common settings, turns
 * them into global NuGet arguments, and decides success from both the exit code and the error
 * stream. HandleProcessOutput clears the _success flag whenever the error stream carries text, and
 * OnInterpretResult then fails the step whatever the exit code. Initialise must run before each
 * execution to reset that flag. Version checks treat the Latest setting as newer than any
 * threshold, so version-gated arguments are always emitted for it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    public class NuGetActionBase : BuildExecuteAction
    {
        /// <summary>
        /// Each pattern matches version strings older than the version in its name. For example,
        /// pre3_2 accepts "1", "2.7", "3", "3.0" and "3.1.4", but rejects "3.2" and "4.0".
        /// </summary>
        protected const string pre3_2VersionPattern = @"^(?:[12](?:\..*)?|3(?:\.[01](?:\..*)?)?)$";
        protected const string pre3_4VersionPattern = @"^(?:[12](?:\..*)?|3(?:\.[0-3](?:\..*)?)?)$";
        protected const string pre3_5VersionPattern = @"^(?:[12](?:\..*)?|3(?:\.[0-4](?:\..*)?)?)$";
        protected const string Pre4_0VersionPattern = @"^[1-3](?:\..*)?$";
        protected const string Pre4_3VersionPattern = @"^(?:[1-3](?:\..*)?|4(?:\.[0-2](?:\..*)?)?)$";
        protected const string Pre4_4VersionPattern = @"^(?:[1-3](?:\..*)?|4(?:\.[0-3](?:\..*)?)?)$";
        protected const string Pre4_6VersionPattern = @"^(?:[1-3](?:\..*)?|4(?:\.[0-5](?:\..*)?)?)$";
        protected const string Pre4_7VersionPattern = @"^(?:[1-3](?:\..*)?|4(?:\.[0-6](?:\..*)?)?)$";
        protected const string Pre5_0VersionPattern = @"^[1-4](?:\..*)?$";
        protected const string Pre5_2VersionPattern = @"^(?:[1-4](?:\..*)?|5(?:\.[01](?:\..*)?)?)$";

        public NuGetActionBase()
        {
            LogNuGetOutput = true;
            NugetVersion = NuGetCommandLineVersion.Latest;
        }

        public bool LogNuGetOutput { get; set; }
        /// <summary>
        /// Stays null until a value is assigned, so the getter can fall back to a default derived
        /// from LogNuGetOutput.
        /// </summary>
        private NuGetVerbosity? _verbosity = null;
        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Options, "Verbosity", Order = 1,
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            UseSmallInputBox = true, Default = "Normal", Group = PropertyDisplayGroups.Options)]
        public NuGetVerbosity Verbosity
        {
            get
            {
                // An explicitly assigned verbosity always wins; otherwise output logging switched
                // off means Quiet and switched on means Normal.
                if (_verbosity.HasValue)
                    return _verbosity.Value;
                if (!LogNuGetOutput)
                    return NuGetVerbosity.Quiet;
                return NuGetVerbosity.Normal;
            }

            set
            {
                _verbosity = value;
            }
        }

        /// <summary>
        /// Starts true and is cleared by any non-empty error-stream output during the run.
        /// </summary>
        bool _success = true;
        public override void Initialise()
        {
            // Resets the error flag so that error output from an earlier run cannot fail this one.
            _success = true;
        }

        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Options, "Force English output", Order = 2,
            Type = PlugInPropertyType.Boolean, Default = "False", 
            Description = "Forces the command line to run using an invariant, English-based culture. [-ForceEnglishOutput]",
            Group = PropertyDisplayGroups.Options)]
        [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, "^(?!" + pre3_5VersionPattern + ")", UseTag = true)]
        public bool ForceEnglishOutput { get; set; }

        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Settings, "Configuration File", Order = 1,
            Group = PropertyDisplayGroups.Settings,
            Type = PlugInPropertyType.Text,
            FileSpecs = "config", UseFileSpecs = true,
            Expandable = true,
            Description = "A specific NuGet configuration file to use. If omitted, %appdata%\\NuGet\\nuget.config is used. [-ConfigFile]",
            PlaceHolderText = @"C:\Program Files\MyApp\nuget.config")]
        public string ConfigFile { get; set; }

        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Settings, "Command Line Version", Order = 100,
            Type = PlugInPropertyType.Selection, UseSmallInputBox = true,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            ValueOptionsGetterTagFilter = "_TagWithDisplayName",
            Default = nameof(NuGetCommandLineVersion.Latest))]
        public NuGetCommandLineVersion NugetVersion { get; set; }

        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput,
            bool isErrorStream = false, bool isWarning = false)
        {
            string result = null;
            // Standard output is dropped, and null is returned, when logging is off; error-stream
            // text is always passed to the base handler.
            if (LogNuGetOutput || isErrorStream)
                result = base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
            // Any non-empty error text marks the run as failed even if NuGet later exits with code
            // zero.
            if (isErrorStream && !string.IsNullOrEmpty(processOutput))
                _success = false;
            return result;
        }

        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string output)
        {
            // A recorded error-stream failure overrides the base exit-code interpretation.
            if (!_success)
                return false;
            return base.OnInterpretResult(context, commandName, exitCode, output);
        }

        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new PropertyCollectorDefinition[]
                {
                    new PropertyCollectorDefinition(
                        Guid.Parse("{DE89360D-131D-412D-9ACE-1CE8580CFB56}"),
                        "NuGet.Default",
                        "Default property collector for NuGet.",
                        new PathFinderPlugIn
                        {
                            Executable = "NuGet.exe",
                            PropertyName = "Path",
                            SearchPaths = new[]
                            {
                                "%PATH%"
                            }
                        }
                        )
                };
        }

        public override string PropertyCollectorPattern
        {
            get
            {
                // Matches "NuGet" exactly or any name starting with "NuGet.", such as the default
                // collector "NuGet.Default", but not "NuGetX".
                return @"^NuGet(?:\.|$)";
            }
        }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            return context.GetWorkspacePath();
        }

        protected virtual void AddGlobalCommandLineArguments(IBuildSteppingContext context, ProcessArguments commandArgs)
        {
            // The flag is added only when the chosen version is 3.5 or later, which includes
            // Latest.
            if (ForceEnglishOutput && CheckVersionGreaterThanOrEqualTo("3.5"))
                commandArgs.Add("-ForceEnglishOutput");

            // Sends the enum member name in lower case, for example Normal becomes "-Verbosity
            // normal".
            commandArgs.AddWithValue("-Verbosity", Enum.GetName(typeof(NuGetVerbosity), Verbosity).ToLower());

            // The expanded config path is logged through its masked form, so variable values in it
            // stay hidden.
            var expandedConfigFile = context.ExpandStringWithMask(ConfigFile, "Configuration File");
            if (!string.IsNullOrWhiteSpace(expandedConfigFile.Value))
                commandArgs.AddWithValue("-ConfigFile", expandedConfigFile.Value, maskedValue: expandedConfigFile.MaskedValue);

            // Always appended last, so NuGet never stops to prompt for input during a build.
            commandArgs.Add("-NonInteractive");
        }

        protected bool CheckVersionGreaterThanOrEqualTo(string comparisonVersionString)
        {
            // Latest passes every threshold without any string comparison.
            if (NugetVersion == NuGetCommandLineVersion.Latest)
                return true;
            // Other settings are compared through the enum member's description, which the
            // inherited overload parses lazily through the delegate.
            return CheckVersionGreaterThanOrEqualTo(comparisonVersionString, () => EnumUtils.GetDescription(NugetVersion));
        }

        public override bool Validate(Continua.Stepping.Common.IExpansionContext context)
        {
            // Only a non-blank path is checked as a path expression; a blank value means no
            // -ConfigFile argument is sent.
            if (!string.IsNullOrWhiteSpace(ConfigFile))
                ExpressionUtils.ValidateExpressionPathField(ConfigFile, "Configuration File");
            return base.Validate(context);
        }
    }
}
