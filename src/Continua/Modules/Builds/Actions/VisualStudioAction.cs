/*
 * Configures a Visual Studio build runner plug-in: a solution path, a configuration, an action
 * type and a safe-mode flag. GetCommandLine expands and anchors the solution path, then adds the
 * action switch, the configuration (defaulting to Release) and optionally /safemode.
 * GetWorkingDirectory uses the same expansion, so the process runs in the solution's folder.
 * GetDefaultCollectors supplies one agent-side property collector per Visual Studio version,
 * matched by PropertyCollectorPattern. Validate requires a solution path before deferring to the
 * base checks.
 */
namespace Continua.Modules.Builds.Actions
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.Serialization;

    using Alphaleonis.Win32.Filesystem;

    using Continua.API.PlugIns;
    using Continua.Modules.Builds.API.Actions;
    using Continua.Modules.Builds.PropertyCollectors.PlugIns;
    using Continua.Shared.Exceptions;
    using Continua.Shared.PropertyCollectors;
    using Continua.Shared.PropertyCollectors.PlugIns;
    using Continua.Shared.Utils;
    using Continua.Stepping.Common;

    using Guid = System.Guid;

    #endregion

    /// <summary>
    /// Visual Studio build action
    /// </summary>
    [DataContract]
    [PlugIn("Build Runners", "Visual Studio",
        Keywords = @"vs",
        DefaultInstanceName = "Visual Studio [${SolutionFile}]",
        HelpUrlKey = "VisualStudioActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Options", 1)]
    [PlugInGroupOrder("Environment", 2)]
    public class VisualStudioAction : BuildExecuteAction, IRequireable
    {
        #region Constructors

        /// <summary>
        /// New instances start with the Build action, matching the Default value declared on the
        /// ActionType property.
        /// </summary>
        public VisualStudioAction()
        {
            ActionType = VisualStudioActionType.Build;
        }

        #endregion

        #region Plug in properties

        /// <summary>
        /// Path and file name of the solution to build e.g. $Source.MyRepository$\src\myProject.sln
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Paths", "Solution File", IsRequired = true, Expandable = true,
            Description = "The path and file name of the Visual Studio solution.",
            PlaceHolderText = @"$Source.MyRepository$\src\myProject.sln",
            UseFileSpecs = true,
            FileSpecs = "slnx?")]
        public string SolutionFile { get; set; }

        /// <summary>
        /// Gets or sets the solution configuration to build e.g. Release
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Behaviour", "Configuration", Expandable = true,
            Description = "Which Configuration of the solution to build.",
            PlaceHolderText = @"Release")]
        public string Configuration { get; set; }

        /// <summary>
        /// Use safe mode required
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Behaviour", "Safe mode", Description = "Use SafeMode command line option. [/safemode]", Default = "True", Group = "Options", Type = PlugInPropertyType.Boolean)]
        public bool SafeMode { get; set; }

        /// <summary>
        /// Shown as a selection whose options come from the enum through
        /// EnumPlugInPropertyValueOptionsGetter.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Behaviour", "Action", Description = "The action type.", Default = "Build", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public VisualStudioActionType ActionType { get; set; }

        #endregion

        #region Overrides

        /// <summary>
        /// The working directory is the folder of the expanded, workspace-anchored solution path;
        /// for example, "src\app.sln" anchored under the workspace gives the workspace's "src"
        /// folder. Path errors are rewrapped as a SteppingException naming the path.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var expandedSolutionPath = context.ExpandSafeString(this.SolutionFile, "Solution File");
            string anchoredSolutionPath = context.AnchorPathToWorkspace(expandedSolutionPath);
            try
            {
                return Path.GetDirectoryName(anchoredSolutionPath);
            }
            catch (Exception ex)
            {
                throw new SteppingException($"An error occurred while getting working directory from the solution file '{anchoredSolutionPath}'. Details: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Arguments go in a fixed order: solution path, action switch, configuration, then the
        /// optional /safemode. For example, Rebuild with an empty Configuration and SafeMode on
        /// gives the path, "/rebuild", "Release" and "/safemode".
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var cmdLine = new ProcessArguments();

            // Add path to solution
            var expandedSolutionPath = context.ExpandSafeString(this.SolutionFile, "Solution File");
            string anchoredSolutionPath = context.AnchorPathToWorkspace(expandedSolutionPath);
            // The path uses AutoDouble quoting, while the switches below are added with
            // QuoteType.None.
            cmdLine.Add(anchoredSolutionPath, QuoteType.AutoDouble, false, SecretType.None, null, false);

            switch (this.ActionType)
            {
                case VisualStudioActionType.Build:
                    cmdLine.Add("/build", QuoteType.None, false, SecretType.None, null, false);
                    break;

                case VisualStudioActionType.Clean:
                    cmdLine.Add("/clean", QuoteType.None, false, SecretType.None, null, false);
                    break;

                case VisualStudioActionType.Deploy:
                    cmdLine.Add("/deploy", QuoteType.None, false, SecretType.None, null, false);
                    break;

                case VisualStudioActionType.Rebuild:
                    cmdLine.Add("/rebuild", QuoteType.None, false, SecretType.None, null, false);
                    break;

                // Any ActionType value outside the four listed cases falls back to /build.
                default:
                    cmdLine.Add("/build", QuoteType.None, false, SecretType.None, null, false);
                    break;
            }

            // Add configuration, default to release.
            var expConfiguration = context.ExpandStringWithMask(this.Configuration, "Configuration");
            // The expanded value goes on the real command line, and the masked form is passed as
            // the display text. An empty or whitespace result becomes "Release" for both.
            var confArg = string.IsNullOrWhiteSpace(expConfiguration.Value) ? "Release" : expConfiguration.Value;
            var confArgDisplay = string.IsNullOrWhiteSpace(expConfiguration.Value) ? "Release" : expConfiguration.MaskedValue;
            cmdLine.Add(confArg, QuoteType.AutoDouble, false, SecretType.None, confArgDisplay, false);

            // Add safe mode parameter
            if (this.SafeMode)
                cmdLine.Add("/safemode", QuoteType.None, false, SecretType.None, null, false);

            return cmdLine;
        }

        #endregion

        #region IPropertyCollectorParser Members

        /// <summary>
        /// Matches "VisualStudio" alone or followed by a dot, such as "VisualStudio.2019", but not
        /// a longer word that only starts with VisualStudio.
        /// </summary>
        public override string PropertyCollectorPattern => @"^VisualStudio(?:\.|$)";

        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // Twelve definitions, newest version first. Each pairs a fixed Guid literal and a
            // "VisualStudio.<year>" name with a VisualStudioPlugIn set to that version, and each
            // runs on the agent.
            var collectors = new[]
            {
                new PropertyCollectorDefinition(new Guid("87D5C618-939E-4F1D-A80C-50F3E29314A0"), @"VisualStudio.2026", string.Empty, new VisualStudioPlugIn{ Version=VisualStudioVersion.VS2026}, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("3DB63A74-EB5F-4DB6-848D-F2059DECABF5"), @"VisualStudio.2022", string.Empty, new VisualStudioPlugIn{ Version=VisualStudioVersion.VS2022}, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("6CA9B15B-6199-4DD2-821D-75DFE3D8FD2A"), @"VisualStudio.2019", string.Empty, new VisualStudioPlugIn{ Version=VisualStudioVersion.VS2019}, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("DFD35F29-1EDC-4D7E-A68F-308B49FCEB60"), @"VisualStudio.2017", string.Empty, new VisualStudioPlugIn { Version = VisualStudioVersion.VS2017 }, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("70E8A8BE-D9B7-49E1-8CBE-1D1665F68941"), @"VisualStudio.2015", string.Empty, new VisualStudioPlugIn { Version = VisualStudioVersion.VS2015 }, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("B48F4A3B-A037-447D-8FEB-6F111444D1D5"), @"VisualStudio.2013", string.Empty, new VisualStudioPlugIn { Version = VisualStudioVersion.VS2013 }, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("2EEDC07A-63DA-42EC-A26B-180E7950C1BE"), @"VisualStudio.2012", string.Empty, new VisualStudioPlugIn { Version = VisualStudioVersion.VS2012 }, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("c370df5a-6c2f-4369-a650-23840a2a23c0"), @"VisualStudio.2010", string.Empty, new VisualStudioPlugIn { Version = VisualStudioVersion.VS2010 }, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("6a7c4fc6-e111-403b-afc2-b380847b91c8"), @"VisualStudio.2008", string.Empty, new VisualStudioPlugIn{Version=VisualStudioVersion.VS2008}, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("bedc74cc-c073-4cb1-b8ec-39dd48f884b8"), @"VisualStudio.2005", string.Empty, new VisualStudioPlugIn{Version=VisualStudioVersion.VS2005}, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("0567ba21-2a99-452c-bf09-a6d720db3b1e"), @"VisualStudio.2003", string.Empty, new VisualStudioPlugIn{Version=VisualStudioVersion.VS2003}, PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("5cbc5b58-7963-47d8-9983-a255e3945d8a"), @"VisualStudio.2002", string.Empty, new VisualStudioPlugIn{Version=VisualStudioVersion.VS2002}, PropertyCollectorRunOn.Agent)
            };
            return collectors;
        }

        #endregion

        #region IConfigurableValidation Members

        public override bool Validate(IExpansionContext context)
        {
            // SolutionFile is mandatory
            if (string.IsNullOrWhiteSpace(this.SolutionFile))
                throw new ValidationException("The Solution File is required");

            // The unexpanded SolutionFile is checked as an expression path field before the base
            // class's validation runs.
            ExpressionUtils.ValidateExpressionPathField(this.SolutionFile, "Solution File", false, false);

            return base.Validate(context);
        }
        #endregion
    }
}
