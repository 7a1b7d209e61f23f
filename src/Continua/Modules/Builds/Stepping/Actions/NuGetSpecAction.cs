/*
 * Runs NuGet's spec command as a build step. PackageName controls both the command line and the
 * working directory: if it resolves to an existing file, GetWorkingDirectory returns that file's
 * folder and GetCommandLine leaves the name off. Otherwise the name is passed as an argument, and
 * OutputDirectory, created if missing, becomes the working directory. HandleProcessOutput and
 * OnInterpretResult share the success field, so text on the error stream, not the exit code,
 * decides the step's result.
 */
using System.IO;
using System.Runtime.Serialization;
using Continua.Common.Stepping;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Stepping;
using System;
using Continua.Properties.PlugIns;
using System.Collections.Generic;
using Continua.Properties;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [PlugInGroupOrderAttribute(Group.Environment, 1)]
    [PlugIn(Category = "NuGet",
        Name = "NuGet Spec",
        DefaultInstanceName = "NuGet Spec [${PackageName}]",
        HelpUrlKey = "NuGetSpecActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [DataContract]
    public class NuGetSpecAction : BuildExecuteAction
    {
        [PlugInProperty(
            Group = Group.Settings,
            Name = "Package Name / Project File",
            IsRequired = true,
            Type = PlugInPropertyType.String,
            Expandable = true,
            Description = "Nuspec file name.",
            PlaceHolderText = "myapp.nuspec")]
        [DataMember(Order = 1)]
        public string PackageName { get; set; }

        /// <summary>
        /// Used only when PackageName does not resolve to an existing file; GetWorkingDirectory
        /// creates this folder if it is absent.
        /// </summary>
        [PlugInProperty(
            Group = Group.Settings,
            Name = "Output Directory",
            Description = "Ignored with project file",
            PlaceHolderText = @"$Workspace$\nuget",
            IsRequired = true,
            Type = PlugInPropertyType.String,
            Expandable = true)]
        [DataMember(Order = 2)]
        public string OutputDirectory { get; set; }

        /// <summary>
        /// Expanded and anchored like PackageName; -Assembly is added only when that result is
        /// non-empty.
        /// </summary>
        [PlugInProperty(
            Group = Group.Options,
            Name = "Assembly",
            Validation = PluginValidationType.File,
            Type = PlugInPropertyType.String,
            Expandable = true,
            Description = "Assembly to use for metadata.",
            PlaceHolderText = @"$Srouce.YourRepo$\src\MyAssembly.dll")]
        [DataMember(Order = 3)]
        public string Assembly { get; set; }

        [PlugInProperty(
            Group = Group.Options,
            Name = "Overwrite",
            Validation = PluginValidationType.File,
            Type = PlugInPropertyType.Bool)]
        [DataMember(Order = 4)]
        public bool Overwrite { get; set; }

        /// <summary>
        /// Only expanded, not anchored, before being passed as -ConfigFile, so a relative value
        /// stays relative.
        /// </summary>
        [PlugInProperty(
            Group = Group.Options,
            Name = "Configuration File",
            Validation = PluginValidationType.File,
            Type = PlugInPropertyType.String,
            Description = @"Specifies the user specific configuration file. If omitted, %appdata%\NuGet\nuget.config is used as the user specific configuration file.",
            PlaceHolderText = @"C:\Program Files\MyApp\nuget.config")]
        [DataMember(Order = 5)]
        public string ConfigFile { get; set; }

        [PlugInProperty(
            Group = Group.Environment,
            Name = "Environment Variables",
            Description = "Specify name=value per line",
            PlaceHolderText = "variable_name=variable_value",
            Expandable = true,
            FullWidth = true,
            Size = 12,
            MaxLength = 10240,
            Type = PlugInPropertyType.LargeText)]
        [DataMember(Order = 6)]
        public string[] EnvironmentVariables { get; set; }

        protected override string[] GetEnvironmentVars()
        {
            return EnvironmentVariables;
        }

        /// <summary>
        /// In the non-file branch this method creates OutputDirectory on disk, so calling it
        /// changes the file system.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var diskPackageName = context.ExpandQueries(PackageName);
            var packageName = context.AnchorPathToWorkspace(diskPackageName);

            var workingDirectory = "";
            // File.Exists is false for folders and for missing paths, so a PackageName naming a
            // folder takes the OutputDirectory branch.
            if (File.Exists(packageName))
            {
                // given a project file as $PackageName$, default workingdir to the directory containing that project.
                try
                {
                    workingDirectory = Path.GetDirectoryName(packageName);
                }
                catch (Exception ex)
                {
                    throw new SteppingException(
                        string.Format("An error occurred while getting working directory from the package name '{0}'. Details: {1}", packageName, ex.Message), ex);
                }
            }
            else
            {
                var diskOutputDirectory = context.ExpandQueries(OutputDirectory);
                var outputDirectory = context.AnchorPathToWorkspace(diskOutputDirectory);
                try
                {
                    // Directory.CreateDirectory also creates missing parent folders; a failure
                    // here is rethrown as an Exception that names the resolved path.
                    if (!Directory.Exists(outputDirectory))
                        Directory.CreateDirectory(outputDirectory);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format(
                        "An error occurred while creating output working directory '{0}'. Details: {1}", outputDirectory, ex.Message), ex);
                }
                workingDirectory = outputDirectory;
            }

            return workingDirectory;
        }

        /// <summary>
        /// Produces "spec", then the package path if it is not an existing file, then -Assembly,
        /// -Force, -NonInteractive and -ConfigFile in that order. For example, PackageName
        /// resolving to C:\ws\myapp, which is not an existing file, with Overwrite set, an Assembly
        /// that resolves to empty and no ConfigFile, gives spec, C:\ws\myapp with single quoting,
        /// -Force and -NonInteractive.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var arguments = new ProcessArguments();
            var diskPackage = context.ExpandQueries(PackageName);
            var package = context.AnchorPathToWorkspace(diskPackage);
            var diskAssembly = context.ExpandQueries(Assembly);
            var assembly = context.AnchorPathToWorkspace(diskAssembly);
            var configFile = context.ExpandQueries(ConfigFile);

            arguments.Add("spec");

            // Uses the same File.Exists test as GetWorkingDirectory, which returns that file's
            // folder whenever the name is left off here.
            if (!File.Exists(package))
                arguments.Add(package, QuoteType.Single);

            if (!string.IsNullOrEmpty(assembly))
                arguments.AddWithValue("-Assembly", assembly, QuoteType.Single);

            if (Overwrite)
                arguments.Add("-Force");

            arguments.Add("-NonInteractive");

            if (!string.IsNullOrEmpty(configFile))
                arguments.AddWithValue("-ConfigFile", configFile, QuoteType.Single);

            return arguments;
        }

        /// <summary>
        /// Starts true and only moves to false, on the first non-empty chunk from the error stream;
        /// no code here sets it back to true, so it reflects all output this instance has handled.
        /// </summary>
        private Boolean success = true;
        protected override string HandleProcessOutput(IBuildSteppingContext context, string processOutput, bool isErrorStream = false)
        {
            // The base handler runs first and its result is returned unchanged; this override only
            // records whether error output appeared.
            var processed = base.HandleProcessOutput(context, processOutput, isErrorStream);

            if (isErrorStream && !string.IsNullOrEmpty(processOutput))
                success = false;
            return processed;
        }

        /// <summary>
        /// The exit code is ignored: a zero exit with any error-stream text fails, and a non-zero
        /// exit with no error text succeeds.
        /// </summary>
        protected override bool OnInterpretResult(IBuildSteppingContext context, int exitCode)
        {
            return success;
        }

        /// <summary>
        /// One collector finds NuGet.exe by searching %PATH%; its name "NuGet.Default" matches
        /// PropertyCollectorPattern.
        /// </summary>
        public override IEnumerable<PropertyCollector> GetDefaultCollectors()
        {
            return new PropertyCollector[] {
                    new PropertyCollector(new System.Guid("{DE89360D-131D-412D-9ACE-1CE8580CFB56}"), "NuGet.Default", "Default property collector for NuGet.",
                    new PathFinderPlugIn() { Executable="NuGet.exe", PropertyName="Path", SearchPaths = new string[] {@"%PATH%" } })
            };
        }

        /// <summary>
        /// Matches any collector name that begins with "NuGet".
        /// </summary>
        public override string PropertyCollectorPattern { get { return(@"^NuGet.*"); } }
    }
}
