/*
 * Turns the MSTest step's settings into an MSTest command line, runs it through the UnitTestAction
 * base class, and hands back the results file for parsing. GetCommandLine branches on
 * MSTestFileType: container mode expands and matches assembly patterns into /testcontainer
 * switches, and metadata mode adds /testmetadata plus /testlist. Filter, config and results
 * switches are then added for either mode. GetCommandLine stores the chosen results path in
 * _resultsFile, which GetUnitTestReportFiles later returns, so the command line must be built
 * before report files are asked for. Validate checks the same required fields at configuration
 * time, and GetDefaultCollectors supplies one property collector per MSTest version.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.UnitTest;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.PropertyCollectors.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The DataMember orders and PlugInProperty attributes drive both serialization and the
    /// settings form; DefaultInstanceName fills its placeholder from the hidden FileName property
    /// below.
    /// </summary>
    [DataContract]
    [PlugIn("Testing", "MSTest", DefaultInstanceName = "MSTest [${FileName}]", HelpUrlKey = "MSTestActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    public class MSTestAction : UnitTestAction
    {
        /// <summary>
        /// Selects which branch of GetCommandLine and Validate runs, and which of the next two
        /// fields is shown through their VisibilityRule attributes.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Test", "Type", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public virtual MSTestFileType MSTestFileType
        {
            get;
            set;
        }

        /// <summary>
        /// Used only when MSTestFileType is TestMetadata; GetCommandLine throws a SteppingException
        /// if it is null or empty in that mode.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Test", "Metadata File", Description = "The name of the metadata test file. [/testmetadata]", Expandable = true, IsRequired = true, PlaceHolderText = @"Source\UnitTests\TestSolution.vsmdi", UseFileSpecs = true, FileSpecs = "vsmdi")]
        [VisibilityRule("MSTestFileType", PlugInRuleOperator.EqualTo, "TestMetadata")]
        public virtual string MetadataFile
        {
            get;
            set;
        }

        /// <summary>
        /// Each entry may hold expressions and wildcards; GetTestableFiles expands, anchors and
        /// matches them against the file system.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Test", "Container or Assembly Files", Type = PlugInPropertyType.Memo, MaxLength = 10240, Description = "List of test assemblies. [/testcontainer]", PlaceHolderText = @"Source\UnitTests\Tests*.dll", Expandable = true, IsRequired = true, Patternable = true)]
        [VisibilityRule("MSTestFileType", PlugInRuleOperator.EqualTo, "TestContainerOrAssembly")]
        public virtual string[] TestAssembliesOrContainers
        {
            get;
            set;
        }

        /// <summary>
        /// Comma-separated list; GetCommandLine adds one /test switch per non-empty item in either
        /// file mode.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Test", "Tests", Group = "Settings", Description = "The names of tests you want to test. Comma separated. [/test]", PlaceHolderText = "TestMethod1,TestMethod3,TestMethod10", Expandable = true)]
        [VisibilityRule("MSTestFileType", PlugInRuleOperator.NotEqualTo, "TestMetadata,TestContainerOrAssembly")]
        public virtual string Tests
        {
            get;
            set;
        }

        [DataMember(Order = 5)]
        [PlugInProperty("Test", "Test Lists", Group = "Settings", Description = "The names of test lists you want to test. Comma separated. [/testlist]", PlaceHolderText = "TestList2,TestList3", Expandable = true)]
        [VisibilityRule("MSTestFileType", PlugInRuleOperator.EqualTo, "TestMetadata")]
        public virtual string TestLists
        {
            get;
            set;
        }

        [DataMember(Order = 6)]
        [PlugInProperty("Test", "Test Categories", Group = "Settings", Description = "The names of test categories you wish to test. <br/>This field supports MSTest category filter syntax, please see <a target='_blank' href='http://msdn.microsoft.com/en-us/library/ms182489.aspx#category'>Microsoft MSTest documentation</a> for further usage information. [/category]", HoverInformation = "This field represents the names of test categories that you wish to execute. It supports the MSTest category filter syntax <br/>e.g. <ul style=\"list-style-type: none;\"><li><b>TestCategory1&TestCategory2</b> - will run tests that exist only in both categories</li><li><b>TestCategory1|TestCategory2</b> - will run tests that exist in either category</li><li><b>TestCategory1&!TestCategory2</b> - will run tests from TestCategory1 that are not in TestCategory2</li>", PlaceHolderText = "TestCategory1|TestCategory2", Expandable = true)]
        [VisibilityRule("MSTestFileType", PlugInRuleOperator.NotEqualTo, "TestMetadata,TestContainerOrAssembly")]
        public virtual string TestCategories
        {
            get;
            set;
        }

        [DataMember(Order = 7)]
        [PlugInProperty("Test", "Configuration File", Group = "Settings", Description = "The configuration file you want to use. Optional. [/runconfig]", PlaceHolderText = @"Source\UnitTests\solution.testsettings", Expandable = true)]
        public virtual string ConfigurationFile
        {
            get;
            set;
        }

        [DataMember(Order = 8)]
        [PlugInProperty("Test", "Results File", Description = "The file you want test results placed in. [/resultsfile]", PlaceHolderText = @"Output\Tests\test_result.trx", Expandable = true)]
        public virtual string ResultsFile
        {
            get;
            set;
        }

        /// <summary>
        /// Filled client-side from MetadataFile or TestAssembliesOrContainers, keeping only the
        /// text before the first comma, so "Tests1.dll,Tests2.dll" yields "Tests1.dll"; a null or
        /// undefined value gives an empty string.
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Test", "File Name", Description = "Hidden control to store action identifier.", Type = PlugInPropertyType.Hidden)]
        [ConditionalValueRule("MSTestFileType", PlugInRuleOperator.EqualTo, "TestMetadata", FieldIfTrue = "MetadataFile", FieldIfFalse = "TestAssembliesOrContainers", ResultJSFunction = "if (typeof value === 'undefined' || value == null) return ''; return value.split(',')[0];")]
        public virtual string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Written by GetCommandLine and read by GetUnitTestReportFiles; until GetCommandLine runs
        /// it stays empty, and the report list then holds that empty string.
        /// </summary>
        private string _resultsFile = string.Empty;

        /// <summary>
        /// A new parser instance is returned on every access, so no parse state is kept between
        /// reads.
        /// </summary>
        protected override IUnitTestParserHelper Parser
        {
            get { return new UnitTest.MSTestParserHelper(); }
        }

        /// <summary>
        /// Builds the full argument list and also decides, creates the folder for, and remembers
        /// the results file path.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // The ":" joins each switch to its value in MSTest's /switch:value form, e.g.
            // /resultsfile:path.
            ProcessArguments cmdLine = new ProcessArguments(":");

            switch (MSTestFileType)
            {
                case MSTestFileType.TestContainerOrAssembly:

                    // This only rejects a null or empty array; an array of blank entries gets past
                    // here and fails later in GetTestableFiles when nothing matches.
                    if (TestAssembliesOrContainers == null || TestAssembliesOrContainers.Length == 0)
                    {
                        throw new SteppingException("No test file(s) provided");
                    }

                    // One /testcontainer switch is added per matched file, so a pattern matching
                    // two DLLs yields two switches.
                    foreach (string file in GetTestableFiles(context, TestAssembliesOrContainers))
                    {
                        cmdLine.AddWithValue(@"/testcontainer", file);
                    }

                    break;
                case MSTestFileType.TestMetadata:
                    if (string.IsNullOrEmpty(MetadataFile))
                    {
                        throw new SteppingException("No metadata file provided");
                    }
                    // Expanded first, then anchored so that a relative path resolves under the
                    // workspace.
                    var _metadataFile = context.AnchorPathToWorkspace(context.ExpandSafeString(MetadataFile, "Metadata file"));

                    cmdLine.AddWithValue(@"/testmetadata", _metadataFile);

                    if (!string.IsNullOrEmpty(TestLists))
                    {
                        // RemoveEmptyEntries drops blanks such as the middle of "A,,B", but the
                        // split does not trim, so "A, B" passes " B" with its leading space to
                        // expansion.
                        string[] tl = TestLists.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                        foreach (string item in tl)
                        {
                            // The masked form is passed alongside the expanded value so it can be
                            // shown in place of the real one.
                            var ms = context.ExpandStringWithMask(item, "item of Testlists");
                            cmdLine.AddWithValue(@"/testlist", ms.Value, maskedValue: ms.MaskedValue);
                        }
                    }

                    break;

            }

            // These apply to all kinds of lists

            if (!string.IsNullOrEmpty(Tests))
            {
                // Runs for both file types, after the mode-specific switches.
                string[] t = Tests.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in t)
                {
                    var ms = context.ExpandStringWithMask(item, "item of Tests");
                    cmdLine.AddWithValue(@"/test", ms.Value, maskedValue: ms.MaskedValue);
                }
            }

            // Checked once before expansion and again after it, because an expression can expand
            // to blank text, and a blank /category is never added.
            if (!string.IsNullOrWhiteSpace(TestCategories))
            {
                var ms = context.ExpandStringWithMask(TestCategories, "Test Categories");
                // Double quotes keep filter characters such as &, | and ! in a value like "A&!B"
                // together as one argument.
                if (!string.IsNullOrWhiteSpace(ms.Value))
                    cmdLine.AddWithValue(@"/category", ms.Value, QuoteType.Double, maskedValue: ms.MaskedValue);
            }

            if (!string.IsNullOrEmpty(ConfigurationFile))
            {
                var ms = context.ExpandStringWithMask(ConfigurationFile, "Configuration File");
                cmdLine.AddWithValue(@"/runconfig", ms.Value, maskedValue: ms.MaskedValue);
            }

            // A default name is set first; ToFileTimeUtc gives a count of 100-nanosecond ticks, so
            // each run gets a distinct MSTestOutput_<ticks>.trx in the workspace.
            this._resultsFile = context.AnchorPathToWorkspace(string.Format("MSTestOutput_{0}.trx", System.DateTime.UtcNow.ToFileTimeUtc()));
            // A user-supplied results path replaces the default and is expanded and anchored the
            // same way as the metadata file.
            if (!string.IsNullOrEmpty(ResultsFile))
            {
                _resultsFile = context.AnchorPathToWorkspace(context.ExpandSafeString(ResultsFile, "Results File"));
            }

            // The folder is created up front so the results file has an existing directory to be
            // written into.
            var resultDirectory = Path.GetDirectoryName(_resultsFile);
            if (!Directory.Exists(resultDirectory))
            {
                Directory.CreateDirectory(resultDirectory);
            }
            cmdLine.AddWithValue(@"/resultsfile", this._resultsFile);
            return cmdLine;
        }

        /// <summary>
        /// Expands the patterns, anchors them to the workspace, matches them on disk, and logs each
        /// file found; it throws if nothing matches.
        /// </summary>
        private IEnumerable<string> GetTestableFiles(IBuildSteppingContext context, string[] filePatterns)
        {
            List<string> unexpandedFilePaths = new List<string>();
            // Entries that expand to blank are skipped; the rest still hold their wildcards, which
            // FileMatcher resolves below.
            foreach (var item in context.ExpandSafeStrings(filePatterns, "Container or Assembly Files"))
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    var result = context.AnchorPathToWorkspace(item);
                    unexpandedFilePaths.Add(result);
                }
            }


            List<string> files;
            // The matches are copied into a list inside the using block, so any lazy enumeration
            // completes before the matcher is disposed.
            using (var matcher = new FileMatcher())
            {
                files = new List<string>(matcher.GetMatches(unexpandedFilePaths));
            }

            // An empty match set stops the step here rather than starting MSTest with no
            // /testcontainer switch.
            if (files.Count == 0)
            {
                throw new SteppingException("No testable files found. Check that you have entered valid paths for the Container or Assembly Files field. Also ensure that the Workspace and Repository Rules are set up correctly to copy the files to the agent.");
            }
            foreach (string item in files)
            {
                context.SendLogMessage(new Message(MessageStatusType.Success, "Testing file " + item + ".", true));
            }
            return files;
        }

        /// <summary>
        /// The process runs from the workspace root, the same base that all path anchoring in this
        /// class uses.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            return context.GetWorkspacePath();
        }

        /// <summary>
        /// The exit code is not consulted here; the message is always logged with Success status
        /// and the parse result's text.
        /// </summary>
        protected override void OnInterpretResultMessage(IBuildSteppingContext context, UnitTestParseResult parseResult, int exitCode)
        {
            Message resultMsg = new Message(MessageStatusType.Success, "MSTest results: {0} ", parseResult.ToString());
            context.SendLogMessage(resultMsg);
        }

        /// <summary>
        /// Returns the single path that GetCommandLine chose, whether that is the default name or
        /// the user's ResultsFile.
        /// </summary>
        protected override List<string> GetUnitTestReportFiles(IBuildSteppingContext context, string consoleOutput)
        {
            return new List<string> { _resultsFile };
        }

        #region PropertyCollectorSupport

        /// <summary>
        /// Matches "MSTest" alone or names beginning "MSTest.", e.g. "MSTest.VisualStudio.2019",
        /// but not "MSTestX".
        /// </summary>
        public override string PropertyCollectorPattern
        {
            get { return @"^MSTest(?:\.|$)"; }
        }

        /// <summary>
        /// Nine definitions, one per MSTestVersion value, each with a fixed Guid and a name that
        /// fits PropertyCollectorPattern.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
            {
                new PropertyCollectorDefinition(new System.Guid("033cbffe-45ff-47a9-a8cd-ce3654ee959c"), "MSTest.VisualStudio.2005", string.Empty, new MSTestPlugIn { Version = MSTestVersion.VS2005 }),
                new PropertyCollectorDefinition(new System.Guid("6ca0945d-1526-4bc1-9aee-d448209fbc5d"), "MSTest.VisualStudio.2008", string.Empty, new MSTestPlugIn { Version = MSTestVersion.VS2008 }),
                new PropertyCollectorDefinition(new System.Guid("4306ec7a-c140-48ba-af3b-b21765e36491"), "MSTest.VisualStudio.2010", string.Empty, new MSTestPlugIn { Version = MSTestVersion.VS2010 }),
                new PropertyCollectorDefinition(new System.Guid("bf838ddc-33c4-4547-9f43-9d754231b743"), "MSTest.VisualStudio.2012", string.Empty, new MSTestPlugIn { Version = MSTestVersion.VS2012 }),
                new PropertyCollectorDefinition(new System.Guid("0c78833b-79fb-438d-aa1f-da8fa5bbd695"), "MSTest.VisualStudio.2013", string.Empty, new MSTestPlugIn { Version = MSTestVersion.VS2013 }),
                new PropertyCollectorDefinition(new System.Guid("6b46a7f9-b7ab-4b12-b4f1-22a68e3d8d16"), "MSTest.VisualStudio.2015", string.Empty, new MSTestPlugIn { Version = MSTestVersion.VS2015 }),
                new PropertyCollectorDefinition(new System.Guid("8755eb9d-ae6a-4bf4-9f7a-390a429e0e09"), "MSTest.VisualStudio.2017", string.Empty, new MSTestPlugIn { Version = MSTestVersion.VS2017 }),
                new PropertyCollectorDefinition(new System.Guid("56e3fa72-6aa4-4723-b02c-c00f2f984013"), "MSTest.VisualStudio.2019", string.Empty, new MSTestPlugIn { Version = MSTestVersion.VS2019 }),
                new PropertyCollectorDefinition(new System.Guid("d0cce9af-1d7c-4373-8e01-38f5ec059f42"), "MSTest.VisualStudio.2022", string.Empty, new MSTestPlugIn { Version = MSTestVersion.VS2022 })
            };
        }

        #endregion

        #region Validation
        /// <summary>
        /// Failures throw ValidationException rather than returning false; the return value comes
        /// from the base class once every check here passes.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if(MSTestFileType == MSTestFileType.TestContainerOrAssembly)
            {
                // Requires at least one non-blank entry, so an array holding only whitespace is
                // rejected.
                if(TestAssembliesOrContainers == null || !TestAssembliesOrContainers.Any(f => !string.IsNullOrWhiteSpace(f)))
                {
                    throw new ValidationException("Container or Assembly Files is required");
                }

                foreach (var item in TestAssembliesOrContainers)
                {
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        // Each non-blank entry is checked separately; this is the only call here
                        // that passes true as the first flag.
                        item.ValidateExpressionPathField("Container or Assembly Files", true, false);
                    }
                }
            }
            else
            {
                // This branch covers every type other than TestContainerOrAssembly, so
                // MetadataFile is required in all of them.
                if (string.IsNullOrWhiteSpace(MetadataFile))
                {
                    throw new ValidationException("Metadata File is required");
                }
                MetadataFile.ValidateExpressionPathField("Metadata File", false, false);
            }
            if (!string.IsNullOrWhiteSpace(ConfigurationFile))
            {
                ConfigurationFile.ValidateExpressionPathField("Configuration File", false, false);
            }
            if (!string.IsNullOrWhiteSpace(ResultsFile))
            {
                ResultsFile.ValidateExpressionPathField("Results File", false, false);
            }
            // Optional path fields are checked only when filled; the base class then applies its
            // own rules and decides the result.
            return base.Validate(context);
        }
        #endregion
    }
}
