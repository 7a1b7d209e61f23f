/*
 * Runs a NuGet "restore" as a build step and decides pass or fail from what NuGet writes to its
 * error stream. GetCommandLine expands each setting against the build context and builds the
 * argument list. The argument order is the restore target first, then options, then
 * -NonInteractive last. GetEnvironmentVars and GetWorkingDirectory supply the process environment
 * and start folder. HandleProcessOutput clears the shared success flag when error-stream text
 * arrives, and OnInterpretResult returns that flag instead of the exit code. GetDefaultCollectors
 * searches PATH for NuGet.exe, and PropertyCollectorPattern limits the collector choices to NuGet
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Common;
using Continua.Properties;
using Continua.Properties.PlugIns;
using Continua.Properties.PropertyCollectors;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Shared.Utils;
using System.IO;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [DataContract]
    [PlugIn("NuGet", "NuGet Restore", DefaultInstanceName = "NuGet Restore [${File}]", HelpUrlKey = "NuGetRestoreActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [PlugInGroupOrder("Options", 1)]
    [PlugInGroupOrder("Environment", 2)]
    public class NuGetRestoreAction : BuildExecuteAction
    {
        /// <summary>
        /// Starts true and is only ever set false, by HandleProcessOutput, when the error stream
        /// carries text; OnInterpretResult returns it as the step result.
        /// </summary>
        private bool success = true;
        
        /// <summary>
        /// Expanded and anchored to the workspace in GetCommandLine; a path ending in ".sln"
        /// changes which config-file and directory options get emitted.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Settings", "Packages.config or Solution File", IsRequired = true, Type = PlugInPropertyType.Text, Expandable = true, Description = "The path and file name to the solution or packages.config file", PlaceHolderText = "$Source.YourRepo$\\project\\solution.sln")]
        public string File { get; set; }

        /// <summary>
        /// Expanded and passed as one -Source value with its semicolons intact; omitted when the
        /// expansion is empty.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Options", "Sources", Validation = PluginValidationType.Optional, Type = PlugInPropertyType.Text, Expandable = true, Description = "An optional list of packages sources to use for the install. Separate sources with a semicolon.", PlaceHolderText = "source_a;source_b;source_c")]
        public string Sources { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Options", "Use Cache", Description = "Use the machine cache as the first package source.", Validation = PluginValidationType.Optional, Type = PlugInPropertyType.Boolean, Default = "true", Group = "Options")]
        public bool UseCache { get; set; }

        /// <summary>
        /// An explicit value is used as given after expansion; when empty, GetCommandLine searches
        /// for a nuget.config beside the .sln or in SolutionDirectory.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Options", "Configuration File", Validation = PluginValidationType.Optional, Type = PlugInPropertyType.Text, Description = "User specific configuration file. If omitted, and a .sln file is specified in the name field, look in the .sln directory for nuget.config. Otherwise %appdata%\\NuGet\\nuget.config is used. ", PlaceHolderText = "C:\\Program Files\\MyApp\\nuget.config")]
        public string ConfigFile { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Options", "Require Consent", Description = "Checks if package restore consent is granted before restoring a package.", Validation = PluginValidationType.Optional, Type = PlugInPropertyType.Boolean, Default = "false", Group = "Options")]
        public bool RequireConsent { get; set; }

        /// <summary>
        /// Wins over SolutionDirectory both for the -PackagesDirectory option and for choosing the
        /// working directory.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Settings", "Packages Directory", IsRequired = false, Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = "C:\\Program Files\\MyApp", Group = "Options")]
        public string PackagesDirectory { get; set; }

        [DataMember(Order = 7)]
        [PlugInProperty("Settings", "Solution Directory", IsRequired = false, Type = PlugInPropertyType.Text, Expandable = true, Description = "Specify the solution directory.  Not valid when restoring packages for a solution.", PlaceHolderText = "C:\\Program Files\\MyApp", Group = "Options")]
        public string SolutionDirectory { get; set; }

        [DataMember(Order = 8)]
        [PlugInProperty("Options", "Enable Parallel Processing", Validation = PluginValidationType.Optional, Type = PlugInPropertyType.Boolean, Default = "true", Group = "Options")]
        public bool EnableParallelProcessing { get; set; }

        [DataMember(Order = 9)]
        [PlugInProperty("Options", "Enable Package Restore", Description = "Sets the EnableNuGetPackageRestore environment variable.", Validation = PluginValidationType.Optional, Type = PlugInPropertyType.Boolean, Default = "true", Group = "Options")]
        public bool EnablePackageRestore { get; set; }

        [DataMember(Order = 10)]
        [PlugInProperty("Environment", "Environment Variables", Description = "Specify name=value per line.", PlaceHolderText = "variable_name=variable_value", Expandable = true, FullWidth = true, Size = 12, MaxLength = 10240, Type = PlugInPropertyType.MultiLineText, Group = "Environment")]
        public string[] EnvironmentVariables { get; set; }

        /// <summary>
        /// When EnablePackageRestore is on, the flag variable is put first and exact duplicate
        /// lines are removed. For example {"A=1","EnableNuGetPackageRestore=true"} becomes
        /// {"EnableNuGetPackageRestore=true","A=1"}. Distinct compares whole strings, so a user
        /// line with a different value for the same name is kept as well. When the option is off,
        /// the user's lines are returned unchanged.
        /// </summary>
        protected override string[] GetEnvironmentVars()
        {
            string[] ret;
            if(EnablePackageRestore)
            {
                var restoreVar = new[] { "EnableNuGetPackageRestore=true" };
                var list = restoreVar.Concat(EnvironmentVariables).ToList();
                ret = list.Distinct().ToArray();
            }
            else
            {
                ret = EnvironmentVariables;
            }

            return ret;
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();
            // This expanded, workspace-anchored path is the one the ".sln" checks below test, not
            // the raw File text.
            var fileToInstall = context.AnchorPathToWorkspace(context.ExpandQueries(File, false));
            // Null unless SolutionDirectory has non-whitespace text; it feeds both the
            // nuget.config lookup and -SolutionDirectory.
            var solutionDir = string.IsNullOrWhiteSpace(SolutionDirectory) ? null : context.AnchorPathToWorkspace(context.ExpandQueries(SolutionDirectory, false));


            args.Add(@"restore");
            args.Add(fileToInstall);
            
            var sourcesValue = context.ExpandQueries(Sources, false);
            if (!string.IsNullOrEmpty(sourcesValue))
                args.AddWithValue(@"-Source", sourcesValue);

            if(!UseCache)
                args.Add(@"-NoCache");

            var configFilePathValue = context.ExpandQueries(ConfigFile, false);

            // Priority for -ConfigFile: explicit ConfigFile first, then nuget.config in the .sln's
            // folder, then nuget.config in SolutionDirectory for non-.sln targets. A candidate
            // file is only passed if it exists when the command line is built. E.g. File
            // "src\app.sln", with no ConfigFile and src\nuget.config present, yields -ConfigFile
            // pointing at that src\nuget.config.
            if(!string.IsNullOrEmpty(configFilePathValue))
                args.AddWithValue(@"-ConfigFile", configFilePathValue);
            else if(!string.IsNullOrEmpty(fileToInstall) && fileToInstall.EndsWith(".sln"))
            {
                var dir = Path.GetDirectoryName(fileToInstall);

                var configFileLocation = PathUtilities.Combine(dir, "nuget.config");

                if(System.IO.File.Exists(configFileLocation))
                    args.AddWithValue(@"-ConfigFile", configFileLocation);

            }else if(string.IsNullOrEmpty(fileToInstall) || !fileToInstall.EndsWith(".sln")){
                // if specifying a packages.config file or nothing at all...include any nuget.config in SolutionDirectory

                if (!string.IsNullOrWhiteSpace(SolutionDirectory))
                {
                    var configFileLocation = PathUtilities.Combine(solutionDir, "nuget.config");

                    if(System.IO.File.Exists(configFileLocation))
                        args.AddWithValue(@"-ConfigFile", configFileLocation);
                }
            }

            if (RequireConsent)
                args.Add(@"-RequireConsent");

            // The test reads the raw property before expansion. -SolutionDirectory is only emitted
            // when no packages directory is set and the target is not a .sln.
            if (!string.IsNullOrEmpty(PackagesDirectory))
            {
                var dirPath = context.AnchorPathToWorkspace(context.ExpandQueries(PackagesDirectory, false));
                args.AddWithValue(@"-PackagesDirectory", dirPath);
            }else if(!fileToInstall.EndsWith(".sln")){
                if(!string.IsNullOrEmpty(SolutionDirectory))
                    args.AddWithValue(@"-SolutionDirectory", solutionDir);
            }

            if (!EnableParallelProcessing)
                args.Add(@"-DisableParallelProcessing");

            // Always appended so NuGet never stops to prompt for input during an unattended build.
            args.Add("-NonInteractive");

            return args;
        }

        protected override string HandleProcessOutput(IBuildSteppingContext context, string processOutput, bool isErrorStream = false)
        {
            // The base result is returned unchanged; this override only records whether any error
            // text was seen.
            var ret = base.HandleProcessOutput(context, processOutput, isErrorStream);

            //Need to detect errors from std error stream here, not when checking exit codes
            //Nuget returns exit code of zero if there is an error
            //nuget logs "error NUXXX: Error message here" if there is an error or failure on the restore
            if(isErrorStream && !string.IsNullOrEmpty(processOutput))
                success = false;

            return ret;
        }

        /// <summary>
        /// exitCode is ignored; the result depends only on whether HandleProcessOutput saw
        /// error-stream output during the run.
        /// </summary>
        protected override bool OnInterpretResult(IBuildSteppingContext context, int exitCode)
        {            
            return success;
        }

        public override IEnumerable<PropertyCollector> GetDefaultCollectors()
        {
            // Looks for NuGet.exe in the PATH directories and publishes it as the Path property of
            // a collector named NuGet.Default, run on download or on demand.
            var path = new PathFinderPlugIn()
            {
                Executable = @"NuGet.exe",
                PropertyName = "Path",
                SearchPaths = new[]{ "%PATH%" }
            };
            var nugetCollector = new PropertyCollector(new Guid("{DE89360D-131D-412D-9ACE-1CE8580CFB56}"), "NuGet.Default", "Default property collector for NuGet.", path, PropertyCollectorRunOn.OnDownloadOrDemand);
            return new[]{nugetCollector};
        }

        public override string PropertyCollectorPattern
        {
            // Pattern anchored at the start, so only collector names beginning with "NuGet", such
            // as "NuGet.Default", match.
            get { return "^NuGet.*"; }
        }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // PackagesDirectory is chosen when its expansion is non-empty, otherwise
            // SolutionDirectory. The chosen raw value is then expanded again and anchored to the
            // workspace.
            var dir = !string.IsNullOrEmpty(context.ExpandQueries(PackagesDirectory, false)) ? PackagesDirectory : SolutionDirectory;
            return context.AnchorPathToWorkspace(context.ExpandQueries(dir, false));
        }
    }
}
