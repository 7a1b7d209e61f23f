/*
 * Runs the NCover console as a build step, turning the chosen profiling target and paths into a
 * command line and picking a working directory. The overrides supply the command line, working
 * directory and environment variables to BuildExecuteAction, and the executable is looked up
 * through property collectors whose names match PropertyCollectorPattern. Path options go through
 * ExpandQueries and then AnchorPathToWorkspace before use, while AppArgs and ServiceName are only
 * expanded. WorkingFolder and OutFile are resolved both in GetCommandLine and in
 * GetWorkingDirectory, so both methods need to agree on how they read them.
 */
using Continua.Common;
using Continua.Common.Stepping;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Properties.PlugIns;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Continua.Properties;
using Continua.Stepping;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [PlugInGroupOrderAttribute(Group.Environment, 1)]
    [DataContract]
    [PlugIn(Category = "Code Coverage", 
        Name = "NCover 3", 
        DefaultInstanceName = "NCover 3 [${OutFile}]", 
        HelpUrlKey = "NCoverActionHelp", 
        HelpUrlResource = "Continua.Modules.Builds.Resources")]
    public class NCoverAction : BuildExecuteAction, IRemote, IRequireable
    {

        #region Inner Classes, Structs, etc
        /// <summary>
        /// Each member selects one command-line shape in GetCommandLine's switch; that switch has
        /// no default branch, so any other value adds no target arguments.
        /// </summary>
        public enum ProfilingTargets { Application, IIS, Service}

        #endregion

        #region Properties

        /// <summary>
        /// The rule strings "Application" and "Service" on the properties below are spelled like
        /// these enum members.
        /// </summary>
        [PlugInProperty(Group = Group.Profiling, 
            Name = "Profiling Target", 
            Type = PlugInPropertyType.DropDown, 
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), 
            IsRequired = true)]
        [DataMember(Order = 1)]
        public ProfilingTargets ProfilingTarget { get; set; }

        [PlugInProperty(Group = Group.Profiling, 
            Name = "Application to Profile", 
            Type = PlugInPropertyType.String, 
            IsRequired = true, 
            Expandable = true, 
            Description = "The path of the application to profile.", 
            PlaceHolderText = @"$Workspace$\myApplication.exe",
            DependencyFieldName = "ProfilingTarget",
            DependencyValue = "Application")]
        [VisibilityRule("ProfilingTarget", PlugInRuleOperator.EqualTo, "Application")]
        [DataMember(Order = 2)]
        public string Application { get; set; }

        [VisibilityRule("ProfilingTarget", PlugInRuleOperator.EqualTo, "Application")]
        [PlugInProperty(Group = Group.Profiling, 
            Name = "Application Arguments", 
            Type = PlugInPropertyType.String, 
            IsRequired = true, 
            Expandable = true, 
            Description = "A list of arguments to pass to your application. ie. unit test assemblies.", 
            PlaceHolderText = @"$Source.MyRepository$\tests\myTests.dll",
            DependencyFieldName = "ProfilingTarget",
            DependencyValue = "Application")]
        [DataMember(Order = 3)]
        public string AppArgs { get; set; }

        /// <summary>
        /// Optional: when set it is both the //w argument and the working directory; when blank the
        /// working directory falls back to OutFile's folder.
        /// </summary>
        [VisibilityRule("ProfilingTarget", PlugInRuleOperator.EqualTo, "Application")]
        [PlugInProperty(Group = Group.Profiling,
            Name = "Working Folder", 
            Type = PlugInPropertyType.String, 
            Expandable = true, 
            Description = "Your application assemblies working folder.", 
            PlaceHolderText = @"$Source.MyRepository$\bin\",
            DependencyFieldName = "ProfilingTarget",
            DependencyValue = "Application")]
        [DataMember(Order = 4)]
        public string WorkingFolder { get; set; }

        [PlugInProperty(Group = Group.Profiling, Name = "Service Name", DependencyFieldName = "ProfilingTarget", DependencyValue = ProfilingTargets.Service,
            Type = PlugInPropertyType.String, IsRequired = true, Expandable = true, 
            Description = @"NCover will start and cover any code executed within the given service.", PlaceHolderText = "MSDTC")]
        [VisibilityRule("ProfilingTarget", PlugInRuleOperator.EqualTo, "Service")]
        [DataMember(Order = 5)]
        public string ServiceName { get; set; }

        [PlugInProperty(Group = Group.Options, Name = "Settings File", Type = PlugInPropertyType.String, 
            Expandable = true, Description = "Set coverage settings based on a settings file.", 
            PlaceHolderText = @"$Source.MyRepository$\tests\settingsfile.xml")]
        [DataMember(Order = 6)]
        public string SettingsFile { get; set; }

        /// <summary>
        /// Passed as //x whatever the target, and also used for the working-directory fallback.
        /// </summary>
        [PlugInProperty(Group = Group.Output, Name = "Output File", Type = PlugInPropertyType.String, 
            IsRequired = true, Expandable = true, 
            Description = "The path and file name of your coverage output file.", 
            PlaceHolderText = @"$Workspace$\Output\coverage.xml")]
        [DataMember(Order = 7)]
        public string OutFile { get; set; }

        /// <summary>
        /// Each element is one name=value line; GetEnvironmentVars returns the array unchanged, so
        /// it is null if the property was never set.
        /// </summary>
        [PlugInProperty(Group = Group.Environment, Name = "Environment Variables", 
            Type = PlugInPropertyType.LargeText, 
            Description = "Specify 1 name & value pair per line", 
            PlaceHolderText = "variable_name=variable_value", 
            Expandable = true, FullWidth = true, Size = 12, MaxLength = 10240)]
        [DataMember(Order = 8)]
        public string[] EnvironmentVariables { get; set; }

        protected override string[] GetEnvironmentVars()
        {
            return EnvironmentVariables;
        }
        #endregion

        /// <summary>
        /// Adds arguments in a fixed order: the target part, then //x, then the optional //w and
        /// //r. For example, the Application target with Application "tests.exe", AppArgs "a.dll
        /// b.dll" and OutFile "cov.xml" gives the anchored tests.exe path with single quoting, then
        /// "a.dll b.dll" with no QuoteType given, then //x with the anchored cov.xml path.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var arguments = new ProcessArguments();

            switch (ProfilingTarget)
            {
                case ProfilingTargets.Application:
                    arguments.Add(context.AnchorPathToWorkspace(context.ExpandQueries(Application)), QuoteType.Single);
                    // AppArgs is passed as entered after expansion, so it may hold a list of
                    // several arguments.
                    arguments.Add(context.ExpandQueries(AppArgs));
                    break;
                case ProfilingTargets.IIS:
                    // The IIS target takes no value; only the flag is added.
                    arguments.Add("//iis");
                    break;
                case ProfilingTargets.Service:
                    // The service name is expanded but not anchored to the workspace.
                    arguments.AddWithValue("//svc", context.ExpandQueries(ServiceName), QuoteType.Single);
                    break;
            }

            // OutFile is anchored to the workspace, as in GetWorkingDirectory.
            arguments.AddWithValue("//x", context.AnchorPathToWorkspace(context.ExpandQueries(OutFile)), QuoteType.Single);

            // Whitespace-only values count as unset, which is the same test GetWorkingDirectory
            // uses, so //w and the working directory come from the same WorkingFolder value.
            if (!string.IsNullOrWhiteSpace(WorkingFolder))
                arguments.AddWithValue("//w", context.AnchorPathToWorkspace(context.ExpandQueries(WorkingFolder)), QuoteType.Single);

            if (!string.IsNullOrWhiteSpace(SettingsFile))
            {
                arguments.AddWithValue("//r", context.AnchorPathToWorkspace(context.ExpandQueries(SettingsFile)), QuoteType.Single);
            }

            return arguments;
        }

        /// <summary>
        /// Two collectors look for ncover.console.exe, one in the folders listed in %PATH% and one
        /// in the NCover folder under %PROGRAMFILES(x86)%; both names start with "NCover.Console"
        /// and so match PropertyCollectorPattern.
        /// </summary>
        public override IEnumerable<PropertyCollector> GetDefaultCollectors()
        {
            return new PropertyCollector[] {
                    new PropertyCollector (new System.Guid("{ed0da814-bc7f-44a8-8896-1a7a909528b4}"), "NCover.Console.Default", "Default property collector for NCover.", 
                        new PathFinderPlugIn() { Executable = "ncover.console.exe", PropertyName="Path", SearchPaths = new string[] { @"%PATH%" } }),
                    new PropertyCollector (new System.Guid("{57E88C1E-5BD1-4536-B849-3288D150A4E0}"), "NCover.Console.x86", "Default property collector for NCover.", 
                        new PathFinderPlugIn() { Executable = "ncover.console.exe", PropertyName="Path", SearchPaths = new string[] { @"%PROGRAMFILES(x86)%\NCover" } })
            };
        }

        /// <summary>
        /// The ^ anchor and the escaped dot mean only names starting with the literal text
        /// "NCover.Console" match.
        /// </summary>
        public override string PropertyCollectorPattern { get { return(@"^NCover\.Console.*"); } }

        /// <summary>
        /// Uses WorkingFolder when it is set; otherwise it uses the folder of the resolved OutFile,
        /// so an OutFile resolving to C:\ws\Output\coverage.xml gives C:\ws\Output.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var workingDir = "";

            if (!string.IsNullOrWhiteSpace(WorkingFolder))
            {
                var diskWorkingFolder = context.ExpandQueries(WorkingFolder);
                workingDir = context.AnchorPathToWorkspace(diskWorkingFolder);
            }
            else
            {
                // Calls the two-argument ExpandQueries overload with true, whereas GetCommandLine
                // uses the one-argument form for the same OutFile.
                var diskOutFile = context.ExpandQueries(OutFile, true);
                var outFile = context.AnchorPathToWorkspace(diskOutFile);
                try
                {
                    // Path.GetDirectoryName returns null for a root path such as C:\; any
                    // exception it throws is wrapped in a SteppingException that names the
                    // resolved path.
                    workingDir = System.IO.Path.GetDirectoryName(outFile);
                }
                catch (System.Exception ex)
                {
                    throw new SteppingException(string.Format("An error occurred while getting the working directory from the output file '{0}'. Details: {1}", outFile, ex.Message), ex);
                }
            }

            return workingDir;
        }
    }
}
