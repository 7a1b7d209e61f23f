/*
 * Turns the OpenCover plug-in settings into an OpenCover console command line, with optional HTML
 * reporting afterwards. The serialized properties are read through BuildExecuteAction overrides.
 * GetCommandLine expands each value with context.ExpandQueries and emits one switch per set
 * option. GetWorkingDirectory takes the directory of the expanded target. GetEnvironmentVars
 * passes the user's variables through unchanged. After the run, OnExecutionComplete reads the exit
 * code and may start a ReportGeneratorAction on the same context over the output XML.
 * GetDefaultCollectors and PropertyCollectorPattern tie the action to agent properties whose
 * namespace starts with OpenCover.Console.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Common;
using Continua.Properties;
using Continua.Properties.Extensions;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Stepping;
using Continua.Workflow;
using Continua.Xml;
using System.IO;
using Continua.Items;

namespace Continua.Modules.Builds.Stepping.Actions
{
    /// <summary>
    /// The group numbers set the order: OpenCover 1, Filter 2, Coverage Testing 3, Options 4,
    /// ReportGenerator 5, Environment 6. The order in which the attributes are written does not set
    /// it.
    /// </summary>
    [PlugInGroupOrder("OpenCover", 1)]
    [PlugInGroupOrder("Filter", 2)]
    [PlugInGroupOrder("Coverage Testing", 3)]
    [PlugInGroupOrder("Environment", 6)]
    [PlugInGroupOrder("ReportGenerator", 5)]

    [PlugIn("Code Coverage","OpenCover", DefaultInstanceName = "OpenCover [${TargetApplication}]", HelpUrlKey = "OpenCoverActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [DataContract]
    [PlugInGroupOrder("Options", 4)]
    public class OpenCoverAction : BuildExecuteAction, IRemote, IRequireable
    {
        /// <summary>
        /// Expanded into -target, and its directory part also becomes the working directory through
        /// GetWorkingDirectory.
        /// </summary>
        [PlugInProperty("OpenCover", "Target", Group = "OpenCover",
            Type = PlugInPropertyType.String, IsRequired = true, Expandable = true,
            Description = "The name of the target application or service to execute.",
            PlaceHolderText = "$Workspace$\\myApplication.exe or $Agent.NUnit.2.6.1.Path$")]
        [DataMember(Order = 1)]
        public string TargetApplication { get; set; }

        /// <summary>
        /// Switches -register from the per-user form to the bare form and adds -service near the
        /// end of the command line.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("OpenCover", "Target is a service", Type = PlugInPropertyType.Bool, Group = "OpenCover", Default = "false")]
        public bool IsService { get; set; }

        /// <summary>
        /// Only emitted as -targetdir when not blank; GetWorkingDirectory ignores it and always
        /// uses the target's own directory.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("OpenCover", "Target Directory", Group = "OpenCover",
                Type = PlugInPropertyType.String, Expandable = true,
                Description = "The directory in which to execute the Target. If the directory is provided above, then this can be an alternate path where PDB files may be found.",
            PlaceHolderText = "$Workspace$\\executeDirectory")]
        public string ExecuteTargetDirectory { get; set; }

        [PlugInProperty("OpenCover", "Target Arguments", Group = "OpenCover", 
            Type = PlugInPropertyType.String, Expandable= true,
            Description="Arguments to be passed to the target process.",
             PlaceHolderText = "$Source.MyRepository$\\tests\\myTests.dll")]
        [DataMember(Order = 4)]
        public string TargetArgs { get; set; }

        /// <summary>
        /// Besides feeding -output, this value decides where OnExecutionComplete looks for the
        /// report input and where it creates the CoverageReport folder.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("OpenCover", "Output Xml", Group = "OpenCover", Type = PlugInPropertyType.String,
        Expandable = true, IsRequired = true,
                Description = "The output xml's directory and filename.", Default = "$Workspace$\\Output\\codeCoverage.xml",
                CustomValidationRegex = ".*.xml$", CustomValidationMessage = " must end with .xml",
                PlaceHolderText = "$Workspace$\\Output\\codeCoverage.xml")]
        public string OutputXml { get; set; }

        /// <summary>
        /// Each line is one filter; GetCommandLine asks ArrayToString to join the lines with a
        /// space into a single -filter argument.
        /// </summary>
        [PlugInProperty("Filter", "Coverage Filter", Type = PlugInPropertyType.MultiLineString, MaxLength = 10240, Description = "Filters the included classes and assemblies. Uses PartCover syntax.",
            Group="Filter", Expandable = true, Default = "+[*]*", PlaceHolderText="+[*]*")]
        [DataMember(Order = 6)]
        public string[] Filter { get; set; }

        /// <summary>
        /// Inverted when emitted: -nodefaultfilters is added only when this is false, and nothing
        /// is added when it is true.
        /// </summary>
        [PlugInProperty("Filter", "Apply default filter", Type = PlugInPropertyType.Bool, Default = "true", Group = "Filter",
            Description = @"Applies the following default filters: <br />-[System]*, -[System.*]*, -[mscorlib]* and -[Microsoft.VisualBasic]*.")]
        [DataMember(Order = 7)]
        public bool ApplyDefaultFilter { get; set; }

        /// <summary>
        /// Joined with semicolons into one -excludebyattribute argument and added without quoting.
        /// </summary>
        [PlugInProperty("Filter", "Exclude by Attribute", Type = PlugInPropertyType.MultiLineString, MaxLength = 10240, Expandable = true,
            Description = "Exclude a class or method by filters that match attributes that have been applied.",
            Group = "Filter")]
        [DataMember(Order = 8)]
        public string[] ExcludeByAttribute { get; set; }

        [DataMember(Order = 9)]
        [PlugInProperty("Filter", "Exclude by File", Type = PlugInPropertyType.MultiLineString, MaxLength = 10240, Expandable = true,
            Description = "Exclude a class (or methods) by filters that match the filenames.",
            Group = "Filter")]
        public string[] ExcludeByFile { get; set; }

        /// <summary>
        /// Joined with semicolons into a single -coverbytest argument and added without quoting,
        /// like the exclusion lists.
        /// </summary>
        [PlugInProperty("Coverage Testing", "Cover By Test", Type = PlugInPropertyType.MultiLineString, MaxLength = 10240, FullWidth=true, Expandable = true, Size = 12,
            Description = "Gather coverage by test by analysing the assemblies that match these filters for Test methods.",
            Group = "Coverage Testing")]
        [DataMember(Order = 10)]
        public string[] CoverByTest { get; set; }


        /// <summary>
        /// -oldstyle
        //Use old participation calculations - NOTE this may yield incorrect coverage in certain circumstances
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Options", "Old Style", Type = PlugInPropertyType.Bool, Group = "Options", Description="Only use this option if you are encountering MissingMethodExceptionException like errors when the code is run under OpenCover.")]
        public bool OldStyle { get; set; }


        [PlugInProperty("Options", "Merge by Hash", Type = PlugInPropertyType.Bool, Group = "Options", Description="Merge assembly results by their file hash. This is mainly for MSTest users.")]
        [DataMember(Order = 12)]
        public bool MergeByHash { get; set; }

        /// <summary>
        /// //Return the code returned by the target process rather than the return for OpenCover.Console
        /// </summary>
        [PlugInProperty("Options", "Return target code", Type = PlugInPropertyType.Bool, Group = "Options", Description = "Return the target process return code instead of the OpenCover console return code.")]
        [DataMember(Order = 13)]
        public bool ReturnTargetCode { get; set; }

        /// <summary>
        /// Only used when ReturnTargetCode is true, which is also when the visibility rule shows
        /// it. Zero adds no suffix.
        /// </summary>
        [PlugInProperty("Options", "Return Code Offset", Default = "0", Type = PlugInPropertyType.Int, Group = "Options", Description = "Offset the OpenCover return code to a value outside the target process' return range.")]
        [DataMember(Order = 14)]
        [VisibilityRule("ReturnTargetCode", PlugInRuleOperator.Equals, "true")]
        public int ReturnCodeOffset { get; set; }

        /// <summary>
        /// Always emitted as -log with the enum member's name, so the default gives -log:Info.
        /// </summary>
        [PlugInProperty("Options", "Log Verbosity", Default = "Info", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Options")]
        [DataMember(Order = 15)]
        public OpenCoverVerbosity LogLevel { get; set; }

        /// <summary>
        /// string.Join writes each enum member by name, separated by semicolons; a null or empty
        /// array emits nothing.
        /// </summary>
        [PlugInProperty("Options", "Hide Skipped", Group = "Options", Type = PlugInPropertyType.MultiSelectEnumString, Description = "Removes information from the output for these types that have been filtered out.", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [DataMember(Order = 16)]
        public OpenCoverSkippedType[] HideSkipped { get; set; }

        [PlugInProperty("Options", "Show unvisited", Type = PlugInPropertyType.Bool, Default="false", Group = "Options", Description = "Show a list of unvisited methods and classes after the coverage run is finished.")]
        [DataMember(Order = 17)]
        public bool ShowUnvisited { get; set; }

        /// <summary>
        /// Read only in OnExecutionComplete; it has no effect on the OpenCover command line itself.
        /// </summary>
        [PlugInProperty("ReportGenerator", "Generate ReportGenerator report", Type = PlugInPropertyType.Bool, Default = "false", Group = "ReportGenerator", Description = @"Generate a report using ReportGenerator which lists all unvisited methods and classes. The report will be generated once the OpenCover action has completed. See 'Help' for more information.")]
        [DataMember(Order = 18)]
        public bool GenerateReports { get; set; }
        [PlugInProperty("Environment", "Environment Variables", FullWidth = true, Description = "Specify 1 name & value pair per line", PlaceHolderText = "variable_name=variable_value", Expandable = true, MaxLength = 10240, Size = 12, Type = PlugInPropertyType.MultiLineString, Group = "Environment")]
        [DataMember(Order = 19)]
        public string[] EnvironmentVariables { get; set; }
        /// <summary>
        /// Returns the stored array as is, including null, with no PATH handling.
        /// </summary>
        protected override string[] GetEnvironmentVars()
        {
            return EnvironmentVariables;
        }
        /// <summary>
        /// Builds the switches in a fixed order: register, target, targetdir, targetargs, output,
        /// filter, flag options, returntargetcode, exclusions, hideskipped, coverbytest, log,
        /// service, oldstyle. Each optional switch is skipped when its value is blank or null.
        /// Path-like values use QuoteType.Auto, so a path with spaces stays one token. The
        /// semicolon lists use QuoteType.None.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();
            // Registers the profiler for the current user, or machine-wide when the target is a service.
            arguments.Add(IsService ? "-register" : string.Format("-register:{0}", "user"), QuoteType.None, false);

            // TargetApplication is required, so -target is added without a blank check.
            arguments.Add(string.Format("-target:{0}", context.ExpandQueries(TargetApplication)), QuoteType.Auto, false);

            if (!string.IsNullOrWhiteSpace(ExecuteTargetDirectory))
                arguments.Add(string.Format("-targetdir:{0}", context.ExpandQueries(ExecuteTargetDirectory)), QuoteType.Auto, false);

            if (!string.IsNullOrWhiteSpace(TargetArgs))
                arguments.Add(string.Format("-targetargs:{0}", context.ExpandQueries(TargetArgs)), QuoteType.Auto, false);

            if (!string.IsNullOrWhiteSpace(OutputXml))
                arguments.Add(string.Format("-output:{0}", context.ExpandQueries(OutputXml)), QuoteType.Auto, false);

            // ArrayToString returns null when there is nothing to emit; the null checks below rely
            // on that to omit the switch.
            string filters = ArrayToString(context, Filter, " ");

            if (filters != null)
                arguments.Add(string.Format("-filter:{0}", filters), QuoteType.Auto, false);
            if (!ApplyDefaultFilter)
                arguments.Add("-nodefaultfilters", false);

            if (MergeByHash)
                arguments.Add("-mergebyhash", false);

            if (ShowUnvisited)
                arguments.Add("-showunvisited", false);

            // With ReturnTargetCode set and an offset of 1000, this emits -returntargetcode:1000.
            // With an offset of 0 it emits the bare -returntargetcode.
            if (ReturnTargetCode)
            {
                string returncode = "-returntargetcode";
                if (ReturnCodeOffset != 0)
                    returncode += String.Format(":{0}", ReturnCodeOffset);

                arguments.Add(returncode, false);
            }

            string excludeByAttribute = ArrayToString(context, ExcludeByAttribute, ";");
            if (excludeByAttribute != null)
                arguments.Add(string.Format("-excludebyattribute:{0}", excludeByAttribute), QuoteType.None, false);

            // Reuses the excludeByAttribute variable for the ExcludeByFile list. The two are built
            // independently, and either, both or neither may appear.
            excludeByAttribute = ArrayToString(context, ExcludeByFile, ";");
            if (excludeByAttribute != null)
                arguments.Add(string.Format("-excludebyfile:{0}", excludeByAttribute), QuoteType.None, false);
            if (HideSkipped != null && HideSkipped.Count() > 0)
                arguments.Add(string.Format("-hideskipped:{0}", string.Join(";", HideSkipped)), false);

            string ctList = ArrayToString(context, CoverByTest, ";");
            if (ctList != null)
                arguments.Add(string.Format("-coverbytest:{0}", ctList), QuoteType.None, false);

            arguments.Add(string.Format("-log:{0}", LogLevel), false);

            // A service run therefore carries both the bare -register added first and -service
            // here.
            if (IsService)
                arguments.Add("-service", false);

            if (OldStyle)
                arguments.Add("-oldstyle", false);
            return arguments;
        }

        /// <summary>
        /// Supplies one collector under the namespace OpenCover.Console.Default. It has a fixed
        /// Guid and uses a PathFinderPlugIn that looks for opencover.console.exe and stores it in
        /// Path. One search entry is built from Environment.UserName each time this method runs, so
        /// it reflects the account running the code. The others are fixed folders and
        /// environment-variable forms.
        /// </summary>
        public override IEnumerable<Continua.Properties.PropertyCollector> GetDefaultCollectors()
        {
            return new Continua.Properties.PropertyCollector[]
			{
				new PropertyCollector(new Guid("{3bc1d241-9465-4f27-92fd-290e600d6482}"),
				  "OpenCover.Console.Default", 
				  "Default property collector for OpenCover.",
				  // plugin class name, not plugin type name!
				  new Continua.Properties.PlugIns.PathFinderPlugIn
				  {
					  Executable = "opencover.console.exe",
					  PropertyName = "Path",
					  SearchPaths = new string[] {
						  @"C:\Users\administrator\AppData\Local\Apps\OpenCover",
						  @"C:\Users\admin\AppData\Local\Apps\OpenCover",
						  @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\OpenCover",
						  @"%PROGRAMFILES%\OpenCover", 
						  @"%PROGRAMFILES(x86)%\OpenCover", 
						  @"%PATH%"
					  }
				  }) 
			};
        }

        public override string PropertyCollectorPattern
        {
            get
            {
                // Matches any namespace that begins with OpenCover.Console, including the default
                // collector's OpenCover.Console.Default.
                return @"^OpenCover\.Console.*";
            }
        }

        /// <summary>
        /// For a target of C:\ws\tools\nunit-console.exe the result is C:\ws\tools. A bare file
        /// name yields an empty string, and a root path such as C:\ yields null. Exceptions from
        /// Path.GetDirectoryName are rethrown as a SteppingException naming the path, with the
        /// original exception kept as inner.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            string executablePath = context.ExpandQueries(TargetApplication, true);
            string workingDirectory = "";
            try
            {
                workingDirectory = Path.GetDirectoryName(executablePath);
            }
            catch(Exception ex)
            {
                throw new SteppingException(string.Format("An error occurred while getting working directory from the target application file '{0}'. Details: {1}", executablePath, ex.Message), ex);
            }

            return workingDirectory;
        }

        /// <summary>
        /// The base handler runs first and gets exitCode by reference, so the zero test below sees
        /// any value it leaves. Reports are only built after a zero exit code, so a failed or
        /// offset run produces none.
        /// </summary>
        protected override void OnExecutionComplete(IBuildSteppingContext context, ref int exitCode)
        {
            base.OnExecutionComplete(context, ref exitCode);
            if (GenerateReports && exitCode == 0)
            {
                // ReportGenerator.exe -reports:reports1.xml -targetdir:reportDir
                string reportDir = Path.GetDirectoryName(context.ExpandQueries(OutputXml)) + @"\CoverageReport";
                if (!Directory.Exists(reportDir))
                    Directory.CreateDirectory(reportDir);

                // Runs a nested ReportGeneratorAction synchronously on the same context. It reads
                // the expanded output XML, writes HTML at Info verbosity, and resolves its tool
                // through the ReportGenerator.Default namespace.
                new ReportGeneratorAction
                {
                    Reports = new string[] { context.ExpandQueries(OutputXml) },
                    TargetDirectory = reportDir,
                    ReportTypes = new ReportGeneratorReportType[] { ReportGeneratorReportType.Html },
                    PropertyNamespace = "ReportGenerator.Default",
                    Verbosity = ReportGeneratorVerbosity.Info
                }.Execute(context);
            }
        }
    }
}
