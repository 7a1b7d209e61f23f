/*
 * Turns the saved Maven step settings into a working directory and an argument list for a Maven
 * run, and checks those settings before use. Each setting is a serialized property whose plug-in
 * attributes place it in a labelled group, give its default and can hide it depending on another
 * setting. GetWorkingDirectory expands ProjectFolder and anchors it to the workspace.
 * GetCommandLine expands the text settings and emits flags in a fixed order through nested
 * switches on the enum settings. Validate rejects a blank or malformed project folder and
 * malformed optional paths before deferring to the base check. GetDefaultCollectors supplies one
 * collector that searches agent folders for mvn.cmd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Maven
{
    /// <summary>
    /// DataContract, together with the DataMember Order value on each property, fixes the
    /// serialized order of the settings; PlugInGroupOrder gives each UI group a number, from 1 for
    /// Settings to 7 for Environment.
    /// </summary>
    [PlugIn("Build Runners", "Maven", DefaultInstanceName = "Maven [${ProjectFolder}]", HelpUrlKey = "MavenActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Paths", 2)]
    [PlugInGroupOrder("Logging and Failure", 3)]
    [PlugInGroupOrder("System Properties", 4)]
    [PlugInGroupOrder("Options", 6)]
    [PlugInGroupOrder("Environment", 7)]
    [DataContract]
    public class MavenAction : BuildExecuteAction
    {
        /// <summary>
        /// Required: Validate throws when it is blank, and GetWorkingDirectory expands it and
        /// anchors it to the workspace to get Maven's start directory.
        /// </summary>
        [DataMember(Order = 1), PlugInProperty("Project", "Project Folder", IsRequired = true, Expandable = true, Description = "The start directory for Maven.", PlaceHolderText = @"$Source.MyRepository$\app\", Type = PlugInPropertyType.Text)]
        public string ProjectFolder { get; set; }

        /// <summary>
        /// Expanded and added to the command line as one entry before every flag, so "clean
        /// package" is passed as one unsplit string; a blank value adds nothing.
        /// </summary>
        [DataMember(Order = 10), PlugInProperty("Project", "Phases and Goals", IsRequired = false, Expandable = true, Description = "The build lifecycle phases and goals that Maven should run.", PlaceHolderText = @"clean dependency:copy-dependencies package", Type = PlugInPropertyType.Text)]
        public string PhasesAndGoals { get; set; }

        /// <summary>
        /// The VisibilityRule only shows this option when Projects holds at least one
        /// non-whitespace character; GetCommandLine checks the flag alone, so a stored true is
        /// still emitted.
        /// </summary>
        [DataMember(Order = 30), PlugInProperty("Options", "Also build projects required by the Projects list. [--also-make]", IsRequired = false, Expandable = true, Group = "Options", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("Projects", PlugInRuleOperator.MatchesRegEx, @"\S")]
        public bool AlsoMake { get; set; }

        /// <summary>
        /// Same visibility rule as AlsoMake: it is shown only while Projects is non-blank, but it
        /// is emitted whenever it is true.
        /// </summary>
        [DataMember(Order = 40), PlugInProperty("Options", "Also build projects that depend on projects on the Projects list. [--also-make-dependents]", IsRequired = false, Expandable = true, Group = "Options", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("Projects", PlugInRuleOperator.MatchesRegEx, @"\S")]
        public bool AlsoMakeDependents { get; set; }

        /// <summary>
        /// Normal adds no flag, Debug adds --debug and Quiet adds --quiet; GetCommandLine throws
        /// ArgumentOutOfRangeException for any other stored value.
        /// </summary>
        [DataMember(Order = 53), PlugInProperty("Logging and Failure", "Log Level", IsRequired = false, Expandable = true, Default = "Normal", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Logging and Failure")]
        public MavenLoggingLevel LogLevel { get; set; }

        [DataMember(Order = 54), PlugInProperty("Logging and Failure", "Produce execution error messages. [--errors]", IsRequired = false, Expandable = true, Group = "Logging and Failure", Type = PlugInPropertyType.Boolean)]
        public bool ProduceExecutionError { get; set; }

        [DataMember(Order = 55), PlugInProperty("Logging and Failure", "Never fail the build regardless of project result. [--fail-never]", IsRequired = false, Expandable = true, Group = "Logging and Failure", Type = PlugInPropertyType.Boolean)]
        public bool FailNever { get; set; }

        /// <summary>
        /// Hidden while FailNever is true, but GetCommandLine tests each failure flag on its own,
        /// so FailAtEnd, FailFast and FailNever can all be emitted together.
        /// </summary>
        [DataMember(Order = 60), PlugInProperty("Logging and Failure", "Only fail the build afterwards; allow all non-impacted builds to continue. [--fail-at-end]", IsRequired = false, Expandable = true, Group = "Logging and Failure", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("FailNever", PlugInRuleOperator.EqualTo, "False")]
        public bool FailAtEnd { get; set; }

        /// <summary>
        /// Same visibility rule as FailAtEnd; emitted whenever true.
        /// </summary>
        [DataMember(Order = 70), PlugInProperty("Logging and Failure", "Stop at first failure in reactorized builds. [--fail-fast]", IsRequired = false, Expandable = true, Group = "Logging and Failure", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("FailNever", PlugInRuleOperator.EqualTo, "False")]
        public bool FailFast { get; set; }

        [DataMember(Order = 90), PlugInProperty("Options", "Use Maven 2 Legacy Local Repository behaviour. i.e. no use of _remote.repositories. [--legacy-local-repository]", IsRequired = false, Expandable = true, Group = "Options", Type = PlugInPropertyType.Boolean)]
        public bool LegacyLocalRepository { get; set; }

        [DataMember(Order = 100), PlugInProperty("Options", "Do not recurse into sub-projects. [--non-recursive]", IsRequired = false, Expandable = true, Group = "Options", Type = PlugInPropertyType.Boolean)]
        public bool NonRecursive { get; set; }

        [DataMember(Order = 110), PlugInProperty("Options", "Work offline. [--offline]", IsRequired = false, Expandable = true, Group = "Options", Type = PlugInPropertyType.Boolean)]
        public bool Offline { get; set; }

        /// <summary>
        /// Default adds no flag; the other two members each add one switch. Any value outside the
        /// three members makes GetCommandLine throw.
        /// </summary>
        [DataMember(Order = 120), PlugInProperty("Options", "Snapshots", IsRequired = false, Expandable = true, Description = "Whether to update the snapshots or not. [--update-snapshots | --no-snapshots-update]", Group = "Options", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Type = PlugInPropertyType.Selection)]
        public MavenUpdateSnapshots SnapshotsUpdate { get; set; }

        /// <summary>
        /// Expanded and passed as the value of --builder; a blank value omits the option.
        /// </summary>
        [DataMember(Order = 140), PlugInProperty("Project", "Build Strategy ID", IsRequired = false, Expandable = true, Group = "Settings", Type = PlugInPropertyType.Text)]
        public string Builder { get; set; }

        /// <summary>
        /// NoChecksums, the default, adds no flag; StrictChecksums and LaxChecksums each add one
        /// switch.
        /// </summary>
        [DataMember(Order = 150), PlugInProperty("Options", "Checksums", IsRequired = false, Expandable = true, Group = "Options", Default = "NoChecksums", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Type = PlugInPropertyType.Selection)]
        public MavenChecksum Checksums { get; set; }

        [DataMember(Order = 180), PlugInProperty("Project", "Global Settings Path", IsRequired = false, Expandable = true, Description = "Alternate path for the global settings files. [--global-settings]", Group = "Paths", Type = PlugInPropertyType.Text)]
        public string GlobalSettings { get; set; }

        [DataMember(Order = 200), PlugInProperty("Project", "Activate Profiles", IsRequired = false, Expandable = true, Description = "Comma-delimited list of profiles to activate. [--activate-profiles]", Group = "Settings", Type = PlugInPropertyType.Text)]
        public string ActiveProfiles { get; set; }

        [DataMember(Order = 210), PlugInProperty("Project", "Projects", IsRequired = false, Expandable = true, Description = "Comma-delimited list of specific reactor projects to build instead of all projects. A project can be specified by [groupId]:artifactId or by its relative path. [--projects]", Group = "Settings", Type = PlugInPropertyType.Text)]
        public string Projects { get; set; }

        [DataMember(Order = 220), PlugInProperty("Project", "Resume From", IsRequired = false, Expandable = true, Description = "Resume reactor from specified project. [--resume-form]", Group = "Settings", Type = PlugInPropertyType.Text)]
        public string ResumeFrom { get; set; }

        [DataMember(Order = 230), PlugInProperty("Project", "Settings Path", IsRequired = false, Expandable = true, Description = "Alternate path for the user settings file. [--settings]", Group = "Paths", Type = PlugInPropertyType.Text)]
        public string SettingsPath { get; set; }

        /// <summary>
        /// Not parsed or checked here; the expanded text goes to --threads unchanged, so a value
        /// like 2.0C reaches Maven as typed.
        /// </summary>
        [DataMember(Order = 240), PlugInProperty("Options", "Thread Count", IsRequired = false, Expandable = true, Description = "For instance 2.0C, where C is core multiplied. [--threads]", Group = "Options", Type = PlugInPropertyType.Text)]
        public string ThreadCount { get; set; }

        [DataMember(Order = 250), PlugInProperty("Project", "Global Tool Chains Path", IsRequired = false, Expandable = true, Description = "Alternate path for the global toolchains file. [--global-toolchains]", Group = "Paths", Type = PlugInPropertyType.Text)]
        public string GlobalToolchains { get; set; }

        [DataMember(Order = 260), PlugInProperty("Project", "User Tool Chains Path", IsRequired = false, Expandable = true, Description = "Alternate path for the user toolchains file. [--toolchains]", Group = "Paths", Type = PlugInPropertyType.Text)]
        public string ToolChains { get; set; }

        /// <summary>
        /// Each line becomes one -D argument in GetCommandLine. Blank lines and lines with a blank
        /// name are skipped.
        /// </summary>
        [DataMember(Order = 270), PlugInProperty("Project", "System Properties", Description = "Specify one name & value pair per line. [--define]", PlaceHolderText = @"variable_name=variable_value", Expandable = true, MaxLength = 10240, Size = 8, Type = PlugInPropertyType.Memo, Group = "System Properties")]
        public string[] SystemProperties { get; set; }

        /// <summary>
        /// Expansion comes first so that expressions in ProjectFolder are resolved before the
        /// result is anchored to the workspace path.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var expandedWorkingDirectory = context.ExpandSafeString(ProjectFolder, "Project Folder");
            
            return context.AnchorPathToWorkspace(expandedWorkingDirectory);
        }

        /// <summary>
        /// The Selection list comes from CollectorPropertyValueOptionsGetter filtered to the
        /// "Maven" tag, which ties this step to collectors such as the default one below.
        /// </summary>
        [DataMember(Order = 270), PlugInProperty("Collector", "Using", Type = PlugInPropertyType.Selection, UseSmallInputBox = true, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "Maven")]
        public override string PropertyNamespace { get; set; }

        /// <summary>
        /// {0} is a format placeholder. If it becomes Maven, the pattern ^Maven(?:\.|$) matches
        /// "Maven" and "Maven.Runtime.Default" but not "MavenX", because the name must end or
        /// continue with a dot.
        /// </summary>
        public override string PropertyCollectorPattern => @"^{0}(?:\.|$)";

        /// <summary>
        /// Returns a single definition. The fixed Guid keeps its identity stable between calls. Its
        /// PathFinderPlugIn looks for mvn.cmd in the two Program Files maven folders and then the
        /// PATH entries, stores the result under the property name Path, and runs on the agent.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new List<PropertyCollectorDefinition>
            {

                new PropertyCollectorDefinition(
                    new Guid("{BC591629-F7C3-4D99-96E8-38AE4EC5D596}"),
                    "Maven.Runtime.Default",
                    $"Maven Default Runtime Property Collector.",
                    new PathFinderPlugIn
                    {
                        Executable = "mvn.cmd",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {"%PROGRAMFILES%\\maven", "%PROGRAMFILES(x86)%\\maven", "%PATH%"}
                    },
                    PropertyCollectorRunOn.Agent)
            };
        }

        /// <summary>
        /// Arguments are appended in a fixed order: phases and goals, also-make flags,
        /// --batch-mode, builder, and then the three nested enum switches. In each switch, goto
        /// case makes every named member add its own flag and then run the shared block under the
        /// last case. Each switch's default throws, so an undefined enum value stops the build of
        /// the arguments. Example: Checksums=LaxChecksums, SnapshotsUpdate=Default, LogLevel=Quiet,
        /// FailNever=true and PhasesAndGoals="install" give install --batch-mode --lax-checksums
        /// --fail-never --quiet.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // The " " passed here is the separator placed between entries when the arguments are
            // joined.
            var commandLine = new ProcessArguments(" ");

            if (!string.IsNullOrWhiteSpace(PhasesAndGoals))
            {
                var expandedPhasesAndGoals = context.ExpandSafeString(PhasesAndGoals, nameof(PhasesAndGoals));
                commandLine.Add(expandedPhasesAndGoals);
            }

            if (AlsoMake)
            {
                commandLine.Add("--also-make");
            }

            if (AlsoMakeDependents)
            {
                commandLine.Add("--also-make-dependents");
            }

            // Added unconditionally; Maven's batch mode stops it from waiting for interactive
            // input during an unattended run.
            commandLine.Add("--batch-mode");

            if (!string.IsNullOrWhiteSpace(Builder))
            {
                var expandedBuilder = context.ExpandSafeString(Builder, nameof(Builder));
                commandLine.AddWithValue("--builder", expandedBuilder);
            }

            // StrictChecksums and LaxChecksums add their flag and then jump into the NoChecksums
            // block, so every remaining option is still processed whichever member is chosen.
            switch (Checksums)
            {
                case MavenChecksum.StrictChecksums:
                    commandLine.Add("--strict-checksums");
                    goto case MavenChecksum.NoChecksums;
                
                case MavenChecksum.LaxChecksums:
                    commandLine.Add("--lax-checksums");
                    goto case MavenChecksum.NoChecksums;

                case MavenChecksum.NoChecksums:
                    if (ProduceExecutionError)
                    {
                        commandLine.Add("--errors");
                    }
                    
                    if (FailAtEnd)
                    {
                        commandLine.Add("--fail-at-end");
                    }

                    if (FailFast)
                    {
                        commandLine.Add("--fail-fast");
                    }

                    if (FailNever)
                    {
                        commandLine.Add("--fail-never");
                    }


                    // Each optional text setting is expanded only when non-blank, so blank
                    // settings are never expanded and never produce an empty option value.
                    if (!string.IsNullOrWhiteSpace(GlobalSettings))
                    {
                        var expandedGlobalSettings = context.ExpandSafeString(GlobalSettings, nameof(GlobalSettings));
                        commandLine.AddWithValue("--global-settings", expandedGlobalSettings);
                    }

                    if (!string.IsNullOrWhiteSpace(GlobalToolchains))
                    {
                        var expandedGlobalToolchains = context.ExpandSafeString(GlobalToolchains, nameof(GlobalToolchains));
                        commandLine.AddWithValue("--global-toolchains", expandedGlobalToolchains);
                    }


                    if (LegacyLocalRepository)
                    {
                        commandLine.Add("--legacy-local-repository");
                    }

                    if (NonRecursive)
                    {
                        commandLine.Add("--non-recursive");
                    }

                    // The same goto pattern as the checksum switch: the two update modes add one
                    // flag each and then continue into the Default block.
                    switch (SnapshotsUpdate)
                    {
                        case MavenUpdateSnapshots.NoSnapshotsUpdate:
                            // The flag text here is the one Maven receives, whatever the property
                            // Description says.
                            commandLine.Add("--no-snapshot-updates");
                            goto case MavenUpdateSnapshots.Default;
                        
                        case MavenUpdateSnapshots.UpdateSnapshots:
                            commandLine.Add("--update-snapshots");
                            goto case MavenUpdateSnapshots.Default;
                        
                        case MavenUpdateSnapshots.Default:

                            if (Offline)
                            {
                                commandLine.Add("--offline");
                            }

                            if (!string.IsNullOrWhiteSpace(ActiveProfiles))
                            {
                                var expandedActiveProfiles = context.ExpandSafeString(ActiveProfiles, nameof(ActiveProfiles));
                                commandLine.AddWithValue("--activate-profiles", expandedActiveProfiles);
                            }

                            if (!string.IsNullOrWhiteSpace(Projects))
                            {
                                var expandedProjects = context.ExpandSafeString(Projects, nameof(Projects));
                                commandLine.AddWithValue("--projects", expandedProjects);
                            }

                            if (!string.IsNullOrWhiteSpace(ResumeFrom))
                            {
                                var expandedResumeFrom = context.ExpandSafeString(ResumeFrom, nameof(ResumeFrom));
                                commandLine.AddWithValue("--resume-from", expandedResumeFrom);
                            }

                            if (!string.IsNullOrWhiteSpace(SettingsPath))
                            {
                                var expandedSettingsPath = context.ExpandSafeString(SettingsPath, nameof(SettingsPath));
                                commandLine.AddWithValue("--settings", expandedSettingsPath);
                            }

                            if (!string.IsNullOrWhiteSpace(ThreadCount))
                            {
                                var expandedThreadCount = context.ExpandSafeString(ThreadCount, nameof(ThreadCount));
                                commandLine.AddWithValue("--threads", expandedThreadCount);
                            }

                            if (!string.IsNullOrWhiteSpace(ToolChains))
                            {
                                var expandedToolchains = context.ExpandSafeString(ToolChains, nameof(ToolChains));
                                commandLine.AddWithValue("--toolchains", expandedToolchains);
                            }

                            // The innermost switch: Debug and Quiet add their flag and then
                            // continue into the Normal block, which emits the system properties
                            // last.
                            switch (LogLevel)
                            {
                                case MavenLoggingLevel.Debug:
                                    commandLine.Add("--debug");
                                    goto case MavenLoggingLevel.Normal;
                                
                                case MavenLoggingLevel.Quiet:
                                    commandLine.Add("--quiet");
                                    goto case MavenLoggingLevel.Normal;
                                
                                case MavenLoggingLevel.Normal:

                                    // Null or empty arrays skip expansion. ExpandSafeStrings
                                    // expands the lines, and each result is then parsed
                                    // separately.
                                    if (SystemProperties != null && SystemProperties.Any())
                                    {
                                        var expandedSystemProperties = context.ExpandSafeStrings(SystemProperties, nameof(SystemProperties));

                                        foreach (var expandedSystemProperty in expandedSystemProperties)
                                        {
                                            if (string.IsNullOrWhiteSpace(expandedSystemProperty))
                                            {
                                                continue;
                                            }

                                            // The split is limited to two parts, so only the first
                                            // '=' separates name from value. For example,
                                            // "opts=a=b" gives the name "opts" and the value
                                            // "a=b".
                                            var split = expandedSystemProperty.Split(new[] { '=' }, 2);

                                            // A line like "=value" has a blank name and is dropped
                                            // rather than producing a bare -D.
                                            if (string.IsNullOrWhiteSpace(split[0]))
                                            {
                                                continue;
                                            }

                                            // Name and value are trimmed. A non-blank value is
                                            // joined with '=' and wrapped in double quotes, so " x
                                            // = 1 " becomes -Dx with the quoted value 1. A line
                                            // like "x" or "x=" yields just -Dx.
                                            if ((split.Length > 1) && !string.IsNullOrWhiteSpace(split[1]))
                                            {
                                                commandLine.AddWithValue($"-D{split[0].Trim()}", split[1].Trim(), "=", QuoteType.DoubleQuotes);
                                            }
                                            else
                                            {
                                                commandLine.Add($"-D{split[0].Trim()}");
                                            }
                                        }
                                    }

                                    break;

                                default:
                                    // Reached only for a LogLevel value that is not one of the
                                    // three named members, for example an out-of-range integer
                                    // read back from stored data.
                                    throw new ArgumentOutOfRangeException();
                            }

                            break;

                        default:
                            // Reached only for a SnapshotsUpdate value outside its three named
                            // members.
                            throw new ArgumentOutOfRangeException();
                    }

                    break;

                default:
                    // Reached only for a Checksums value outside its three named members. This
                    // switch wraps every option after --builder, so the throw comes before any of
                    // them is added.
                    throw new ArgumentOutOfRangeException();
            }
            
            return commandLine;
        }

        /// <summary>
        /// Problems are reported by throwing ValidationException, or by whatever ExpressionUtils
        /// raises, rather than by returning false. The first failing field stops the checks.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            // Checked before the expression validation below, so a blank folder gets the plain
            // "required" message.
            if (string.IsNullOrWhiteSpace(ProjectFolder))
            {
                throw new ValidationException("Project Folder is required");
            }

            // Unlike the optional paths below, ProjectFolder is validated with two explicit flag
            // arguments, false and true.
            ExpressionUtils.ValidateExpressionPathField(ProjectFolder, "Project Folder", false, true);

            // Optional paths are validated only when non-blank, matching GetCommandLine, which
            // also omits them when blank.
            if (!string.IsNullOrWhiteSpace(GlobalSettings))
            {
                ExpressionUtils.ValidateExpressionPathField(GlobalSettings, "Global Settings Path");
            }

            if (!string.IsNullOrWhiteSpace(SettingsPath))
            {
                ExpressionUtils.ValidateExpressionPathField(SettingsPath, "Settings Path");
            }

            if (!string.IsNullOrWhiteSpace(GlobalToolchains))
            {
                ExpressionUtils.ValidateExpressionPathField(GlobalToolchains, "Global Tool Chains Path");
            }

            if (!string.IsNullOrWhiteSpace(ToolChains))
            {
                ExpressionUtils.ValidateExpressionPathField(ToolChains, "User Tool Chains Path");
            }

            // Reached only after every field check above has passed; the base class's result
            // becomes the method's result.
            return base.Validate(context);
        }
    }
}
