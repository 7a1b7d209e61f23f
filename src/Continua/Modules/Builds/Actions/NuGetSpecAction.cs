using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// NuGet Spec Action
    /// </summary>
    /// <remarks>
    /// Interrogates a file or directory to find metadata describing a
    /// NuGet package, and creates a NuSpec file to be used by the NuGet Pack command.
    /// </remarks>
    [DataContract]
    [PlugIn("Package Managers", "NuGet Spec", DefaultInstanceName = "NuGet Spec [${PackageName}]", HelpUrlKey = "NuGetSpecActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    public class NuGetSpecAction : NuGetActionBase
    {
        /// <summary>
        /// Legacy value, used as the working directory when none has been set.
        /// </summary>
        [DataMember]
        public string PackageName { get; set; }

        /// <summary>
        /// Legacy value, used as the working directory when neither it nor the package name has been set.
        /// </summary>
        [DataMember]
        public string OutputDirectory { get; set; }

        private string _workingDirectory;

        /// <summary>
        /// Gets or sets the directory to run the command line in.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Working Directory", Order = 1, IsRequired = true, Type = PlugInPropertyType.Text, Expandable = true, Description = "The directory to run the command line in. This should contain a convention-based folder structure or a Visual Studio project file (.csproj, .vbproj, .fsproj) to describe the package contents. If the directory is empty, then a .nuspec file with default values will be created.")]
        public string WorkingDirectory
        {
            get
            {
                // Only a null field falls back to the legacy values; an empty string that was set
                // on purpose is returned unchanged.
                if (_workingDirectory == null)
                {
                    // The result is cached, so later changes to PackageName or OutputDirectory no
                    // longer affect this property.
                    _workingDirectory = GetLegacyWorkingDirectory();
                }

                return _workingDirectory;
            }
            set
            {
                _workingDirectory = value;
            }
        }

        /// <summary>
        /// Optional path to an assembly to use for metadata
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Assembly Path", Order = 2, Type = PlugInPropertyType.Text, Expandable = true, Description = @"Path to an assembly to use for metadata. [-AssemblyPath]", PlaceHolderText = "$Source.YourRepo$\\src\\MyAssembly.dll")]
        public string Assembly { get; set; }

        /// <summary>
        /// The PackageId to be saved in the .nuspec file.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Package Id", Order = 2, Group="Settings", Type = PlugInPropertyType.Text, Expandable = true, Description = "Optional package identifier to save in the .nuspec file.")]
        public string PackageId { get; set; }

        /// <summary>
        /// Should any existing .nuspec file be overwritten.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Overwrite any existing .nuspec file. [-Force]", Order = 3, Group="Settings", Type = PlugInPropertyType.Boolean)]
        public bool Overwrite { get; set; }

        /// <summary>
        /// PackageName wins over OutputDirectory; null is returned when both are blank, so the
        /// getter tries again on the next read.
        /// </summary>
        private string GetLegacyWorkingDirectory()
        {
            if (!String.IsNullOrWhiteSpace(this.PackageName))
            {
                return this.PackageName;
            }
            return String.IsNullOrWhiteSpace(this.OutputDirectory) ? null : this.OutputDirectory;
        }
        
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var workingDirectory = context.ExpandSafeString(this.WorkingDirectory, "Working Directory");
            if (String.IsNullOrWhiteSpace(workingDirectory))
            {
                // With no working directory after expansion, the base class decides where to run.
                return base.GetWorkingDirectory(context);
            }

            var path = context.AnchorPathToWorkspace(workingDirectory);

            // A path to an existing file such as a project file runs the command in that file's
            // folder.
            if (File.Exists(path))
            {
                // If its a file, we need to return the folder only
                
                string directoryName = string.Empty;
                try
                {
                    directoryName = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(path);
                }
                catch (Exception ex)
                {
                    throw new SteppingException($"An error occurred while getting working directory from file '{path}'. Details: {ex.Message}", ex);
                }

                return directoryName;
            }

            // Otherwise, use the path as typed, ensuring that the directory exists
            try
            {
                // A missing directory is created so NuGet can write the .nuspec file there; an
                // empty directory yields a default spec.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                // Throws a plain Exception, unlike the file branch above, which throws a
                // SteppingException.
                throw new Exception($"An error occurred while creating working directory '{path}'. Details: {ex.Message}", ex);
            }

            return path;
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments args = new ProcessArguments();
            args.Add("spec");

            var packageId = context.ExpandSafeString(this.PackageId, "Package Id");
            if (!string.IsNullOrWhiteSpace(packageId))
            {
                // The package id is a positional argument and must come straight after "spec",
                // before any switches.
                args.Add(packageId, QuoteType.Arg);
            }

            AddGlobalCommandLineArguments(context, args);

            // -AssemblyPath
            var assemblyPath = context.ExpandSafeString(this.Assembly, "Assembly Path");
            if (!string.IsNullOrWhiteSpace(assemblyPath))
            {
                var path = context.AnchorPathToWorkspace(assemblyPath);
                args.AddWithValue("-AssemblyPath", path, QuoteType.Arg);

            }

            // -Overwrite
            if (this.Overwrite)
            {
                // The Overwrite setting maps to NuGet's -Force switch for this command.
                args.Add("-Force");
            }

            return args;
        }

        public override bool Validate(IExpansionContext context)
        {
            // Reads through the getter, so legacy values are enough to pass this check.
            if (string.IsNullOrWhiteSpace(this.WorkingDirectory))
            {
                throw new ValidationException("Working Directory is required");
            }

            ExpressionUtils.ValidateExpressionPathField(this.WorkingDirectory, "Working Directory");

            if (!string.IsNullOrWhiteSpace(this.Assembly))
            {
                ExpressionUtils.ValidateExpressionPathField(this.Assembly, "Assembly Path");
            }

            return base.Validate(context);
        }
    }
}
