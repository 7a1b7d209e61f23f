/*
 * Builds the process arguments, working directory and validation for a code-coverage console step
 * whose executable is found through property collectors. GetCommandLine picks the profiling-target
 * arguments from ProfilingTarget. It then appends the output file and the optional working folder
 * and settings file as "//" switches, expanding each field through the stepping context and
 * anchoring paths to the workspace. GetWorkingDirectory uses the expanded Working Folder, or else
 * the folder that holds the output file. Validate checks field syntax before returning the base
 * result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds.Actions
{    
    [DataContract]    
    [PlugIn("Code Coverage", "NCover 3", DefaultInstanceName = "NCover 3 [${OutFile}]", HelpUrlKey = "NCoverActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Options", 1)]
    [PlugInGroupOrder("Environment", 2)]    
    public class NCoverAction : BuildExecuteAction, IRequireable
    {        
        #region Settings        
        /// <summary>
        /// Chooses which branch of GetCommandLine runs and which dependent Profiling fields are
        /// shown. Validate checks the Application-only fields just when this is Application.
        /// </summary>
        [PlugInProperty("Profiling", "Profiling Target", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), IsRequired = true)]
        [DataMember(Order = 1)]
        public ProfilingTargets ProfilingTarget { get; set; }

        /// <summary>
        /// Becomes the first argument for the Application target after expansion and anchoring.
        /// Validate path-checks it only when it is non-blank.
        /// </summary>
        [PlugInProperty("Profiling", "Application to Profile", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, Description = "The path of the application to profile.", PlaceHolderText = @"$Workspace$\myApplication.exe", DependencyFieldName = "ProfilingTarget", DependencyValue = "Application")]
        [VisibilityRule("ProfilingTarget", PlugInRuleOperator.EqualTo, "Application")]
        [DataMember(Order = 2)]
        public string Application { get; set; }

        /// <summary>
        /// Added with NeverQuote, unlike the path fields, which use QuoteIfContainsSpaces. It is
        /// appended only when non-blank and comes straight after the application path.
        /// </summary>
        [PlugInProperty("Profiling", "Application Arguments", Type = PlugInPropertyType.Text, Expandable = true, Description = "A list of arguments to pass to your application. ie. unit test assemblies.", DependencyFieldName = "ProfilingTarget", DependencyValue = "Application")]
        [VisibilityRule("ProfilingTarget", PlugInRuleOperator.EqualTo, "Application")]
        [DataMember(Order = 3)]
        public string AppArgs { get; set; }

        /// <summary>
        /// Used in two places: as the "//w" switch in GetCommandLine and as the process working
        /// directory in GetWorkingDirectory. Both uses apply to any target whenever the value is
        /// non-blank.
        /// </summary>
        [PlugInProperty("Profiling", "Working Folder", Type = PlugInPropertyType.Text, Expandable = true, Description = "Your application assemblies working folder. [//working-directory]", PlaceHolderText = @"$Source.MyRepository$\bin\", DependencyFieldName = "ProfilingTarget", DependencyValue = "Application")]
        [VisibilityRule("ProfilingTarget", PlugInRuleOperator.EqualTo, "Application")]
        [DataMember(Order = 4)]
        public string WorkingFolder { get; set; }

        /// <summary>
        /// Sent as the value of "//svc" together with its masked form. Validate applies no path
        /// check to it.
        /// </summary>
        [PlugInProperty("Profiling", "Service Name", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, Description = "NCover will start and cover any code executed within the given service.", PlaceHolderText = "MSDTC", DependencyFieldName = "ProfilingTarget", DependencyValue = ProfilingTargets.Service)]
        [VisibilityRule("ProfilingTarget", PlugInRuleOperator.EqualTo, "Service")]
        [DataMember(Order = 5)]
        public string ServiceName { get; set; }

        /// <summary>
        /// When non-blank, it is path-checked in Validate and emitted as "//r", the last switch on
        /// the command line.
        /// </summary>
        [PlugInProperty("Options", "Settings File", Type = PlugInPropertyType.Text, Expandable = true, Description = "Set coverage settings based on a settings file. [//read-settings-file]", PlaceHolderText = @"$Source.MyRepository$\tests\settingsfile.xml", UseFileSpecs = true, FileSpecs = "xml")]
        [DataMember(Order = 6)]
        public string SettingsFile { get; set; }

        /// <summary>
        /// The only field that Validate rejects when blank. It feeds the "//x" switch and, when
        /// there is no Working Folder, the working directory.
        /// </summary>
        [PlugInProperty("Output", "Output File", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, Description = "The path and file name of your coverage output file. [//xml]", PlaceHolderText = @"$Workspace$\Output\coverage.xml")]
        [DataMember(Order = 7)]
        public string OutFile { get; set; }

        /// <summary>
        /// The VisibilityRule attributes above compare against these member names as strings
        /// ("Application", "Service"), so renaming a member detaches its dependent fields. Iis has
        /// no dependent fields.
        /// </summary>
        public enum ProfilingTargets
        {
            Application,
            Iis,
            Service
        }
       
        #endregion

        /// <summary>
        /// Arguments come in a fixed order: target arguments, then "//x", then "//w", then "//r".
        /// For example, Application "$Workspace$\app.exe" with AppArgs "tests.dll" gives the
        /// anchored app path, then tests.dll, then "//x" with the anchored output file. A
        /// ProfilingTarget value outside the enum matches no case and adds no target arguments.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();

            switch (ProfilingTarget)
            {
                case ProfilingTargets.Application:
                    args.Add(context.AnchorPathToWorkspace(context.ExpandSafeString(Application, "Application to Profile")), QuoteType.QuoteIfContainsSpaces);
                    if (!String.IsNullOrWhiteSpace(AppArgs))
                        args.Add(context.ExpandSafeString(AppArgs, "Application Arguments"), QuoteType.NeverQuote);
                    break;
                case ProfilingTargets.Iis:
                    args.Add("//iis", QuoteType.NeverQuote);
                    break;
                case ProfilingTargets.Service:
                    // Expanded with a mask so that AddWithValue receives both the real value and
                    // its masked form.
                    var service = context.ExpandStringWithMask(ServiceName, "Service Name");
                    args.AddWithValue("//svc", service.Value, QuoteType.QuoteIfContainsSpaces, false, SecretType.None, service.MaskedValue, false);
                    break;
            }
            
            var output = context.ExpandStringWithMask(OutFile, "Output File");
            // The masked value is anchored as well, so the masked form carries the same
            // workspace-rooted path as the real one.
            args.AddWithValue("//x", context.AnchorPathToWorkspace(output.Value), QuoteType.QuoteIfContainsSpaces, false, SecretType.None, context.AnchorPathToWorkspace(output.MaskedValue), false);

            if (!String.IsNullOrWhiteSpace(WorkingFolder))
            {
                // Passes null as the masked value, unlike the service name and output file.
                args.AddWithValue("//w", context.AnchorPathToWorkspace(context.ExpandSafeString(WorkingFolder, "Working Folder")), QuoteType.QuoteIfContainsSpaces, false, SecretType.None, null, false);
            }

            if (!String.IsNullOrWhiteSpace(SettingsFile))
            {
                args.AddWithValue("//r", context.AnchorPathToWorkspace(context.ExpandSafeString(SettingsFile, "Settings File")), QuoteType.QuoteIfContainsSpaces, false, SecretType.None, null, false);
            }

            return args;
        }        

        /// <summary>
        /// Returns two collectors that both look for ncover.console.exe and store its location in
        /// the "Path" property. One searches %PATH% and the other the NCover folder under
        /// %PROGRAMFILES(x86)%. Each has a fixed GUID literal.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
                {
                    new PropertyCollectorDefinition(new Guid("{ed0da814-bc7f-44a8-8896-1a7a909528b4}"),
                        "NCover.Console.Default",
                        "Default property collector for NCover.",
                        new PathFinderPlugIn()
                        {
                                Executable = @"ncover.console.exe",
                                PropertyName = "Path",
                                SearchPaths = new[]
                                {
                                            @"%PATH%"
                                    }
                        }),
                    new PropertyCollectorDefinition(new Guid("{57E88C1E-5BD1-4536-B849-3288D150A4E0}"),
                        "NCover.Console.x86",
                        "Default property collector for NCover.",
                        new PathFinderPlugIn()
                        {
                                Executable = @"ncover.console.exe",
                                PropertyName = "Path",
                                SearchPaths = new[]
                                {
                                            @"%PROGRAMFILES(x86)%\NCover"
                                    }
                        })
                };
        }

        /// <summary>
        /// Matches "NCover.Console" exactly or followed by a dot. It therefore covers both default
        /// collectors, "NCover.Console.Default" and "NCover.Console.x86", but not "NCover.ConsoleX"
        /// or the "NCover.Reporting" collectors.
        /// </summary>
        public override string PropertyCollectorPattern
        {
            get { return @"^NCover\.Console(?:\.|$)"; }
        }

        /// <summary>
        /// With no Working Folder, an output file of "$Workspace$\Output\coverage.xml" is expanded
        /// and anchored, and its parent folder, the workspace's Output folder, becomes the working
        /// directory.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var workingDirectory = String.Empty;

            if (!String.IsNullOrWhiteSpace(WorkingFolder))
            {
                var expandedWorkingFolder = context.ExpandSafeString(WorkingFolder, "Working Folder");
                workingDirectory = context.AnchorPathToWorkspace(expandedWorkingFolder);
            }
            else
            {
                var outputFile = context.ExpandSafeString(OutFile, "Output File");
                var outputFilePath = context.AnchorPathToWorkspace(outputFile);
                // Any failure from Path.GetDirectoryName is rethrown as a SteppingException. Its
                // message names the anchored path, and the original exception is kept as the inner
                // exception.
                try
                {
                    workingDirectory = Path.GetDirectoryName(outputFilePath);
                }
                catch (Exception ex)
                {
                    throw new SteppingException("An error occurred while getting the working directory from the output file '" + outputFilePath + "'. Details: " + ex.Message, ex);
                }
            }

            return workingDirectory;
        }        
        
        /// <summary>
        /// Throws ValidationException for a blank OutFile, runs the expression path checks on the
        /// non-blank path fields, and then returns the base result.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (String.IsNullOrWhiteSpace(OutFile))
                throw new Continua.Shared.Exceptions.ValidationException("Output File is required");
            ExpressionUtils.ValidateExpressionPathField(OutFile, "Output File");
            if (!String.IsNullOrWhiteSpace(SettingsFile))
                ExpressionUtils.ValidateExpressionPathField(SettingsFile, "Settings File");

            // Application and WorkingFolder are checked only for the Application target, which
            // matches when they are visible. WorkingFolder is checked as a directory.
            if (ProfilingTarget == ProfilingTargets.Application)
            {
                if (!String.IsNullOrWhiteSpace(Application))
                    ExpressionUtils.ValidateExpressionPathField(Application, "Application To Profile");

                if (!String.IsNullOrWhiteSpace(WorkingFolder))
                    ExpressionUtils.ValidateExpressionPathField(WorkingFolder, "Working Folder", isDirectory: true);
            }

            return base.Validate(context);
        }
    }
}
