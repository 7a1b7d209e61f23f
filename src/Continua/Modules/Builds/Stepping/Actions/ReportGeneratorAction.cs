/*
 * Runs reportgenerator.exe to turn coverage reports into readable reports, translating each plugin
 * property into one command-line switch. Multi-line settings are expanded and joined with
 * semicolons through ArrayToString. A setting that is null, or that ArrayToString turns into null,
 * is left off the command line rather than passed empty. The default property collector locates
 * the executable, and the process runs from the parent of the expanded target directory.
 */
using System;
using System.Collections.Generic;
using Continua.API.PlugIns;
using System.Runtime.Serialization;
using System.IO;
using Continua.Common;
using Continua.Common.Stepping;
using Continua.IO;
using Continua.Monitoring;
using Continua.Properties;
using Continua.Properties.PlugIns;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.Extensibility;
using Continua.Shared.Services;
using Continua.Stepping;
using Continua.IO.Processes;
using System.ServiceModel;
using Continua.Exceptions;
using Continua.Stepping.Annotations;
using Continua.Model.Security;
using Continua.Security;
using Continua.Security.Utils;
using Continua.Communication.Messaging.Message;
using Continua.Communication.Messaging.Handlers;
using Continua.Communication;






namespace Continua.Modules.Builds.Stepping.Actions
{
    [PlugIn("Code Coverage", "ReportGenerator", DefaultInstanceName = "ReportGenerator [${TargetApplication}]", HelpUrlKey = "ReportGeneratorActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [PlugInGroupOrder("ReportGenerator", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    [DataContract]
    public class ReportGeneratorAction : BuildExecuteAction, IRemote, IRequireable
    {

        /// <summary>
        /// Holds one report path or wildcard per line; the lines become a single
        /// semicolon-separated -reports value.
        /// </summary>
        [PlugInProperty("ReportGenerator", "Reports", MaxLength = 10240, Type = PlugInPropertyType.TextArea, Description = "The coverage reports that should be parsed. Wildcards are allowed.", Group = "ReportGenerator", Expandable = true, IsRequired = true, PlaceHolderText = @"$Workspace$\output\codeCoverage.xml")]
        [DataMember(Order = 1)]
        public string[] Reports { get; set; }

        [PlugInProperty("ReportGenerator", "Target Directory", Group = "ReportGenerator", Type = PlugInPropertyType.String, IsRequired = true, Description = "The directory where the generated report should be saved.", Expandable = true, PlaceHolderText = @"$Workspace$\output\")]
        [DataMember(Order = 2)]
        public string TargetDirectory { get; set; }

        /// <summary>
        /// Several formats can be chosen; GetCommandLine writes all their enum names into one
        /// -reporttypes switch.
        /// </summary>
        [PlugInProperty("ReportGenerator", "Report Types", Group = "ReportGenerator", Type = PlugInPropertyType.MultiEnum, IsRequired = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "The output formats and scope.")]
        [DataMember(Order = 3)]
        public ReportGeneratorReportType[] ReportTypes { get; set; }

        [PlugInProperty("Options", "Source Directories", Type = PlugInPropertyType.TextArea, Description = "Directories which contain the corresponding source code.", HoverInformation = "These are used if the coverage report contains classes without path information.", MaxLength = 10240, Group = "Options", Expandable = true, PlaceHolderText = @"$Workspace$\output\source")]
        [DataMember(Order = 4)]
        public string[] SourceDirectories { get; set; }

        [PlugInProperty("Options", "Filters", Type = PlugInPropertyType.TextArea, Description = "List of assemblies that should be included or excluded in the report.", HoverInformation = "Exclusion filters take precedence over inclusion filters. Wildcards are allowed.", PlaceHolderText = "+*", MaxLength = 10240, Group = "Options", Expandable = true)]
        [DataMember(Order = 5)]
        public string[] Filters { get; set; }

             
        [PlugInProperty("Options", "Verbosity", Default = "Verbose", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Options")]
        [DataMember(Order = 6)]
        public ReportGeneratorVerbosity Verbosity { get; set; }

        
        [PlugInProperty("Environment", "Environment Variables", FullWidth = true, Description = "Specify 1 name & value pair per line", PlaceHolderText = @"variable_name=variable_value", Size = 12, MaxLength = 10240, Expandable = true, Type = PlugInPropertyType.TextArea, Group = "Environment")]
        [DataMember(Order = 7)]
        public string[] EnvironmentVariables { get; set; }


        protected override string[] GetEnvironmentVars()
        {
            return EnvironmentVariables;
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();

            // When ArrayToString returns null the switch is dropped. Otherwise the whole list is
            // one double-quoted argument, e.g. lines a.xml and b.xml give -reports:a.xml;b.xml.
            string reports = ArrayToString(context, Reports, ";");
            if (reports != null)
                args.Add(string.Format("-reports:{0}", reports), QuoteType.Double);

            // Whitespace-only input is skipped. The value is expanded but not anchored to the
            // workspace, so it is passed exactly as expanded.
            if (!string.IsNullOrWhiteSpace(TargetDirectory))
                args.Add(string.Format("-targetdir:{0}", context.ExpandQueries(TargetDirectory, false)), QuoteType.Double);

            
            if (ReportTypes != null)
                args.Add(string.Format("-reporttypes:{0}", string.Join<ReportGeneratorReportType>(";+", ReportTypes)));

            
            if (SourceDirectories != null)
            {
                // Joined the same way as Reports, with a null result again leaving the switch out.
                string sourceDirs = ArrayToString(context, SourceDirectories, ";");
                if (sourceDirs != null)
                    args.Add(string.Format("-sourcedirs:{0}", sourceDirs), QuoteType.Double);
            }
            
            if (Filters != null)
            {
                string filters = ArrayToString(context, Filters, ";");
                if (filters != null)
                    args.Add(string.Format("-filters:{0}", filters), QuoteType.Double);
            }

            
            // Always added, because an enum property always holds a value; its name is written as
            // is, e.g. -verbosity:Verbose.
            args.Add(string.Format("-verbosity:{0}", Verbosity));

            return args;
        }


        public override IEnumerable<PropertyCollector> GetDefaultCollectors()
        {
            List<PropertyCollector> collectors = new List<PropertyCollector>();

            PathFinderPlugIn finder = new PathFinderPlugIn();

            finder.Executable = "reportgenerator.exe";
            // Candidate folders are local app folders under two fixed user profiles and under the
            // current user's profile, both Program Files folders, and the PATH.
            finder.SearchPaths = new string[]{
                @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator",
                @"C:\Users\admin\AppData\Local\Apps\ReportGenerator",
                string.Format(@"C:\Users\{0}\AppData\Local\Apps\ReportGenerator", Environment.UserName),
                @"%PROGRAMFILES%\ReportGenerator",
                @"%PROGRAMFILES(x86)%\ReportGenerator",
                @"%PATH%"};
            finder.PropertyName = "Path";

            // The name ReportGenerator.Default matches PropertyCollectorPattern below, and the
            // found location is stored in the Path property.
            collectors.Add(new PropertyCollector(new Guid("{4e421b28-3b92-440f-b73a-58e49adffc5c}"), "ReportGenerator.Default", "Default property collector for ReportGenerator.", finder));

            return collectors;
        }

        public override string PropertyCollectorPattern
        {
            // Matches any collector name that starts with ReportGenerator, because \.* also
            // matches zero dots and the pattern has no end anchor.
            get { return @"^ReportGenerator\.*"; }
        }

       
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var targetDirectory = context.ExpandQueries(TargetDirectory, false);
            string workFile = "";

            try
            {
                // GetDirectoryName drops the last segment, so C:\ws\output gives C:\ws. With a
                // trailing separator, as in C:\ws\output\, it gives C:\ws\output itself. A null
                // target gives null without throwing.
                workFile = Path.GetDirectoryName(targetDirectory);
            }
            catch (Exception ex)
            {
                // A path that GetDirectoryName rejects is rethrown as a SteppingException naming
                // the expanded target, with the original exception kept as the inner exception.
                throw new SteppingException(string.Format("An error occurred while getting working directory from the target directory file '{0}'. Details: {1}", targetDirectory, ex.Message), ex);
            }

            return workFile;
        }

    }
}
