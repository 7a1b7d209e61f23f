/*
 * Builds the argument list for a dotnet add step in one of three shapes, chosen by AddType: `sln
 * [solution] add projects...`, `add [project] reference [--framework] references...`, or `add
 * [project] package name` with optional version, framework, no-restore, source and
 * package-directory switches. Each user value is expanded through the stepping context, and blank
 * results are dropped. Paths are anchored to the workspace and always quoted. Every branch calls
 * AddAdditionalArguments just before returning, so extra arguments come last. Validate checks the
 * raw path expressions for the selected add type and then defers to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Plug-in action whose editor shows or hides each setting according to AddType through the
    /// VisibilityRule attributes. The default instance name combines the expanded Solution and
    /// Project values.
    /// </summary>
    [DataContract]
    [PlugIn("File Operations", "DotNet Add", DefaultInstanceName = "DotNet Add [${Solution}${Project}]", 
        HelpUrlKey = "DotNetAddActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 1), PlugInGroupOrder("Options", 2), PlugInGroupOrder("Environment", 3)]
    public sealed class DotNetAddAction : DotNetActionBase
    {
        #region PlugIn Properties
        /// <summary>
        /// Selects both the command shape that GetCommandLine builds and which of the settings
        /// below are shown. The selectable options are taken from the enum values.
        /// </summary>
        [DataMember(Order = 1), PlugInProperty("Settings", "What To Add", Order = 1, Type = PlugInPropertyType.Selection,
                ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public DotNetAddType AddType { get; set; }
        
        /// <summary>
        /// Shown only for package and reference adds. When it expands to blank, no path argument is
        /// written and dotnet is left to locate the project itself.
        /// </summary>
        [PlugInProperty("Settings", "Project Path", Order = 2, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, UseFileSpecs = true, FileSpecs = ".*proj",
            IsRequired = false, Expandable = true, Description = "Path to project file or folder to modify. If a folder is specified, the folder will be searched for a file that has a file extension that ends in `proj`. Defaults to the workspace folder.",
            PlaceHolderText = "$Workspace$\\project.csproj"), VisibilityRule(nameof(AddType), PlugInRuleOperator.In, "PackageToProject,ReferenceToProject")]
        public override string Project { get; set; }
        
        [DataMember(Order = 3), PlugInProperty("Settings", "Solution Path", Order = 3, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text,
            IsRequired = false, UseFileSpecs = true, FileSpecs = "slnx?", Expandable = true, Description = "Path to solution file to modify. If a folder is specified, the folder will be searched for a file that has a file extension `sln` or `slnx`. If there are multiple solution files in the folder, one must be specified. Defaults to the workspace folder.",
            PlaceHolderText = "$Workspace$\\solution.sln"), VisibilityRule(nameof(AddType), PlugInRuleOperator.EqualTo, nameof(DotNetAddType.ProjectToSolution))]
        public string Solution { get; set; }
        
        /// <summary>
        /// Each line may be a pattern. GetCommandLine resolves the lines to concrete files with
        /// FileMatcher, so one line can add several projects.
        /// </summary>
        [DataMember(Order = 4), PlugInProperty("Settings", "Project Paths", Order = 4, Validation = PluginValidationType.None, Type = PlugInPropertyType.Memo, 
            UseFileSpecs = true, FileSpecs = ".*proj", IsRequired = true, Expandable = true, Patternable = true, Description = "Paths to project files to add to solution.",
            PlaceHolderText = "$Workspace$\\project.csproj"), VisibilityRule(nameof(AddType), PlugInRuleOperator.EqualTo, nameof(DotNetAddType.ProjectToSolution))]
        public string[] ProjectPaths { get; set; }
        
        [DataMember(Order = 5), PlugInProperty("Settings", "Target Framework", Order = 5, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text,
            IsRequired = false, Description = "Adds references only when targeting a specific framework. [--framework]", Expandable = true), VisibilityRule(nameof(AddType), PlugInRuleOperator.In, "PackageToProject,ReferenceToProject")]
        public string Framework { get; set; }
        
        /// <summary>
        /// Each non-blank line becomes one anchored, quoted argument after `reference`. Unlike
        /// ProjectPaths, these lines are not expanded through FileMatcher.
        /// </summary>
        [DataMember(Order = 6), PlugInProperty("Settings", "Project References", Order = 6, Validation = PluginValidationType.None, Type = PlugInPropertyType.Memo, 
            IsRequired = true, Expandable = true, Description = "One or more project references to add."), 
         VisibilityRule(nameof(AddType), PlugInRuleOperator.EqualTo, nameof(DotNetAddType.ReferenceToProject))]
        public string[] ProjectReferences { get; set; }
        
        [DataMember(Order = 7), PlugInProperty("Settings", "Package Name", Order = 7, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, 
            IsRequired = true, Expandable = true, Description = "The name of the package reference to add."), 
         VisibilityRule(nameof(AddType), PlugInRuleOperator.EqualTo, nameof(DotNetAddType.PackageToProject))]
        public string PackageName { get; set; }
        
        [DataMember(Order = 8), PlugInProperty("Settings", "Package Version", Group = "Settings", Order = 8, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, IsRequired = false, 
            Expandable = true, Description = "The version of the package to add. [--version]", PlaceHolderText = "Release"),
         VisibilityRule(nameof(AddType), PlugInRuleOperator.EqualTo, nameof(DotNetAddType.PackageToProject))]
        public string Version { get; set; }
        
        [DataMember(Order = 9), PlugInProperty("Settings", "Package Source", Group = "Settings", Order = 9, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, 
            IsRequired = false, Expandable = true, Description = "The NuGet package source to use during the restore operation. [--source]"),
         VisibilityRule(nameof(AddType), PlugInRuleOperator.EqualTo, nameof(DotNetAddType.PackageToProject))]
        public string PackageSource { get; set; }
        
        /// <summary>
        /// Anchored to the workspace before use, and validated as a directory expression when set.
        /// </summary>
        [DataMember(Order = 10), PlugInProperty("Options", "Package Directory", Group = "Settings", Order = 10, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, 
            IsRequired = false, Expandable = true, Description = "Directory to restore the package to. [--package-directory]"),
         VisibilityRule(nameof(AddType), PlugInRuleOperator.EqualTo, nameof(DotNetAddType.PackageToProject))]
        public string PackageDirectory { get; set; }
        
        /// <summary>
        /// A plain flag: when true, `--no-restore` is written with no value.
        /// </summary>
        [DataMember(Order = 11), PlugInProperty("Settings", "Skip restore preview and compatibility check. [--no-restore]", Group = "Settings", Order = 11, Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, 
            IsRequired = false, Expandable = true),
         VisibilityRule(nameof(AddType), PlugInRuleOperator.EqualTo, nameof(DotNetAddType.PackageToProject))]
        public bool NoRestore { get; set; }
        #endregion

        public override MSBuildVerbosity LoggingVerbosity { get; set; }

        /// <summary>
        /// For example, PackageToProject with Project `src\app.csproj`, PackageName
        /// `Newtonsoft.Json` and Version `13.0.1` yields `add`, the anchored project path,
        /// `package`, the package name and `--version 13.0.1`, each value quoted, followed by any
        /// additional arguments.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();

            // The solution branch is handled first and always returns, so the code after it serves
            // only the reference and package types.
            if (this.AddType == DotNetAddType.ProjectToSolution)
            {
                args.Add("sln");

                // optional path to solution (or directory)
                string pathToSolution = context.ExpandSafeString(this.Solution, nameof(this.Solution));
                // A blank solution path is omitted entirely rather than passed as an empty quoted
                // argument.
                if (!string.IsNullOrWhiteSpace(pathToSolution))
                {
                    string pathToSolutionAdjusted = context.AnchorPathToWorkspace(pathToSolution.Trim());
                    args.Add(pathToSolutionAdjusted, QuoteType.Always);
                }

                // Add
                args.Add("add");
                
                // project paths to add
                var projectPaths = context.ExpandSafeStrings(this.ProjectPaths, "Projects")
                    .Where(a => !string.IsNullOrWhiteSpace(a));

                var projectFilesToAdd = new List<string>();
                // When no non-blank entries remain, an error is logged but the method still
                // returns the arguments built so far (`sln`, the optional solution and `add`) plus
                // the additional ones. The step is not aborted here.
                if (!projectPaths.Any())
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "No project files were specified to add to the solution."));
                    AddAdditionalArguments(context, args);
                    return args;
                }

                // FileMatcher is disposable, so it is scoped to this call. ToList materialises the
                // matches before disposal.
                using (var matcher = new FileMatcher())
                {
                    projectFilesToAdd = matcher.GetMatches(projectPaths).ToList();
                }

                // The patterns matched no files. The error lists the expanded patterns joined by
                // commas, and the same partial argument list is returned.
                if (projectFilesToAdd.Count == 0)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "No project files were found matching: " + string.Join(", ", projectPaths)));
                    AddAdditionalArguments(context, args);
                    return args;
                }
                
                foreach (string projectPath in projectFilesToAdd)
                {
                    // Each matched file is trimmed and anchored. Any result that comes back blank
                    // is skipped, so it never becomes an empty argument.
                    string projectPathAdjusted = context.AnchorPathToWorkspace(projectPath.Trim());
                    if (!String.IsNullOrWhiteSpace(projectPathAdjusted))
                    {
                        args.Add(projectPathAdjusted, QuoteType.Always);
                    }
                }
                
                AddAdditionalArguments(context, args);
                return args;
            }

            // Add
            args.Add("add");
            
            // optional path to project (or directory)
            string path = context.ExpandSafeString(this.Project, nameof(this.Project));
            if (!string.IsNullOrWhiteSpace(path))
            {
                string pathAdjusted = context.AnchorPathToWorkspace(path.Trim());
                args.Add(pathAdjusted, QuoteType.Always);
            }


            // Expanded once here because both the reference and package branches emit it as
            // `--framework`.
            string framework = context.ExpandSafeString(this.Framework, nameof(this.Framework));
            // reference
            if (this.AddType == DotNetAddType.ReferenceToProject)
            {
                // `reference` must follow the optional project path. The framework switch is then
                // placed before the list of referenced projects.
                args.Add("reference");

                // framework
                if (!string.IsNullOrWhiteSpace(framework))
                {
                    args.AddWithValue("--framework", framework.Trim(), QuoteType.Always);
                }

                var projectList = context.ExpandSafeStrings(this.ProjectReferences, "Project References")
                    .Where(a => !string.IsNullOrWhiteSpace(a));
                
                foreach (string projectReference in projectList)
                {
                    string projectAdjusted = context.AnchorPathToWorkspace(projectReference.Trim());
                    if (!String.IsNullOrWhiteSpace(projectAdjusted))
                    {
                        args.Add(projectAdjusted, QuoteType.Always);
                    }
                }
                
                AddAdditionalArguments(context, args);
                return args;
            }

            // package
            args.Add("package");
            
            // Although the property is marked required, a blank expansion is simply skipped here
            // instead of producing an empty quoted name.
            string packageName = context.ExpandSafeString(this.PackageName, "Package Name");
            if (!string.IsNullOrWhiteSpace(packageName))
            {
                args.Add(packageName, QuoteType.Always);
            }
            
            string version = context.ExpandSafeString(this.Version, nameof(this.Version));
            if (!string.IsNullOrWhiteSpace(version))
            {
                args.AddWithValue("--version", version.Trim(), QuoteType.Always);
            }

            // framework
            if (!string.IsNullOrWhiteSpace(framework))
            {
                args.AddWithValue("--framework", framework.Trim(), QuoteType.Always);
            }

            // no restore
            if (this.NoRestore)
            {
                args.Add("--no-restore");
            }

            // package source
            string packageSource = context.ExpandSafeString(this.PackageSource, "Package Source");
            if (!string.IsNullOrWhiteSpace(packageSource))
            {
                args.AddWithValue("--source ", packageSource.Trim(), QuoteType.Always);
            }

            // package directory
            string packageDirectory = context.ExpandSafeString(this.PackageDirectory, "Package Directory");
            if (!String.IsNullOrWhiteSpace(packageDirectory))
            {
                // Package directory paths are anchored like the other paths, but version and
                // source values are only trimmed.
                string packageDirAdjusted = context.AnchorPathToWorkspace(packageDirectory.Trim());
                args.AddWithValue("--package-directory", packageDirAdjusted, QuoteType.Always);
            }
            
            AddAdditionalArguments(context, args);
            return args;
        }

        /// <summary>
        /// Hides the inherited project path for solution adds, matching the VisibilityRule declared
        /// on Project.
        /// </summary>
        public override bool ProjectPathIsVisible()
        {
            return this.AddType != DotNetAddType.ProjectToSolution;
        }

        /// <summary>
        /// Checks the unexpanded expressions, not their runtime values. ReferenceToProject has no
        /// case here and relies solely on base.Validate.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            switch (this.AddType)
            {
                case DotNetAddType.PackageToProject:
                    if (!String.IsNullOrWhiteSpace(this.PackageDirectory))
                    {
                        ExpressionUtils.ValidateExpressionPathField(this.PackageDirectory, "Package Directory", isDirectory: true);
                    }
                    break;
                    
                case DotNetAddType.ProjectToSolution:
                    
                    if (!String.IsNullOrWhiteSpace(this.Solution))
                    {
                        ExpressionUtils.ValidateExpressionPathField(this.Solution, "Solution Path", isDirectory: true);
                    }
                    
                    // Rejects a null array, an empty array, or one whose lines are all blank. This
                    // mirrors the runtime check that would otherwise only log an error.
                    if (this.ProjectPaths == null || !this.ProjectPaths.Any(f => !String.IsNullOrWhiteSpace(f)))
                    {
                        throw new ValidationException("Project Paths are required");
                    }

                    // Each non-blank line is validated separately, so blank lines between entries
                    // are tolerated.
                    foreach (string projectPath in this.ProjectPaths)
                    {
                        if (!String.IsNullOrWhiteSpace(projectPath))
                        {
                            ExpressionUtils.ValidateExpressionPathField(projectPath, "Project Paths", true);
                        }
                    }
                    break;
            }

            return base.Validate(context);
        }
    }

}
