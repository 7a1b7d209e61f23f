/*
 * Runs a Visual Studio build of a solution as a build step. GetCommandLine assembles the arguments
 * from the solution path, SafeMode and Configuration, GetWorkingDirectory uses the solution's
 * folder, and GetEnvironmentVars hands the user's name=value lines on unchanged. Both path methods
 * expand queries first and then anchor the result to the workspace, so they resolve the solution
 * file the same way. Seven property collectors are also offered, one per Visual Studio version,
 * each named to match PropertyCollectorPattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Continua;
using Continua.Common;
using Continua.Modules.Builds.Resources;
using Continua.Designtime;
using Continua.Properties;
using Continua.Properties.PlugIns;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [System.Runtime.Serialization.DataContract]
    [PlugIn("Build Runners", "Visual Studio", HelpUrlKey = "VisualStudioActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [PlugInGroupOrder("Environment", 1)]
    public class VisualStudioAction : BuildExecuteAction, IRemote, IRequireable
    {
        [PlugInProperty("Paths", "Solution File", IsRequired = true, Expandable = true, Description = "The path and file name of the Visual Studio solution.", PlaceHolderText = "$Source.MyRepository$\\src\\myProject.sln")]
        [System.Runtime.Serialization.DataMember(Order = 1)]
        public string SolutionFile { get; set; }

        [PlugInProperty("Behaviour", "Configuration", Expandable = true, Description = "Which Configuration of the solution to build.", PlaceHolderText = "Release")]
        [System.Runtime.Serialization.DataMemberAttribute(Order = 2)]
        public string Configuration { get; set; }

        [PlugInProperty("Behaviour", "SafeMode", Type = PlugInPropertyType.CheckBox, Description = "Use SafeMode command line option.", Default = "true")]
        [System.Runtime.Serialization.DataMember(Order = 3)]
        public bool SafeMode { get; set; }

        /// <summary>
        /// Each element is one name=value line, passed on as entered by GetEnvironmentVars;
        /// MaxLength caps the entered text at 10 * 1024 = 10240.
        /// </summary>
        [PlugInProperty("Environment", "Environment Variables", Type = PlugInPropertyType.MultiLineText, Description = "Specify name=value per line", PlaceHolderText = "variable_name=variable_value", Group="Environment", FullWidth = true, Expandable = true, Size = 12, MaxLength = 10 * 1024)]
        [System.Runtime.Serialization.DataMember(Order = 4)]
        public string[] EnvironmentVariables { get; set; }

        protected override string[] GetEnvironmentVars()
        {
            return EnvironmentVariables;
        }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var expandedValue = context.ExpandQueries(SolutionFile);
            var foldername = context.AnchorPathToWorkspace(expandedValue);
            var hasfolderName = "";
            try
            {
                // GetDirectoryName can throw on a malformed path, so the error is rewrapped as a
                // SteppingException that names the anchored solution path and keeps the original
                // as the inner exception.
                hasfolderName = System.IO.Path.GetDirectoryName(foldername);
            }
            catch (Exception ex)
            {
                throw new Continua.Stepping.SteppingException(string.Format("An error occurred while getting working directory from the solution file '{0}'. Details: {1}", foldername, ex.Message), ex);
            }
            return hasfolderName;
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();
            // SafeMode puts /safemode first; with SafeMode on and Configuration "Release" the
            // arguments come out as /safemode, then the double-quoted anchored solution path, then
            // /build, then "Release".
            if (SafeMode)
               args.Add("/safemode", false);

            var solutionFile = context.AnchorPathToWorkspace(context.ExpandQueries(SolutionFile));
            args.Add(solutionFile, QuoteType.Double, false);
            args.Add("/build", false);
            // Configuration is only expanded, not anchored to the workspace, because it is a
            // configuration name rather than a path.
            args.Add(context.ExpandQueries(Configuration), QuoteType.Double, false);
            return args;
        }

        #region IPropertyCollectorPlugin

        public override string PropertyCollectorPattern
        {
            get
            {
                // Regular expression matching any collector name that starts with the literal text
                // "VisualStudio.", such as VisualStudio.2013; the escaped dot stops it matching
                // any other character there.
                return "^VisualStudio\\..*";
            }
        }

        public override IEnumerable<PropertyCollector> GetDefaultCollectors()
        {
            // One client-side collector per Visual Studio version from 2013 down to 2002, each
            // with its own fixed Guid and a name that fits PropertyCollectorPattern.
            return new[]
            {
                new PropertyCollector(new Guid("B48F4A3B-A037-447D-8FEB-6F111444D1D5"), "VisualStudio.2013", "", new VisualStudioPlugIn { Version = VisualStudioVersion.VS2013 }, PropertyCollectorRunOn.Client),
                new PropertyCollector(new Guid("2EEDC07A-63DA-42EC-A26B-180E7950C1BE"), "VisualStudio.2012", "", new VisualStudioPlugIn { Version = VisualStudioVersion.VS2012 }, PropertyCollectorRunOn.Client),
                new PropertyCollector(new Guid("c370df5a-6c2f-4369-a650-23840a2a23c0"), "VisualStudio.2010", "", new VisualStudioPlugIn { Version = VisualStudioVersion.VS2010 }, PropertyCollectorRunOn.Client),
                new PropertyCollector(new Guid("6a7c4fc6-e111-403b-afc2-b380847b91c8"), "VisualStudio.2008", "", new VisualStudioPlugIn { Version = VisualStudioVersion.VS2008 }, PropertyCollectorRunOn.Client),
                new PropertyCollector(new Guid("bedc74cc-c073-4cb1-b8ec-39dd48f884b8"), "VisualStudio.2005", "", new VisualStudioPlugIn { Version = VisualStudioVersion.VS2005 }, PropertyCollectorRunOn.Client),
                new PropertyCollector(new Guid("0567ba21-2a99-452c-bf09-a6d720db3b1e"), "VisualStudio.2003", "", new VisualStudioPlugIn { Version = VisualStudioVersion.VS2003 }, PropertyCollectorRunOn.Client),
                new PropertyCollector(new Guid("5cbc5b58-7963-47d8-9983-a255e3945d8a"), "VisualStudio.2002", "", new VisualStudioPlugIn { Version = VisualStudioVersion.VS2002 }, PropertyCollectorRunOn.Client)
            };
        }

        #endregion
    }
}
