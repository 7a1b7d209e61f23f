/*
 * Builds the argument list for a dotnet remove step whose shape RemoveType chooses.
 * ProjectFromSolution produces "sln [solution] remove" followed by workspace-anchored project
 * paths found by glob matching. ReferenceFromProject produces "remove [project] reference" with an
 * optional --framework and one argument per reference. Any other value produces "remove [project]
 * package [name]". Each branch appends the user's additional arguments and returns, so branches
 * never combine. ProjectPathIsVisible and Validate follow the same RemoveType split that the
 * VisibilityRule attributes use to show or hide fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    [PlugIn("File Operations", "DotNet Remove",
         DefaultInstanceName = "DotNet Remove [${Solution}${Project}]",
         HelpUrlKey = "DotNetRemoveActionHelp",
         HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Additional Arguments", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    public sealed class DotNetRemoveAction : DotNetActionBase
    {
        #region "Actions Params"

        /// <summary>
        /// Drives the rest of this class: which fields are visible, which checks Validate runs and
        /// which command GetCommandLine builds.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty(
            "Settings",
            "What To Remove",
            Order = 1,
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public DotNetRemoveType RemoveType { get; set; }

        /// <summary>
        /// Shown for the package and reference modes. ProjectPathIsVisible returns false only for
        /// ProjectFromSolution, matching this rule.
        /// </summary>
        [PlugInProperty(
            "Settings",
            "Project Path",
            Order = 2,
            Description = "Path to project file or folder to modify. If a folder is specified, the folder will be searched for a file that has a file extension that ends in `proj`. Defaults to the workspace folder.",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            IsRequired = false,
            Expandable = true,
            UseFileSpecs = true,
            FileSpecs = @".*proj",
            PlaceHolderText = "$Workspace$\\project.csproj")]
        [VisibilityRule(nameof(RemoveType), PlugInRuleOperator.MatchesRegEx, nameof(DotNetRemoveType.PackageFromProject) + "," + nameof(DotNetRemoveType.ReferenceFromProject))]
        public override string Project { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty(
            "Settings",
            "Solution Path",
            Order = 3,
            Description = "Path to solution file to modify. If a folder is specified, the folder will be searched for a file that has a file extension `sln` or `slnx`. If there are multiple solution files in the folder, one must be specified. Defaults to the workspace folder.",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            IsRequired = false,
            Expandable = true,
            UseFileSpecs = true,
            FileSpecs = @"slnx?",
            PlaceHolderText = "$Workspace$\\solution.sln")]
        [VisibilityRule(nameof(RemoveType), PlugInRuleOperator.EqualTo, nameof(DotNetRemoveType.ProjectFromSolution))]
        public string Solution { get; set; }

        /// <summary>
        /// Entries may be glob patterns (Patternable), which GetCommandLine matches against files.
        /// For ProjectFromSolution, Validate requires at least one non-blank entry.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty(
            "Settings",
            "Project Paths",
            Order = 4,
            Description = "Paths to project files to remove from solution.",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Memo,
            IsRequired = true,
            Expandable = true,
            Patternable = true,
            PlaceHolderText = "$Workspace$\\project.csproj")]
        [VisibilityRule(nameof(RemoveType), PlugInRuleOperator.EqualTo, nameof(DotNetRemoveType.ProjectFromSolution))]
        public string[] ProjectPaths { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty(
            "Settings",
            "Target Framework",
            Order = 5,
            Description = "Removes references only when targeting a specific framework. [--framework]",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            IsRequired = false,
            Expandable = true)]
        [VisibilityRule(nameof(RemoveType), PlugInRuleOperator.MatchesRegEx, nameof(DotNetRemoveType.ReferenceFromProject))]
        public string Framework { get; set; }

        [DataMember(Order = 6)]
        [PlugInProperty(
            "Settings",
            "Project References",
            Order = 6,
            Description = "One or more project references to remove.",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Memo,
            IsRequired = true,
            Expandable = true)]
        [VisibilityRule(nameof(RemoveType), PlugInRuleOperator.EqualTo, nameof(DotNetRemoveType.ReferenceFromProject))]
        public string[] ProjectReferences { get; set; }

        [DataMember(Order = 7)]
        [PlugInProperty(
            "Settings",
            "Package Name",
            Order = 7,
            Description = "The name of the package reference to remove.",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            IsRequired = true,
            Expandable = true)]
        [VisibilityRule(nameof(RemoveType), PlugInRuleOperator.EqualTo, nameof(DotNetRemoveType.PackageFromProject))]
        public string PackageName { get; set; }

        #endregion "Actions Params"

        /// <summary>
        /// Plain override with no serialization or property attributes. GetCommandLine here never
        /// adds a --verbosity argument.
        /// </summary>
        public override MSBuildVerbosity LoggingVerbosity { get; set; }

        #region Protected Methods

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var arguments = new ProcessArguments();

            if (RemoveType == DotNetRemoveType.ProjectFromSolution)
            {
                arguments.Add("sln");

                var expandedSolution = context.ExpandSafeString(Solution, "Solution");

                // A blank solution adds no path argument, so the command becomes "sln remove ..."
                // directly.
                if (!string.IsNullOrWhiteSpace(expandedSolution))
                {
                    var solutionPath = context.AnchorPathToWorkspace(expandedSolution.Trim());
                    arguments.Add(solutionPath, QuoteType.Single);
                }

                arguments.Add("remove");

                // Where is lazy, so each later enumeration (Any, GetMatches, the warning text,
                // ToList) reruns the blank filter over the same expanded values. ExpandSafeStrings
                // itself is called once.
                var expandedProjectPaths = context.ExpandSafeStrings(ProjectPaths, "Projects").Where(a => !string.IsNullOrWhiteSpace(a));

                var allProjectPaths = new List<string>();

                // if there are project paths specified, glob match on them so that we can capture any that match the pattern
                if (expandedProjectPaths.Any())
                {
                    // The using block disposes the matcher once the matches are listed. For
                    // example, a pattern matching two project files yields two entries, each
                    // anchored and quoted below.
                    using (var matcher = new FileMatcher(false, 1000))
                    {
                        allProjectPaths = matcher.GetMatches(expandedProjectPaths, null, "").ToList();
                    }

                    // if we expected path patterns, but none were matched, we can still try to remove the path even
                    // if it no longer exists, but just be sure to log a warning that we did
                    if (allProjectPaths.Count == 0)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Warning, $"No project files were found matching: {string.Join(", ", expandedProjectPaths)}", true), false);
                        allProjectPaths = expandedProjectPaths.ToList();
                    }
                }
                else
                {
                    // if there are no project paths that's the same as no match to any glob, and we should warn about it in that case too.
                    // continuing along, .net cli will fail sending its own error about it, but this may be more straightforward indication.
                    context.SendLogMessage(new Message(MessageStatusType.Warning, "No project files were specified to remove from the solution.", true), false);
                    // No project arguments follow, but additional arguments are still appended so
                    // user extras are kept.
                    AddAdditionalArguments(context, arguments);
                    return arguments;
                }

                foreach (var projectPath in allProjectPaths)
                {
                    // Each entry is trimmed and anchored in turn. An entry whose anchored result
                    // is blank is skipped rather than passed as an empty argument.
                    var anchoredProjectPath = context.AnchorPathToWorkspace(projectPath.Trim());

                    if (!string.IsNullOrWhiteSpace(anchoredProjectPath))
                    {
                        arguments.Add(anchoredProjectPath, QuoteType.Single);
                    }
                }

                AddAdditionalArguments(context, arguments);
                return arguments;
            }

            // Reached for ReferenceFromProject and for any other RemoveType, which is treated as a
            // package removal. Both share the "remove [project]" prefix.
            arguments.Add("remove");

            var expandedProject = context.ExpandSafeString(Project, "Project");

            // With a blank project no path is added, giving "remove reference ..." or "remove
            // package ...".
            if (!string.IsNullOrWhiteSpace(expandedProject))
            {
                var projectPath = context.AnchorPathToWorkspace(expandedProject.Trim());
                arguments.Add(projectPath, QuoteType.Single);
            }

            var expandedFramework = context.ExpandSafeString(Framework, "Framework");

            // Example: Project "app.csproj", Framework F and reference "lib.csproj" yield "remove
            // <anchored app.csproj> reference --framework F <anchored lib.csproj>". The
            // --framework option is placed before the reference paths.
            if (RemoveType == DotNetRemoveType.ReferenceFromProject)
            {
                arguments.Add("reference");

                if (!string.IsNullOrWhiteSpace(expandedFramework))
                {
                    arguments.AddWithValue("--framework", expandedFramework.Trim(), QuoteType.Single);
                }

                // Unlike ProjectPaths, references are not glob matched. Each non-blank line is
                // trimmed, anchored to the workspace and added as is.
                var expandedProjectReferences = context.ExpandSafeStrings(ProjectReferences, "Project References").Where(a => !string.IsNullOrWhiteSpace(a));

                foreach (var expandedProjectReference in expandedProjectReferences)
                {
                    var projectReferencePath = context.AnchorPathToWorkspace(expandedProjectReference.Trim());

                    if (!string.IsNullOrWhiteSpace(projectReferencePath))
                    {
                        arguments.Add(projectReferencePath, QuoteType.Single);
                    }
                }

                AddAdditionalArguments(context, arguments);
                return arguments;
            }

            arguments.Add("package");

            var expandedPackageName = context.ExpandSafeString(PackageName, "Package Name");

            // The package name is passed as one quoted argument and is not anchored, as it names a
            // package rather than a path.
            if (!string.IsNullOrWhiteSpace(expandedPackageName))
            {
                arguments.Add(expandedPackageName, QuoteType.Single);
            }

            AddAdditionalArguments(context, arguments);
            return arguments;
        }

        /// <summary>
        /// Returns false only for ProjectFromSolution, where the command takes a solution path
        /// instead of a project.
        /// </summary>
        public override bool ProjectPathIsVisible()
        {
            if (RemoveType == DotNetRemoveType.ProjectFromSolution)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only ProjectFromSolution gets extra checks here. The other modes go straight to the base
        /// validation.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (RemoveType == DotNetRemoveType.ProjectFromSolution)
            {
                if (!string.IsNullOrWhiteSpace(Solution))
                {
                    ExpressionUtils.ValidateExpressionPathField(Solution, "Solution Path", false, true);
                }

                // Throws when the array is null, empty or holds only blank lines, e.g. ["", "  "].
                // This matches the IsRequired flag on Project Paths.
                if (ProjectPaths == null || !ProjectPaths.Any(f => !string.IsNullOrWhiteSpace(f)))
                {
                    throw new ValidationException("Project Paths is required");
                }

                foreach (var projectPath in ProjectPaths)
                {
                    if (!string.IsNullOrWhiteSpace(projectPath))
                    {
                        // Each non-blank entry is checked as a path expression, with flag values
                        // that differ from the Solution check. Blank lines are skipped, as
                        // GetCommandLine skips them.
                        ExpressionUtils.ValidateExpressionPathField(projectPath, "Project Paths", true, false);
                    }
                }
            }

            return base.Validate(context);
        }

        #endregion Protected Methods
    }
}
