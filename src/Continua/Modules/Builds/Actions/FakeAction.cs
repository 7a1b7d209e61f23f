/*
 * Runs a Fake build script as a build step by supplying the working directory, command line and
 * default tool lookup to the BuildExecuteAction base. The serialised FakeFile, WorkingFolder,
 * Target and ExtraArgs settings feed both GetWorkingDirectory and GetCommandLine, which expand
 * expressions through the stepping context at run time. GetDefaultCollectors supplies a path
 * finder for fake.exe, and Validate checks the path fields before a run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Alphaleonis.Win32.Filesystem;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Collections;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    [PlugIn("Build Runners", "Fake", DefaultInstanceName = "Fake [${FakeFile}]", HelpUrlKey = "FakeActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Options", 1)]
    [PlugInGroupOrder("Environment", 2)]
    public class FakeAction : BuildExecuteAction
    {
        /// <summary>
        /// Picks the working directory in priority order: an explicit WorkingFolder first, then the
        /// folder that holds the Fakefile, then the workspace path. For example, if WorkingFolder
        /// is empty and FakeFile anchors to C:\ws\src\build.fsx, the result is C:\ws\src.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            if (!String.IsNullOrEmpty(WorkingFolder))
            {
                string folder = context.ExpandSafeString(WorkingFolder, "Working Folder");
                folder = context.AnchorPathToWorkspace(folder);
                return folder;
            }
            else if (!String.IsNullOrEmpty(FakeFile))
            {
                string absolutePath = context.ExpandSafeString(FakeFile, "Fakefile");
                string fullFilePath = context.AnchorPathToWorkspace(absolutePath);

                string workingDirectoryPath = String.Empty;

                try
                {
                    //Use the working folder selection if there is one.
                    // Else, use the directory of the specified file instead of us having to specify it by hand.
                    workingDirectoryPath = Path.GetDirectoryName(fullFilePath);
                }
                catch (Exception exp)
                {
                    // Any failure from GetDirectoryName is rethrown as a SteppingException that
                    // names the anchored path and keeps the original exception as the inner
                    // exception.
                    throw new Continua.Stepping.Common.SteppingException("An error occurred while getting working directory from the Fake file '" + fullFilePath + "'. Details: " + exp.Message, exp);
                }

                return workingDirectoryPath;
            }
            else
            {
                return context.GetWorkspacePath();
            }
        }

        [DataMember(Order = 3)]
        [PlugInProperty("Paths", "Fakefile", IsRequired = true, Expandable = true, Description = "The path and file name of your Fakefile.", PlaceHolderText = @"$Source.myRepository$\src\build.fsx", UseFileSpecs = true, FileSpecs = "fsx")]
        public string FakeFile { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Paths", "Working Folder", IsRequired = false, Expandable = true, PlaceHolderText = @"$Workspace$\build")]
        public string WorkingFolder { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Fake", "Fake Target", IsRequired = false, Expandable = false, Description = "Enter the target for Fake to execute.  If not specified the RunTargetOrDefault option from your script will be used.", PlaceHolderText = @"build")]
        public string Target { get; set; }

        [DataMember(Order = 6)]
        [PlugInProperty("Fake", "Extra Command Line Options", IsRequired = false, Expandable = true, Group="Options")]
        public string ExtraArgs { get; set; }

        /// <summary>
        /// Builds the arguments in a fixed order: the Fakefile, then the Target, then the extra
        /// options, skipping any that are null or empty. With FakeFile build.fsx, Target build and
        /// ExtraArgs --verbose, the list holds build.fsx and build with double quoting, followed by
        /// --verbose. Expanded values also carry a masked form; Target is added exactly as entered,
        /// with no expansion or mask.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments(" ");

            if (!String.IsNullOrEmpty(this.FakeFile))
            {
                var fakeFile = context.ExpandStringWithMask(FakeFile, "Fake File");
                arguments.Add(fakeFile.Value, QuoteType.Double, false, SecretType.None, fakeFile.MaskedValue);
            }

            if (!String.IsNullOrEmpty(this.Target))
            {
                arguments.Add(this.Target, QuoteType.Double);
            }

            if (!String.IsNullOrEmpty(this.ExtraArgs))
            {
                var extraArgs = context.ExpandStringWithMask(ExtraArgs, "Extra Fake Command Line Options");
                // Added with QuoteType.None, so the expanded string goes in without quoting and
                // can hold several options.
                arguments.Add(extraArgs.Value, QuoteType.None, false, SecretType.None, extraArgs.MaskedValue);
            }

            return arguments;
        }

        /// <summary>
        /// Matches collector names that are exactly Fake or that begin with Fake followed by a dot,
        /// such as Fake.Runtime.Default, but not a name like Fakes.
        /// </summary>
        public override string PropertyCollectorPattern { get { return "^Fake(?:\\.|$)"; } }

        /// <summary>
        /// Returns one default collector with a fixed Guid. It looks for fake.exe under the
        /// fake\tools folders of both program-files directories and on PATH, and records the result
        /// under the property name Path.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            var defs = new List<PropertyCollectorDefinition>();

            defs.Add(new PropertyCollectorDefinition(
                new Guid("{284C050A-274B-4C34-A7EB-BDCDB1ED89BD}"),
                "Fake.Runtime.Default", "Fake Default Runtime Property Collector.",
                new PathFinderPlugIn
                {
                    Executable = "fake.exe",
                    PropertyName = "Path",
                    SearchPaths = new [] { "%PROGRAMFILES%\\fake\\tools", "%PROGRAMFILES(x86)%\\fake\\tools", "%PATH%" }
                }
            ));

            return defs;
        }

        /// <summary>
        /// The Fakefile is mandatory and is checked as a file path; WorkingFolder is checked as a
        /// directory path only when it is not blank.
        /// </summary>
        public override bool Validate(Continua.Stepping.Common.IExpansionContext context)
        {
            if (String.IsNullOrWhiteSpace(FakeFile))
            {
                throw new ValidationException("Fakefile is required");
            }

            ExpressionUtils.ValidateExpressionPathField(FakeFile, "Fakefile", false, false);

            if (!String.IsNullOrWhiteSpace(WorkingFolder))
            {
                ExpressionUtils.ValidateExpressionPathField(WorkingFolder, "Working Folder", false, true);
            }

            return base.Validate(context);
        }
    }
}
