/*
 * Runs a Newman collection as a unit-test build action: it turns its serialized properties into
 * one Newman command line and launches it through the command interpreter with "/c". Initialise
 * sets a fresh run id and clears the cached working directory. GetFirstAdditionalAction can chain
 * npm installs of Newman and its reporters to run first. GetCommandLine then builds the arguments
 * and records the JUnit and HTML export paths in fields. After the run, GetUnitTestReportFiles
 * hands the JUnit file to the parser, and OnExecutionComplete registers the HTML file as a server
 * report. GetWorkingDirectory's cached result is shared by the command line, the default report
 * folder and the install folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.NPMActions;
using Continua.Modules.Builds.Actions.UnitTest;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The default instance name embeds "[${CollectionFile}]", which OnExecutionComplete cuts off
    /// at the first "[" when it derives a report name. The PlugInGroupOrder attributes set the
    /// order of the property groups in the editor, from NPM at 2 through Environment at 11.
    /// </summary>
    [DataContract]
    [PlugIn("Testing", "Newman Run", "Newman Postman Collection Runner",
        Keywords = "postman,collection runner,api", DefaultInstanceName = "Newman Run [${CollectionFile}]",
        HelpUrlKey = "NewmanRunActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("NPM", 2)]
    [PlugInGroupOrder("Files", 3)]
    [PlugInGroupOrder("Variables", 4)]
    [PlugInGroupOrder("Settings", 5)]
    [PlugInGroupOrder("SSL", 6)]
    [PlugInGroupOrder("Export", 7)]
    [PlugInGroupOrder("Reporters", 8)]
    [PlugInGroupOrder("Report", 9)]
    [PlugInGroupOrder("Options", 10)]
    [PlugInGroupOrder("Environment", 11)]
    public class NewmanAction : UnitTestAction, IHasAdditionalExecuteActions<IBuildSteppingContext>
    {
        /// <summary>
        /// The file name that the default property collector searches for in the paths listed.
        /// </summary>
        private const string _executableFile = @"newman.cmd";

        /// <summary>
        /// Cache for GetWorkingDirectory. Null means not yet worked out, and Initialise and the
        /// CollectionFile and WorkingDirectory setters put it back to null.
        /// </summary>
        private string _fullWorkingDirectory;
        /// <summary>
        /// Set only by Initialise and used as the suffix of default report file names, so two runs
        /// of the same action write to different files.
        /// </summary>
        private Guid _runId;

        /// <summary>
        /// Backing field for WorkingDirectory, held separately so its setter can also clear the
        /// working-directory cache.
        /// </summary>
        private string _workingDirectory;
        /// <summary>
        /// Backing field for CollectionFile, held separately so its setter can also clear the
        /// working-directory cache.
        /// </summary>
        private string _collectionFile;
        /// <summary>
        /// Expanded, unmasked JUnit export path, set in GetCommandLine only when the export option
        /// was emitted, and read by GetUnitTestReportFiles after the run.
        /// </summary>
        private string _jUnitReportPath;
        /// <summary>
        /// Expanded, unmasked HTML export path, set in GetCommandLine only when the export option
        /// was emitted, and read by OnExecutionComplete to register the report.
        /// </summary>
        private string _htmlReportPath;

        /// <summary>
        /// Output is logged by default, and the OEM US code page is set. The serialized encoding
        /// property's UI default is UTF8.
        /// </summary>
        public NewmanAction()
        {
            // Each npm install built in GetFirstAdditionalAction copies this flag into its
            // LogStandardOutput, so install output follows the same setting.
            LogOutput = true;
            ProcessOutputEncodingType = ActionProcessEncoding.OEMCodePage;
        }

        /// <summary>
        /// Required by Validate. GetCommandLine passes it as the positional argument after "run",
        /// and GetWorkingDirectory uses its folder when Working Directory is blank.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Paths", "Collection File", Order = 1, Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json", IsRequired = true, Expandable = true,
            Description = "The path to Postman collection JSON file to run", PlaceHolderText = @"$Workspace$\postman_collection.json")]
        public string CollectionFile
        {
            get =>
                _collectionFile;
            set
            {
                _collectionFile = value;
                // Clears the cached working directory, because it can be derived from this file's
                // folder when no Working Directory is set.
                _fullWorkingDirectory = null;
            }
        }

        /// <summary>
        /// When set, it is sent as --working-dir and becomes the base for the default
        /// "newman-reports" folder and for the install-folder fallback. When blank, those uses fall
        /// back to the collection file's folder or the workspace.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Paths", "Working Directory", Order = 2, IsRequired = false, Type = PlugInPropertyType.Text,
            Expandable = true,
            Description = "A working directory to use while reading files with relative paths. Defaults to workspace directory. [--working-dir]")]
        public string WorkingDirectory
        {
            get => _workingDirectory;
            set
            {
                _workingDirectory = value;
                // Clears the cached working directory so the next GetWorkingDirectory call works
                // it out again from the new value.
                _fullWorkingDirectory = null;
            }
        }

        /// <summary>
        /// Expanded at run time and sent as --folder only when the result is not blank.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Settings", "Folder", Order = 3, Type = PlugInPropertyType.Text, IsRequired = false,
            Expandable = true, Description = "The name of a single folder to run within the Postman collection. [--folder]")]
        public virtual string Folder { get; set; }

        /// <summary>
        /// Stored as text so it can hold an expression. The text is expanded before it is sent as
        /// --iteration-count, and a literal "0" is not sent.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Settings", "Iteration Count", Order = 4, Type = PlugInPropertyType.Numeric,
            IsRequired = false, UseSmallInputBox = true, Default = "1",
            Description = "Number of iterations to run. [--iteration-count]")]
        public string IterationCount { get; set; }

        /// <summary>
        /// Switches several paths at once: npm installs are chained before the run, the executable
        /// is looked up under node_modules\.bin in the install folder, the Newman collector
        /// requirement is dropped, and the "Using" collector selector is hidden.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Settings", "Install Newman CLI on agent using NPM", Order = 6,
            Type = PlugInPropertyType.Boolean)]
        public bool InstallNewman { get; set; }

        /// <summary>
        /// Names the property collector that locates newman.cmd when Newman is not installed by
        /// this action. PropertyNamespaceIsVisible gives the same hidden state as the visibility
        /// rule on InstallNewman.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Settings", "Using", Order = 8,
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "Newman")]
        [VisibilityRule(nameof(InstallNewman), PlugInRuleOperator.EqualTo, "false")]
        public override string PropertyNamespace { get; set; }

        /// <summary>
        /// Holds the user-entered executable path, used only when the "Using" selection is
        /// "Custom".
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Settings", "Custom Path", Type = PlugInPropertyType.Text, Order = 9,
            DependencyFieldName = nameof(PropertyNamespace), DependencyValue = "Custom",
            IsRequired = true, Description = "Directory and filename of NPM executable.")]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule(nameof(InstallNewman), PlugInRuleOperator.EqualTo, "false")]
        public override string CustomProperty { get; set; }

        /// <summary>
        /// Target folder for all npm installs and the base of the node_modules\.bin\newman.cmd
        /// lookup. Validate requires it when InstallNewman is on.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("NPM", "Install Newman CLI To", Order = 10, Group = "NPM", IsRequired = true,
            Type = PlugInPropertyType.Text, Default = @"$Workspace$\NewmanInstallation")]
        [VisibilityRule(nameof(InstallNewman), PlugInRuleOperator.EqualTo, "true")]
        public string NewmanInstallationFolder { get; set; }

        /// <summary>
        /// Copied into every chained NPMInstallAction. GetAgentRequirements adds
        /// "&lt;value&gt;.Path" for it unless the value is "Custom".
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Collector", "Using NPM", Order = 14, Group = "NPM", Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "NPM")]
        [VisibilityRule(nameof(InstallNewman), PlugInRuleOperator.EqualTo, "true")]
        public string NPMPropertyNamespace { get; set; }

        /// <summary>
        /// Copied into every chained NPMInstallAction. Validate requires it only when InstallNewman
        /// is on and the npm collector is "Custom".
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, Order = 15, Group = "NPM",
            DependencyFieldName = nameof(NPMPropertyNamespace), DependencyValue = "Custom",
            IsRequired = true, Description = "Directory and filename of executable used to run this action.")]
        [VisibilityRule(nameof(NPMPropertyNamespace), PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule(nameof(InstallNewman), PlugInRuleOperator.EqualTo, "true")]
        public string NPMCustomProperty { get; set; }

        /// <summary>
        /// Expanded at run time and sent as --environment when the result is not blank.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Paths", "Environment File", Order = 20, Group = "Files", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json", IsRequired = false, Expandable = true,
            Description = "The path to a JSON file containing Postman environment variables. [--environment]",
            PlaceHolderText = @"$Workspace$\postman_environment.json")]
        public string EnvironmentFile { get; set; }

        /// <summary>
        /// Expanded at run time and sent as --globals when the result is not blank.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Files", "Globals File", Order = 21, Group = "Files", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json", IsRequired = false, Expandable = true,
            Description = "The path to a JSON file containing Postman global variables. [--globals]",
            PlaceHolderText = @"$Workspace$\postman_globals.json")]
        public string GlobalsFile { get; set; }

        /// <summary>
        /// Expanded at run time and sent as --iteration-data when the result is not blank. The
        /// editor offers both json and csv files.
        /// </summary>
        [DataMember(Order = 22)]
        [PlugInProperty("Files", "Iteration Data File", Order = 22, Group = "Files", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json|csv", IsRequired = false, Expandable = true,
            Description = "The path to a CSV or JSON file containing data to use for Postman iterations. [--iteration-data]",
            PlaceHolderText = @"$Workspace$\postman_iteration_data.csv")]
        public string IterationDataFile { get; set; }

        /// <summary>
        /// Expanded at run time and sent as --cookie-jar when the result is not blank.
        /// </summary>
        [DataMember(Order = 23)]
        [PlugInProperty("Files", "Cookie Jar File", Order = 23, Group = "Files", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json", IsRequired = false, Expandable = true,
            Description = "The path to a JSON file containing a JSON cookie jar in tough-cookie format. [--cookie-jar]",
            PlaceHolderText = @"$Workspace$\postman_cookie_jar.json")]
        public string CookieJarFile { get; set; }

        /// <summary>
        /// Each non-blank line is expanded and sent as its own --global-var option, so three lines
        /// give three options.
        /// </summary>
        [DataMember(Order = 30)]
        [PlugInProperty("Settings", "Postman Global Variables", Order = 30, Group = "Variables", Type = PlugInPropertyType.Memo,
            Size = 8, IsRequired = false,
            Expandable = true, Description = "Global variables to pass to the Postman collection. One key=value pair per line. [--global-var]", PlaceHolderText = "companyName=ACME Corporation")]
        public virtual string[] GlobalVariables { get; set; }

        /// <summary>
        /// Each non-blank line is expanded and sent as its own --env-var option. The separate name
        /// keeps it apart from the build environment settings in the Environment group.
        /// </summary>
        [DataMember(Order = 31)]
        [PlugInProperty("Settings", "Postman Environment Variables", Order = 31, Group = "Variables", Type = PlugInPropertyType.Memo, Size = 8,
            IsRequired = false, Expandable = true,
            Description = "Environment variables to pass to the Postman collection. One key=value pair per line. [--env-var]",
            PlaceHolderText = "hostUrl=http://localhost")]
        public virtual string[] PostmanEnvironmentVariables { get; set; }

        /// <summary>
        /// A bare flag with no value, added only when true.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Settings", "Stop the runner when a test case fails. [--bail]", Order = 40, Group = "Settings",
            Default = "false",
            Type = PlugInPropertyType.Boolean)]
        public bool Bail { get; set; }

        /// <summary>
        /// The "true" default comes from the attribute for the editor; the backing value of a new
        /// instance is false until it is set.
        /// </summary>
        [DataMember(Order = 41)]
        [PlugInProperty("Settings", "Prevent reading of files outside of the working directory. [--no-insecure-file-read]",
            Order = 41, Group = "Settings",
            Default = "true",
            Type = PlugInPropertyType.Boolean)]
        public bool NoInsecureFileRead { get; set; }

        /// <summary>
        /// A bare flag with no value, added only when true.
        /// </summary>
        [DataMember(Order = 42)]
        [PlugInProperty("Settings", "Ignore 3XX redirect responses. [--ignore-redirects]", Order = 42, Group = "Settings",
            Default = "false",
            Type = PlugInPropertyType.Boolean)]
        public bool IgnoreRedirects { get; set; }

        /// <summary>
        /// Text so it can hold an expression. A literal "0" is treated as the default and not sent,
        /// while "250" gives --delay-request 250.
        /// </summary>
        [DataMember(Order = 43)]
        [PlugInProperty("Settings", "Request Delay", Order = 43, Group = "Settings", Type = PlugInPropertyType.Numeric,
            IsRequired = false, UseSmallInputBox = true, Default = "0",
            Description = "Delay (in milliseconds) between requests. [--delay-request]")]
        public string RequestDelay { get; set; }

        /// <summary>
        /// A literal "0" or a blank value sends nothing. Any other text is expanded and sent as
        /// --timeout.
        /// </summary>
        [DataMember(Order = 44)]
        [PlugInProperty("Settings", "Timeout", Order = 44, Group = "Settings", Type = PlugInPropertyType.Numeric,
            IsRequired = false, UseSmallInputBox = true, Default = "0",
            Description = "Time (in milliseconds) to wait for collection run to complete execution. Leave blank (or 0) for no timeout. [--timeout]")]
        public string Timeout { get; set; }

        /// <summary>
        /// A literal "0" or a blank value sends nothing. Any other text is expanded and sent as
        /// --timeout-request.
        /// </summary>
        [DataMember(Order = 45)]
        [PlugInProperty("Settings", "Request Timeout", Order = 45, Group = "Settings", Type = PlugInPropertyType.Numeric,
            IsRequired = false, UseSmallInputBox = true, Default = "0",
            Description = "Time (in milliseconds) to wait for each request. Leave blank (or 0) for no timeout. [--timeout-request]")]
        public string RequestTimeout { get; set; }

        /// <summary>
        /// A literal "0" or a blank value sends nothing. Any other text is expanded and sent as
        /// --timeout-script.
        /// </summary>
        [DataMember(Order = 46)]
        [PlugInProperty("Settings", "Script Timeout", Order = 46, Group = "Settings", Type = PlugInPropertyType.Numeric,
            IsRequired = false, UseSmallInputBox = true, Default = "0",
            Description = "Time (in milliseconds) to wait for scripts to complete execution. Leave blank (or 0) for no timeout. [--timeout-script]")]
        public string ScriptTimeout { get; set; }

        /// <summary>
        /// A bare flag added only when true. Newman then returns 0 and the base class sees that
        /// exit code.
        /// </summary>
        [DataMember(Order = 47)]
        [PlugInProperty("Settings", "Suppress exit code", Order = 47, Group = "Settings",
            Default = "false",
            Description = "Continue running tests even after a failure, but exit with code equal to 0. [--suppress-exit-code]",
            Type = PlugInPropertyType.Boolean)]
        public bool SuppressExitCode { get; set; }

        /// <summary>
        /// GetCommandLine checks this before Verbose and uses else-if, so at most one of --silent
        /// and --verbose is sent.
        /// </summary>
        [DataMember(Order = 48)]
        [PlugInProperty("Settings", "Suppress all output. [--silent]", Order = 48, Group = "Settings",
            Default = "false",
            Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(Verbose), PlugInRuleOperator.EqualTo, "False")]
        public bool Silent { get; set; }

        /// <summary>
        /// Sent as --verbose only when Silent is false.
        /// </summary>
        [DataMember(Order = 49)]
        [PlugInProperty("Settings", "Show detailed information of collection run and each request sent. [--verbose]",
            Order = 49, Group = "Settings", Default = "false",
            Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(Silent), PlugInRuleOperator.EqualTo, "False")]
        public bool Verbose { get; set; }

        /// <summary>
        /// A bare flag added only when true.
        /// </summary>
        [DataMember(Order = 50)]
        [PlugInProperty("Settings", "Turn off strict SSL. [--insecure]", Order = 50, Group = "SSL",
            Default = "false",
            Type = PlugInPropertyType.Boolean)]
        public bool Insecure { get; set; }

        /// <summary>
        /// Expanded at run time and sent as --ssl-client-cert-list when the result is not blank.
        /// </summary>
        [DataMember(Order = 51)]
        [PlugInProperty("SSL", "SSL Client Certificate List", Order = 51, Group = "SSL", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json", IsRequired = false,
            Expandable = true, Description = "The path to a JSON file containing client SSL certificate configurations. [--ssl-client-cert-list]")]
        public string SslClientCertList { get; set; }

        /// <summary>
        /// Expanded at run time and sent as --ssl-client-cert when the result is not blank.
        /// </summary>
        [DataMember(Order = 52)]
        [PlugInProperty("SSL", "SSL Client Certificate", Order = 52, Group = "SSL", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "pem", IsRequired = false, Expandable = true,
            Description = "The path to a PEM client SSL certificate file. [--ssl-client-cert]")]
        public string SslClientCert { get; set; }

        /// <summary>
        /// Expanded at run time and sent as --ssl-client-key when the result is not blank.
        /// </summary>
        [DataMember(Order = 53)]
        [PlugInProperty("SSL", "SSL Client Key", Order = 53, Group = "SSL", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "key|ppk|pk|txt", IsRequired = false, Expandable = true,
            Description = "The path to a JSON file containing client SSL certificate private key. [--ssl-client-key]")]
        public string SslClientKey { get; set; }

        /// <summary>
        /// Sent through AddOptionalArg with expansion masking, so any secret part of the expanded
        /// value appears masked in logged command lines.
        /// </summary>
        [DataMember(Order = 54)]
        [PlugInProperty("SSL", "SSL Client Passphrase", Order = 54, Group = "SSL", IsRequired = false,
            Type = PlugInPropertyType.Text, Expandable = true,
            Description = "An SSL client certificate passphrase (for protected key). [--ssl-client-passphrase]")]
        public virtual string SslClientPassphrase { get; set; }

        /// <summary>
        /// Expanded at run time and sent as --ssl-extra-ca-certs when the result is not blank.
        /// </summary>
        [DataMember(Order = 55)]
        [PlugInProperty("SSL", "SSL Extra CA Certificate", Order = 55, Group = "SSL", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "pem", IsRequired = false,
            Expandable = true, Description = "The path to an additionally trusted CA certificate. [--ssl-extra-ca-certs]")]
        public string SslExtraCaCerts { get; set; }

        /// <summary>
        /// Sent as --export-collection when it expands to a non-blank path. The remaining export
        /// fields follow the same rule with their own options.
        /// </summary>
        [DataMember(Order = 60)]
        [PlugInProperty("Paths", "Collection Export File", Order = 60, Group = "Export", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json", IsRequired = false,
            Expandable = true,
            Description = "The path to a file to export the final the Postman collection JSON to before completing the run. [--export-collection]",
            PlaceHolderText = @"$Workspace$\Output\postman_collection.json")]
        public string CollectionExportFile { get; set; }

        /// <summary>
        /// Sent as --export-environment when it expands to a non-blank path.
        /// </summary>
        [DataMember(Order = 61)]
        [PlugInProperty("Paths", "Environment Export File", Order = 61, Group = "Export", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json", IsRequired = false,
            Expandable = true,
            Description = "The path to a file to export the final the Postman environment JSON to before completing the run. [--export-environment]",
            PlaceHolderText = @"$Workspace$\Output\postman_environment.json")]
        public string EnvironmentExportFile { get; set; }

        /// <summary>
        /// Sent as --export-globals when it expands to a non-blank path.
        /// </summary>
        [DataMember(Order = 62)]
        [PlugInProperty("Paths", "Globals Export File", Order = 62, Group = "Export", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json", IsRequired = false,
            Expandable = true,
            Description = "The path to a file to export the final the Postman global JSON to before completing the run. [--export-globals]",
            PlaceHolderText = @"$Workspace$\Output\postman_globals.json")]
        public string GlobalsExportFile { get; set; }

        /// <summary>
        /// Sent as --export-cookie-jar when it expands to a non-blank path.
        /// </summary>
        [DataMember(Order = 63)]
        [PlugInProperty("Paths", "Cookie Jar Export File", Order = 63, Group = "Export", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json", IsRequired = false,
            Expandable = true,
            Description = "The path to a file to export the final the Postman cookie jar JSON to before completing the run. [--export-cookie-jar]",
            PlaceHolderText = @"$Workspace$\Output\postman_cookie_jar.json")]
        public string CookieJarExportFile { get; set; }

        /// <summary>
        /// Each selected member maps to one reporter name in GetReportersList, in the array's
        /// order. The same array also decides which export options are emitted and whether the
        /// JUnit and HTML follow-up steps run.
        /// </summary>
        [DataMember(Order = 70)]
        [PlugInProperty("Settings", "Reporter", Order = 70, Group = "Reporters", Default = "JUnit",
            Type = PlugInPropertyType.MultipleSelection,
            HoverInformation = "The JUnit XML reporter is required to display results on the Unit Tests tabs of the Build page. The output from HTML reporter can optionally be automatically registered as a report. Note that the CLI reporter will be added automatically so that the you can view results in the build log.",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public ReporterType[] Reporters { get; set; }

        /// <summary>
        /// Picks "htmlextra" over "html" both in the --reporters list and in the
        /// --reporter-&lt;name&gt;-export and -template option names.
        /// </summary>
        [DataMember(Order = 71)]
        [PlugInProperty("Reporters", "Use HTML Extra reporter", Order = 71, Group = "Reporters",
            Default = "True",
            HoverInformation = "HTML Extra provides an improved report to the built in HTML reporter, but must be installed.",
            Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.Html))]
        public bool UseHTMLExtraReporter { get; set; }

        /// <summary>
        /// Picks "junitfull" over "junit" both in the --reporters list and in the
        /// --reporter-&lt;name&gt;-export option name.
        /// </summary>
        [DataMember(Order = 72)]
        [PlugInProperty("Reporters", "Use JUnit Full reporter", Order = 72, Group = "Reporters",
            Default = "True",
            HoverInformation = "JUnit Full provides an improved report to the built in JUnit reporter, but must be installed.",
            Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.JUnit))]
        public bool UseJUnitFullReporter { get; set; }

        /// <summary>
        /// When blank, GetCommandLine uses &lt;working
        /// dir&gt;\newman-reports\ci-newman-&lt;html|htmlextra&gt;-report-&lt;runId&gt;.html.
        /// </summary>
        [DataMember(Order = 73)]
        [PlugInProperty("Paths", "HTML Reporter\nExport Path", Order = 73, Group = "Reporters", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "html|htm",
            IsRequired = false, Expandable = true,
            Description = "The path to export the HTML report to. [--reporter-html[extra]-export]",
            HoverInformation = "Defaults to a unique file in the 'newman-reports' subfolder of working folder.",
            PlaceHolderText = @"$Workspace$\output\reports\newman-report.htm")]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.Html))]
        public string HtmlReporterExportPath { get; set; }

        /// <summary>
        /// Sent only when set, with the option prefix matching the chosen HTML reporter.
        /// </summary>
        [DataMember(Order = 74)]
        [PlugInProperty("Paths", "HTML Reporter\nTemplate Path", Order = 74, Group = "Reporters", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "hbs", IsRequired = false,
            Expandable = true, Description = "The path to a custom Handlebars template used to render the HTML report. [--reporter-html[extra]-template]",
            PlaceHolderText = @"$Workspace$\templates\newman-report.hbs")]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.Html))]
        public string HtmlReporterTemplatePath { get; set; }

        /// <summary>
        /// When blank, GetCommandLine uses &lt;working
        /// dir&gt;\newman-reports\ci-newman-&lt;junit|junitfull&gt;-report-&lt;runId&gt;.xml. This
        /// is the file passed to the JUnit parser.
        /// </summary>
        [DataMember(Order = 75)]
        [PlugInProperty("Paths", "JUnit Reporter\nExport Path", Order = 75, Group = "Reporters", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "xml", IsRequired = false,
            Expandable = true,
            Description = "The path to export the JUnit XML report to. [--reporter-junit[full]-export]",
            HoverInformation = "Defaults to a unique file in the 'newman-reports' subfolder of working folder.",
            PlaceHolderText = @"$Workspace$\output\reports\newman-report.xml")]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.JUnit))]
        public string JUnitReporterExportPath { get; set; }

        /// <summary>
        /// When blank, GetCommandLine uses &lt;working
        /// dir&gt;\newman-reports\newman-json-report-&lt;runId&gt;.json. The path is only logged
        /// and sent, not kept.
        /// </summary>
        [DataMember(Order = 76)]
        [PlugInProperty("Paths", "JSON Reporter\nExport Path", Order = 76, Group = "Reporters", Type = PlugInPropertyType.Text,
            UseFileSpecs = true, FileSpecs = "json", IsRequired = false,
            Expandable = true, Description = "The path to export the JSON report to. [--reporter-json-export]",
            HoverInformation = "Defaults to a unique file in the 'newman-reports' subfolder of working folder.",
            PlaceHolderText = @"$Workspace$\output\reports\newman-report.json")]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.Json))]
        public string JsonReporterExportPath { get; set; }

        /// <summary>
        /// Expanded and trimmed, then appended after the selected reporters in --reporters.
        /// Validation is off so any reporter name can be typed.
        /// </summary>
        [DataMember(Order = 77)]
        [PlugInProperty("Reporters", "Custom Reporter", Order = 77, Group = "Reporters", Type = PlugInPropertyType.Text,
            IsRequired = false,
            Expandable = true, Validation = PluginValidationType.None,
            Description = "The name of a custom reporter.  [--reporter-*]")]
        public string CustomReporter { get; set; }

        /// <summary>
        /// Parsed line by line in AddAdditionalReporterArguments and appended after all reporter
        /// options.
        /// </summary>
        [DataMember(Order = 78)]
        [PlugInProperty("Reporters", "Additional\nReporter Arguments", Order = 78, Group = "Reporters", Type = PlugInPropertyType.Memo,
            Size = 3,
            IsRequired = false, Expandable = true,
            Description = "Additional arguments for reporters. One argument value pair per line.",
            PlaceHolderText = "--reporter-htmlextra-title \"AppX API Report\"\n--reporter-htmlextra-showOnlyFails")]
        public virtual string[] AdditionalReporterArguments { get; set; }

        /// <summary>
        /// Adds the newman-reporter-htmlextra npm install to the chain in GetFirstAdditionalAction
        /// whenever it is true.
        /// </summary>
        [DataMember(Order = 79)]
        [PlugInProperty("Reporters", "Install Newman HTML Extra Reporter on agent using NPM", Group = "Reporters", Order = 79, Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(InstallNewman), PlugInRuleOperator.EqualTo, "True")]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.Html))]
        [VisibilityRule(nameof(UseHTMLExtraReporter), PlugInRuleOperator.EqualTo, "True")]
        public bool InstallHtmlExtraReporter { get; set; }

        /// <summary>
        /// Adds the newman-reporter-junitfull npm install as the last link of the chain in
        /// GetFirstAdditionalAction whenever it is true.
        /// </summary>
        [DataMember(Order = 80)]
        [PlugInProperty("Reporters", "Install Newman JUnit Full Reporter on agent using NPM", Group = "Reporters", Order = 80, Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(InstallNewman), PlugInRuleOperator.EqualTo, "True")]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.JUnit))]
        [VisibilityRule(nameof(UseJUnitFullReporter), PlugInRuleOperator.EqualTo, "True")]
        public bool InstallJUnitFullReporter { get; set; }

        /// <summary>
        /// GetUnitTestReportFiles returns the JUnit export only when this is true, JUnit is
        /// selected and an export path was emitted.
        /// </summary>
        [DataMember(Order = 81)]
        [PlugInProperty("Reporters", "Register all tests as unit tests", Order = 81, Group = "Reporters",
            Default = "True",
            HoverInformation = "Tests will be displayed in the Unit Tests tab on the Build page.",
            Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.JUnit))]
        public bool RegisterAsUnitTests { get; set; }

        /// <summary>
        /// OnExecutionComplete returns at once unless this is true and Html is among the selected
        /// reporters.
        /// </summary>
        [DataMember(Order = 82)]
        [PlugInProperty("Reporters", "Automatically register HTML report with the server", Order = 82, Group = "Reporters",
            Default = "True",
            HoverInformation = "Note that the HTML report export file needs to be in the workspace to register the report with the server.",
            Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.Html))]
        public bool AutoReport { get; set; }

        /// <summary>
        /// When it expands to blank, OnExecutionComplete derives a name from the action name and
        /// strips unusual characters.
        /// </summary>
        [DataMember(Order = 90)]
        [PlugInProperty("Report", "Name", Group = "Report", Order = 90,
            Expandable = true, MaxLength = 20, Validation = PluginValidationType.None,
            Description = "The name of the report shown on the report selection tab. This defaults to a name derived from the name of the action.")]
        [VisibilityRule(nameof(AutoReport), PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.Html))]
        public string ReportName { get; set; }

        /// <summary>
        /// Each line is expanded and the lines are joined with "\n" into a single description for
        /// the registered report.
        /// </summary>
        [DataMember(Order = 91)]
        [PlugInProperty("Report", "Description", Group = "Report", Order = 91, Type = PlugInPropertyType.Memo,
            Expandable = true,
            Description = "A description for the report shown as the tooltip title on the report selection tab.")]
        [VisibilityRule(nameof(AutoReport), PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.Html))]
        public string[] ReportDescription { get; set; }

        /// <summary>
        /// Passed unchanged into ActionReportInfo when the HTML report is registered.
        /// </summary>
        [DataMember(Order = 92)]
        [PlugInProperty("Report", "Run Order", Group = "Report", Order = 92, Type = PlugInPropertyType.Numeric,
            UseSmallInputBox = true, Default = "0",
            Description = "The order in which the reports are displayed. Reports with higher run order numbers appear to the right of those with lower numbers. If run order numbers are equal then reports are ordered by report creation time.")]
        [VisibilityRule(nameof(AutoReport), PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule(nameof(Reporters), PlugInRuleOperator.Contains, nameof(ReporterType.Html))]
        public int RunOrder { get; set; }

        /// <summary>
        /// Overridden here only to attach this editor metadata. The constructor's OEM code page
        /// still applies to a new instance in code.
        /// </summary>
        [DataMember]
        [PlugInProperty("Process Output", "Encoding Name", Order = 1100,
            Type = PlugInPropertyType.Selection,
            Default = "UTF8", UseSmallInputBox = true, Group = "Environment",
            HoverInformation =
                "If your output encoding is not listed, select 'Other Code Page' to enter a code page number.",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public override ActionProcessEncoding ProcessOutputEncodingType { get; set; }

        /// <summary>
        /// Works in two layers. It first builds Newman's own command line in commandArgs, and then
        /// wraps that whole text as one "/c" value for the command interpreter. As side effects it
        /// records the HTML and JUnit export paths for the steps that run after the process ends.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // Logged first so the log shows the report setting even when the command line never
            // reaches the HTML section.
            context.SendLogMessage(new Message(MessageStatusType.Debug,
                $"Automatically register report with server: {AutoReport}"));

            // Holds "<newman> run ..." in order. Options are appended in the order Newman will see
            // them.
            var commandArgs = new ProcessArguments();
            // Points to the installed node_modules\.bin\newman.cmd or to the collector path. It is
            // never the interpreter returned by GetExecutablePath.
            var executable = GetCommandPath(context);
            commandArgs.Add(executable, QuoteType.QuoteWhenNecessary);
            // "run" must come right after the executable, because the collection file and every
            // option below belong to that subcommand.
            commandArgs.Add("run");
            // Keeps Newman's progress output to plain ASCII symbols so it reads cleanly in the
            // build log.
            commandArgs.Add("--disable-unicode");
            // Always turn off colored output - otherwise we get nasty control characters in our log.
            commandArgs.AddWithValue("--color", "off");

            // Assigned unconditionally below. GetWorkingDirectory never returns a value taken from
            // a blank field.
            string workingDirectory;

            // Validate requires this field, but a blank value is still skipped here rather than
            // adding an empty positional argument.
            if (!string.IsNullOrWhiteSpace(CollectionFile))
            {
                // Returns both the expanded value and a masked copy. The masked copy is given to
                // ProcessArguments as the text shown when the command line is logged.
                var maskedCollectionPath = context.ExpandStringWithMask(CollectionFile, "Collection File");
                if (!string.IsNullOrWhiteSpace(maskedCollectionPath.Value))
                    commandArgs.Add(maskedCollectionPath.Value, QuoteType.QuoteWhenNecessary, false,
                        SecretType.None, maskedCollectionPath.MaskedValue, false);
            }

            // Resolved after the collection file so the same cached value serves --working-dir,
            // the report folder and the install folder.
            workingDirectory = GetWorkingDirectory(context);
            // --working-dir is passed only when the user set a Working Directory. The derived
            // folder, either the collection file's folder or the workspace, is still used below as
            // the base for the default report directory.
            if (!string.IsNullOrWhiteSpace(WorkingDirectory) && !string.IsNullOrWhiteSpace(workingDirectory))
            {
                commandArgs.AddWithValue("--working-dir", workingDirectory, QuoteType.QuoteWhenNecessary);
            }

            // Folder, files, variables and timings go through AddOptionalArg or
            // AddOptionalListArgs, which skip blank values, so an unset field adds nothing.
            AddOptionalArg(context, commandArgs, Folder, "Folder", "--folder");
            // An iteration count of exactly "0" is dropped, and the comparison uses the raw
            // trimmed text before expansion. A value of "00", or a property that expands to 0, is
            // still passed through.
            AddOptionalArg(context, commandArgs, IterationCount, "Iteration Count", "--iteration-count",
                QuoteType.None, "0");
            AddOptionalArg(context, commandArgs, EnvironmentFile, "Environment File", "--environment");
            AddOptionalArg(context, commandArgs, GlobalsFile, "Globals File", "--globals");
            AddOptionalArg(context, commandArgs, IterationDataFile, "Iteration Data File", "--iteration-data");
            AddOptionalArg(context, commandArgs, CookieJarFile, "Cookie Jar File", "--cookie-jar");
            // Each line becomes its own option. For example, "a=1" and "b=2" give "--global-var
            // a=1 --global-var b=2".
            AddOptionalListArgs(context, commandArgs, GlobalVariables, "Postman Global Variables", "--global-var");
            AddOptionalListArgs(context, commandArgs, PostmanEnvironmentVariables, "Postman Environment Variables",
                "--env-var");
            // Bare flags depend only on their boolean, with no expansion.
            if (Bail) commandArgs.Add("--bail");
            if (NoInsecureFileRead) commandArgs.Add("--no-insecure-file-read");
            if (IgnoreRedirects) commandArgs.Add("--ignore-redirects");
            // From here, "0" is passed as the default, so a literal 0 delay or timeout sends
            // nothing and leaves Newman's own default in force.
            AddOptionalArg(context, commandArgs, RequestDelay, "Request Delay", "--delay-request",
                QuoteType.None, "0");
            AddOptionalArg(context, commandArgs, Timeout, "Timeout", "--timeout", QuoteType.None,
                "0");
            AddOptionalArg(context, commandArgs, RequestTimeout, "Request Timeout", "--timeout-request",
                QuoteType.None, "0");
            AddOptionalArg(context, commandArgs, ScriptTimeout, "Script Timeout", "--timeout-script",
                QuoteType.None, "0");
            if (SuppressExitCode) commandArgs.Add("--suppress-exit-code");
            // --silent wins when both Silent and Verbose are set; the UI rules hide each option
            // while the other is on.
            if (Silent) commandArgs.Add("--silent");
            else if (Verbose) commandArgs.Add("--verbose");

            // SSL options follow. The passphrase is masked like every AddOptionalArg value, so it
            // stays hidden in the logged command.
            if (Insecure) commandArgs.Add("--insecure");
            AddOptionalArg(context, commandArgs, SslClientCertList, "SSL Client Certificate List",
                "--ssl-client-cert-list");
            AddOptionalArg(context, commandArgs, SslClientCert, "SSL Client Certificate", "--ssl-client-cert");
            AddOptionalArg(context, commandArgs, SslClientKey, "SSL Client Key", "--ssl-client-key");
            AddOptionalArg(context, commandArgs, SslClientPassphrase, "SSL Client Passphrase",
                "--ssl-client-passphrase");
            AddOptionalArg(context, commandArgs, SslExtraCaCerts, "SSL Extra CA Certificate", "--ssl-extra-ca-certs");
            // The four export files each map to their own --export-* option.
            AddOptionalArg(context, commandArgs, CollectionExportFile, "Collection Export File",
                "--export-collection");
            AddOptionalArg(context, commandArgs, EnvironmentExportFile, "Environment Export File",
                "--export-environment");
            AddOptionalArg(context, commandArgs, GlobalsExportFile, "Globals Export File", "--export-globals");
            AddOptionalArg(context, commandArgs, CookieJarExportFile, "Cookie Jar Export File",
                "--export-cookie-jar");
            // Built before the check because its length decides whether any reporter options are
            // written.
            var reportersList = GetReportersList(context);
            if (reportersList.Count > 0)
            {
                // Default exports go to "newman-reports" under the working directory, each name
                // suffixed with _runId. For example:
                // <workdir>\newman-reports\ci-newman-htmlextra-report-<guid>.html.
                var reportDirectory = PathUtilities.Combine(workingDirectory, "newman-reports");
                // The names join into one comma list, such as "cli,htmlextra,junitfull". "cli"
                // always comes first, so this branch is always taken.
                var reportersString = reportersList.ToCommaDelimitedList(IEnumerableExtensions.Quotes.IfPresent, true);
                // For example, Reporters = [Html, JUnit] with both extra reporters on gives
                // "--reporters cli,htmlextra,junitfull".
                commandArgs.AddWithValue("--reporters", reportersString);
                // Reporters is dereferenced here and in GetReportersList, GetUnitTestReportFiles
                // and OnExecutionComplete without a null check.
                if (Reporters.Contains(ReporterType.Html))
                {
                    // The reporter name also picks the option prefix, so the export flag must
                    // match the reporter listed in --reporters. For example, htmlextra pairs with
                    // --reporter-htmlextra-export.
                    var type = UseHTMLExtraReporter ? "htmlextra" : "html";
                    // An explicit path takes priority. The default is built only when the field is
                    // blank, so the run id keeps repeated runs from overwriting one another.
                    var exportPath = HtmlReporterExportPath;
                    if (string.IsNullOrWhiteSpace(exportPath))
                        exportPath = PathUtilities.Combine(reportDirectory,
                            $"ci-newman-{type}-report-{_runId}.html");

                    // No default value is passed, so this returns null only when the path is blank
                    // after expansion. In that case no export option is added and _htmlReportPath
                    // keeps its earlier value.
                    var maskedPathValue = AddOptionalArg(context, commandArgs, exportPath,
                        "HTML Reporter Export Path",
                        $"--reporter-{type}-export");

                    // ReSharper disable once InvertIf
                    if (maskedPathValue != null)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Debug,
                            "HTML report will be exported to : " + maskedPathValue.MaskedValue));
                        // The expanded, unmasked path is kept so OnExecutionComplete can find the
                        // file and register it as a report.
                        _htmlReportPath = maskedPathValue.Value;
                    }

                    // The template option uses the same reporter prefix as the export option, so
                    // htmlextra gives --reporter-htmlextra-template.
                    AddOptionalArg(context, commandArgs, HtmlReporterTemplatePath, "HTML Reporter Template Path",
                        $"--reporter-{type}-template");
                }

                if (Reporters.Contains(ReporterType.JUnit))
                {
                    // For example, UseJUnitFullReporter = true gives --reporter-junitfull-export
                    // together with "junitfull" in --reporters.
                    var type = UseJUnitFullReporter ? "junitfull" : "junit";
                    // Handled like the HTML export: an explicit path wins, and otherwise an .xml
                    // name with the run id is placed in the report folder.
                    var exportPath = JUnitReporterExportPath;

                    if (string.IsNullOrWhiteSpace(exportPath))
                        exportPath = PathUtilities.Combine(reportDirectory,
                            $"ci-newman-{type}-report-{_runId}.xml");

                    var maskedPathValue = AddOptionalArg(context, commandArgs, exportPath,
                        "JUnit Reporter Export Path",
                        $"--reporter-{type}-export");

                    // ReSharper disable once InvertIf
                    if (maskedPathValue != null)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Debug,
                            "JUnit report will be exported to : " + maskedPathValue.MaskedValue));
                        // Kept for GetUnitTestReportFiles, which passes this file to the JUnit
                        // parser after the run.
                        _jUnitReportPath = maskedPathValue.Value;
                    }
                }

                // The JSON export is only sent and logged. No later step reads it.
                if (Reporters.Contains(ReporterType.Json))
                {
                    var exportPath = JsonReporterExportPath;
                    if (string.IsNullOrWhiteSpace(exportPath))
                        exportPath = PathUtilities.Combine(reportDirectory,
                            $"newman-json-report-{_runId}.json");

                    var maskedPathValue = AddOptionalArg(context, commandArgs, exportPath,
                        "JSON Reporter Export Path",
                        "--reporter-json-export");
                    if (maskedPathValue != null)
                        context.SendLogMessage(new Message(MessageStatusType.Debug,
                            "JSON report will be exported to : " + maskedPathValue.MaskedValue));
                }
            }

            // Appended last so these options come after the generated reporter options on Newman's
            // command line.
            AddAdditionalReporterArguments(context, commandArgs);

            // The outer arguments passed to the interpreter. For example, the result is /c
            // followed by one quoted string such as "C:\npm\newman.cmd run --disable-unicode
            // --color off coll.json".
            var args = new ProcessArguments();
            // The whole newman command line becomes one quoted argument to "/c", because the
            // process actually launched is the command interpreter from GetExecutablePath, not
            // newman.cmd. Arguments added to commandArgs after this line would never reach newman.
            args.AddWithValue("/c", commandArgs.ToString(), QuoteType.Always);

            return args;
        }

        /// <summary>
        /// The cli reporter always heads the list. The custom reporter name is appended after the
        /// selected reporters without a duplicate check.
        /// </summary>
        private List<string> GetReportersList(IBuildSteppingContext context)
        {
            // The cli reporter is required to view the progress of the tests in the build log, so we always add it.
            var result = new List<string> { "cli" };
            // A switch with no default case, so a value outside the three members adds nothing.
            // Repeated members in Reporters give repeated names.
            foreach (var reporter in Reporters)
            {
                switch (reporter)
                {
                    case ReporterType.Html:
                        result.Add(UseHTMLExtraReporter ? "htmlextra" : "html");
                        break;
                    case ReporterType.Json:
                        result.Add("json");
                        break;
                    case ReporterType.JUnit:
                        result.Add(UseJUnitFullReporter ? "junitfull" : "junit");
                        break;
                }
            }

            // The custom name goes through plain expansion with no masking, because it appears in
            // the --reporters list.
            if (!string.IsNullOrWhiteSpace(CustomReporter))
            {
                var expandedCustom = context.ExpandSafeString(CustomReporter, "Custom Reporter");
                if (!string.IsNullOrWhiteSpace(expandedCustom))
                    result.Add(expandedCustom.Trim());
            }

            // The list is never empty because of the leading "cli", so GetCommandLine always
            // writes --reporters.
            return result;
        }

        /// <summary>
        /// Each line must start with "--". The name is split from the value at the first "=". For
        /// example, "--reporter-x-title=My Report" becomes "--reporter-x-title=My Report" with the
        /// value quoted when needed. A line with no value is added as a bare flag, and invalid
        /// lines log a warning and are skipped.
        /// </summary>
        protected void AddAdditionalReporterArguments(IBuildSteppingContext context,
            ProcessArguments args)
        {
            // Null means the field was never set. An array of blank lines is handled by the Any
            // check below.
            if (AdditionalReporterArguments == null)
                return;

            // Lazily filtered; ToArray below evaluates it once more after Any.
            var validArgs = AdditionalReporterArguments.Where(a => !string.IsNullOrWhiteSpace(a));

            // Returns before expansion when every line is blank.
            if (!validArgs.Any())
                return;

            // Expands all lines in one call, giving one value/masked pair per input line in the
            // same order.
            var maskedArgs = context.ExpandStringsWithMask(validArgs.ToArray(), "Additional Reporter Arguments");
            foreach (var maskedInput in maskedArgs)
            {
                // A line whose expression expands to nothing is dropped silently, with no warning.
                if (string.IsNullOrWhiteSpace(maskedInput.Value))
                    continue;

                var input = maskedInput.Value.Trim();
                // Because the masked text keeps the same "--name=value" shape, the masked value is
                // taken from the part after its first "=" so the log shows the argument without
                // any secret in it.
                var maskedInputValue = maskedInput.MaskedValue.Trim();

                // The prefix is checked on the expanded value, so an expression that expands to
                // text starting with "--" is accepted.
                if (!input.StartsWith("--"))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning,
                        $"Unable to add Additional Reporter Argument '{maskedInputValue}'. Invalid format."));

                    continue;
                }

                // Drops the leading "--" and splits at the first "=". For example,
                // "--reporter-htmlextra-title=API Report" gives name "reporter-htmlextra-title"
                // and value "API Report".
                var name = input.Substring(2).SplitOnFirstMatch("=", out var value);
                // Catches lines such as "--" or "--=x", where nothing comes before the first "=".
                if (string.IsNullOrWhiteSpace(name))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning,
                        $"Unable to add Additional Reporter Argument '{maskedInputValue}'. Invalid format - empty argument name."));
                    continue;
                }

                // Trimmed so "-- reporter-x =1" still yields "--reporter-x".
                name = name.Trim();

                var fullPath = $"--{name}";
                // For example, "--reporter-htmlextra-showOnlyFails" has no "=", so it is added as
                // a flag on its own.
                if (string.IsNullOrWhiteSpace(value))
                {
                    // The whole masked line is passed as the logged text for the flag.
                    args.Add(fullPath, maskedValue: maskedInputValue);
                }
                else
                {
                    // The value is trimmed, and "=" is passed as the separator so the result reads
                    // "--name=value" rather than "--name value".
                    value = value.Trim();
                    var maskedValue = maskedInputValue.GetRestAfterFirst("=");

                    // Guarded because GetRestAfterFirst may give an empty result, and only
                    // non-empty text is trimmed.
                    if (!string.IsNullOrEmpty(maskedValue)) maskedValue = maskedValue.Trim();
                    args.AddWithValue(fullPath, value, "=", QuoteType.QuoteWhenNecessary, maskedValue: maskedValue);
                }
            }
        }

        /// <summary>
        /// Adds "argument value" only when the value is not blank, is not the default, and does not
        /// expand to blank. It returns the masked expansion, or null when nothing was added, so
        /// callers can use the null to tell whether the option was emitted. The masked value is
        /// what appears in logs, so secrets stay hidden.
        /// </summary>
        private MaskedString AddOptionalArg(IBuildSteppingContext context, ProcessArguments args,
            string value, string name, string argument, QuoteType quoteType = QuoteType.QuoteWhenNecessary,
            string defaultValue = null)
        {
            // Blank values return before expansion, so no expansion is attempted for unset fields.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Trimmed first so " 0 " still matches a default of "0".
            var propertyValue = value.Trim();

            // The default is compared before expansion, so only the literal default text is
            // skipped.
            if (defaultValue != null && propertyValue == defaultValue)
                return null;

            // The name is the field label given to expansion along with the text.
            var maskedPropertyValue = context.ExpandStringWithMask(propertyValue, name);
            if (string.IsNullOrWhiteSpace(maskedPropertyValue.Value))
                return null;

            // Both the real and the masked values are trimmed, so the logged text lines up with
            // what is sent.
            args.AddWithValue(argument, maskedPropertyValue.Value.Trim(), quoteType,
                maskedValue: maskedPropertyValue.MaskedValue.Trim());
            return maskedPropertyValue;
        }

        /// <summary>
        /// Repeats the option once for each non-blank line. For example, "a=1" and "b=2" give
        /// "--global-var a=1 --global-var b=2". Lines that are blank before or after expansion are
        /// skipped.
        /// </summary>
        private void AddOptionalListArgs(IBuildSteppingContext context, ProcessArguments commandArgs, string[] values, string name, string argument)
        {
            // Null and empty arrays add nothing and do not touch the context.
            if (values == null || values.Length == 0)
                return;

            foreach (var value in values)
            {
                // Blank lines are skipped before expansion, and lines that expand to blank are
                // skipped after it.
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                var expandedMaskedValue = context.ExpandStringWithMask(value, name);
                if (string.IsNullOrWhiteSpace(expandedMaskedValue.Value))
                    continue;

                // Each line is sent as one value, quoted when needed, so "companyName=ACME
                // Corporation" stays a single argument despite its space.
                commandArgs.AddWithValue(argument, expandedMaskedValue.Value.Trim(), QuoteType.QuoteWhenNecessary,
                    maskedValue: expandedMaskedValue.MaskedValue.Trim());
            }
        }

        /// <summary>
        /// Runs before each execution. The new _runId keeps default report file names distinct
        /// between runs, and the cache is reset so expansion uses this run's context.
        /// </summary>
        public override void Initialise()
        {
            // Without this reset, a value cached under an earlier run's expansion context would be
            // reused.
            _fullWorkingDirectory = null;
            _runId = Guid.NewGuid(); // Unique run id to use in exported report files
        }

        /// <summary>
        /// The result is cached in _fullWorkingDirectory until Initialise runs or the
        /// CollectionFile or WorkingDirectory setter clears it. Order of precedence: the explicit
        /// Working Directory, then the folder that holds the collection file, then the workspace.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // Only a null cache triggers the lookup. If the collection-file branch returns null,
            // the cache stays null and the lookup runs again on the next call.
            if (_fullWorkingDirectory == null)
            {
                if (!string.IsNullOrWhiteSpace(WorkingDirectory))
                {
                    // First care about the Working Directory
                    var expandedValue = context.ExpandSafeString(WorkingDirectory, "Working Directory");
                    // The expanded value is anchored to the workspace before caching, so the
                    // --working-dir sent to Newman is the anchored path.
                    expandedValue = context.AnchorPathToWorkspace(expandedValue);
                    _fullWorkingDirectory = expandedValue;
                }
                else if (!string.IsNullOrWhiteSpace(CollectionFile))
                {
                    // second is the collection file directory
                    var expandedValue = context.ExpandSafeString(CollectionFile, "Collection File");
                    // Expanded the same way as in GetCommandLine but without masking, because only
                    // its folder is needed here.
                    var safeValue = context.AnchorPathToWorkspace(expandedValue);
                    string path;
                    try
                    {
                        // AlphaFS Path.GetDirectoryName can throw on a malformed path. The error
                        // is rethrown with the anchored collection path so the build log shows
                        // which value failed.
                        path = Path.GetDirectoryName(safeValue);
                    }
                    catch (Exception ex)
                    {
                        throw new SteppingException(
                            $"An error occurred while getting working directory from the collection file '{safeValue}'. Details: {ex.Message}",
                            ex);
                    }

                    // For example, a collection at <workspace>\api\coll.json gives <workspace>\api
                    // as the working directory.
                    _fullWorkingDirectory = path;
                }
                else
                {
                    // Fallback on workspace directory if there is not working directory field or collection field.
                    _fullWorkingDirectory = context.GetWorkspacePath();
                }
            }

            // Callers in this class treat the result as the base for the report folder and the
            // install folder.
            return _fullWorkingDirectory;
        }

        /// <summary>
        /// Supplies one collector that looks for newman.cmd in the npm and node folders listed and
        /// then on PATH, and stores the hit under the property name "Path".
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // The fixed Guid identifies this collector definition, and "Newman.Default" is the
            // collector name.
            return new[]
            {
                new PropertyCollectorDefinition(
                    new Guid("{2E0A1F01-EEEA-4A87-9534-E741A82EFC10}"),
                    "Newman.Default",
                    "Default property collector for Newman CLI.",
                    new PathFinderPlugIn
                    {
                        Executable = _executableFile,
                        PropertyName = "Path",
                        SearchPaths = new[]
                            {
                                @"%APPDATA%\npm",
                                @"%APPDATA%\Roaming\npm",
                                @"%PROGRAMFILES%\nodejs",
                                @"%PROGRAMFILES(x86)%\nodejs",
                                "%PATH%"
                            }
                    })
            };
        }

        /// <summary>
        /// {0} is filled with the collector name. The pattern matches the name exactly, or the name
        /// followed by "." and more text.
        /// </summary>
        public override string PropertyCollectorPattern => @"^{0}(?:\.|$)";

        /// <summary>
        /// A new JUnit parser on each read. It parses the XML files returned by
        /// GetUnitTestReportFiles.
        /// </summary>
        protected override IUnitTestParserHelper Parser =>
            new JUnitParserHelper();

        /// <summary>
        /// When any npm install is on, the agent needs the npm property unless the collector is
        /// "Custom". Newman's own collector requirement is added only when Newman is not installed
        /// by this action. An empty npm collector name is returned as the only requirement, and the
        /// base requirements are skipped.
        /// </summary>
        public override IEnumerable<string> GetAgentRequirements()
        {
            // For example, InstallNewman on with npm collector "NPM.Default" gives only
            // ["NPM.Default.Path"]. With InstallNewman off and no reporter installs, only the base
            // requirements are returned.
            var requirements = new List<string>();

            // Each of the three install flags brings in the npm requirement, even when Newman
            // itself is found through a collector.
            if (InstallNewman || InstallHtmlExtraReporter || InstallJUnitFullReporter)
            {
                if (string.IsNullOrWhiteSpace(NPMPropertyNamespace))
                {
                    // The text is returned as the requirement itself, so the missing selection
                    // shows up as a requirement no agent meets.
                    requirements.Add(
                        $"'Using NPM property is empty for action with name {SafeExpandedName()}'");
                    return requirements;
                }

                // An exact, case-sensitive match, so only "Custom" skips the requirement.
                if (!String.Equals("Custom", NPMPropertyNamespace))
                    requirements.Add($"{NPMPropertyNamespace}.Path");
            }

            // With Newman installed by npm, newman.cmd is found in the install folder, so the
            // collector requirements from the base class are not needed.
            if (!InstallNewman)
            {
                requirements.AddRange(base.GetAgentRequirements());
            }

            return requirements;
        }

        /// <summary>
        /// Only logs the parsed counts at Debug level. The exit code is accepted but not used here.
        /// </summary>
        protected override void OnInterpretResultMessage(IBuildSteppingContext context,
            UnitTestParseResult parseResult, int exitCode)
        {
            var resultMessage =
                new Message(MessageStatusType.Debug, "Newman results: {0} ", parseResult.ToString());
            context.SendLogMessage(resultMessage);
        }

        /// <summary>
        /// Returns no files unless unit test registration and the JUnit reporter are both on and an
        /// export path was actually emitted in GetCommandLine.
        /// </summary>
        protected override List<string> GetUnitTestReportFiles(IBuildSteppingContext context, string consoleOutput)
        {
            // Starts empty, so the parser gets no files unless all three conditions below hold.
            var files = new List<string>();
            // _jUnitReportPath is checked for a value because it is set only when GetCommandLine
            // emitted the JUnit export option.
            if (RegisterAsUnitTests && Reporters.Contains(ReporterType.JUnit)
                && !string.IsNullOrWhiteSpace(_jUnitReportPath))
            {
                files.Add(_jUnitReportPath);
            }

            return files;
        }

        /// <summary>
        /// The install folder falls back to the working directory when the field is blank or
        /// anchors to nothing. GetCommandPath uses this same folder to find
        /// node_modules\.bin\newman.cmd, so the two must stay in step.
        /// </summary>
        private string GetInstallationFolder(IBuildSteppingContext context)
        {
            // A blank field, or a value that anchors to blank, falls through to the working
            // directory.
            if (!string.IsNullOrWhiteSpace(NewmanInstallationFolder))
            {
                // Expanded with the field's UI label, "Install Newman CLI To".
                var expandedPath = context.ExpandSafeString(NewmanInstallationFolder, "Install Newman CLI To");
                var safePath = context.AnchorPathToWorkspace(expandedPath);
                if (!string.IsNullOrWhiteSpace(safePath))
                {
                    return safePath;
                }
            }

            // Uses the cached working directory, so it matches the folder used for --working-dir
            // and the default reports.
            return GetWorkingDirectory(context);
        }

        /// <summary>
        /// Builds the chain of npm install actions that run before this action. It returns null
        /// when no install option is on. All installs target the same folder, so newman and its
        /// reporters end up under a single node_modules.
        /// </summary>
        public Action GetFirstAdditionalAction(IBuildSteppingContext context,
            ActionExecutionTiming executionTiming)
        {
            // The npm installs only ever run before Newman. No action is chained after the run.
            if (executionTiming == ActionExecutionTiming.After)
                return null;

            // No install flag set means there is no chain to run before Newman.
            if (!InstallNewman && !InstallHtmlExtraReporter && !InstallJUnitFullReporter)
                return null;

            // Name is the raw action name and NameEx the expanded one. Each install gets both
            // forms with its own prefix.
            var actionName = SafeExpandedName();
            var installFolder = GetInstallationFolder(context);

            // Head of the chain. Later installs are linked through Next, so only this head is
            // returned.
            NPMInstallAction firstInstallAction = null;

            if (InstallNewman)
            {
                // Every install below uses the same settings apart from its name and package: one
                // empty .npmrc line, the shared target folder, a dev-dependency save and the npm
                // collector fields.
                firstInstallAction = new NPMInstallAction
                {
                    NpmrcFileContents = new[] {string.Empty},
                    Enabled = true,
                    Name = $"NPM install for Newman action: {Name}",
                    NameEx = $"NPM install for Newman action: {actionName}",
                    LogStandardOutput = LogOutput,
                    TargetDirectory = installFolder,
                    PackageLocationType = NPMPackageLocationType.Definition,
                    PackageDefinition = "newman",
                    SaveAsDependency = true,
                    SaveAsDependencyLocation = NPMSaveAsDependencyLocation.SaveInDevDependencies,
                    PropertyNamespace = NPMPropertyNamespace,
                    CustomProperty = NPMCustomProperty
                };
            }

            if (InstallHtmlExtraReporter)
            {
                var htmlExtraAction = new NPMInstallAction
                {
                    NpmrcFileContents = new[] {string.Empty},
                    Enabled = true,
                    Name = $"NPM install for HTML Extra reporter for Newman action: {Name}",
                    NameEx = $"NPM install for HTML Extra reporter for Newman action: {actionName}",
                    LogStandardOutput = LogOutput,
                    TargetDirectory = installFolder,
                    PackageLocationType = NPMPackageLocationType.Definition,
                    PackageDefinition = "newman-reporter-htmlextra",
                    SaveAsDependency = true,
                    SaveAsDependencyLocation = NPMSaveAsDependencyLocation.SaveInDevDependencies,
                    PropertyNamespace = NPMPropertyNamespace,
                    CustomProperty = NPMCustomProperty
                };

                // For example, with only the HTML Extra and JUnit Full installs on, HTML Extra
                // becomes the head and JUnit Full is linked from it.
                if (firstInstallAction == null)
                {
                    firstInstallAction = htmlExtraAction;
                }
                else
                {
                    // At this point the head of the chain can only be the Newman install, so
                    // linking to Next directly is enough.
                    firstInstallAction.Next = htmlExtraAction;
                }
            }

            if (InstallJUnitFullReporter)
            {
                var junitAction = new NPMInstallAction
                {
                    NpmrcFileContents = new[] {string.Empty},
                    Enabled = true,
                    Name = $"NPM install for JUnit Full reporter for Newman action: {Name}",
                    NameEx = $"NPM install for JUnit Full reporter for Newman action: {actionName}",
                    LogStandardOutput = LogOutput,
                    TargetDirectory = installFolder,
                    PackageLocationType = NPMPackageLocationType.Definition,
                    PackageDefinition = "newman-reporter-junitfull",
                    SaveAsDependency = true,
                    SaveAsDependencyLocation = NPMSaveAsDependencyLocation.SaveInDevDependencies,
                    PropertyNamespace = NPMPropertyNamespace,
                    CustomProperty = NPMCustomProperty
                };

                // JUnit Full alone becomes the head. Otherwise it joins the chain as the second or
                // third link, depending on how many installs come before it.
                if (firstInstallAction == null)
                {
                    firstInstallAction = junitAction;
                }
                else if (firstInstallAction.Next == null)
                {
                    // Taken when exactly one install precedes this one, whether that is Newman or
                    // HTML Extra.
                    firstInstallAction.Next = junitAction;
                }
                else
                {
                    // The chain holds at most three installs, always in the order Newman, HTML
                    // Extra, JUnit Full. Newman may be absent, so this third link may hang off the
                    // HTML Extra install rather than the Newman one.
                    firstInstallAction.Next.Next = junitAction;
                }
            }

            // Null only when every install flag is false, and that case already returned above.
            return firstInstallAction;
        }

        private string GetCommandPath(IBuildSteppingContext context)
        {
            // Null means nothing has been found yet. The collector lookup below fills it when the
            // npm path is not used or is missing.
            string executable = null;
            // The npm path is used only for the Newman install. Reporter-only installs still rely
            // on the collector to find newman.cmd.
            if (InstallNewman)
            {
                // For example, install folder C:\ws\NewmanInstallation gives
                // C:\ws\NewmanInstallation\node_modules\.bin\newman.cmd.
                executable =
                    PathUtilities.Combine(GetInstallationFolder(context), @"node_modules\.bin\newman.cmd");
                // When Newman was meant to be installed by npm but the .bin shim is missing, the
                // code falls back to the property collector instead of failing here. If the
                // fallback also returns nothing, the command line starts with an empty executable.
                if (!string.IsNullOrWhiteSpace(executable) && !File.Exists(executable))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning,
                        $"Could not find the installed Newman executable at {executable}. Attempting to locate executable using property collector."));
                    executable = null;
                }
            }

            // Calls the base implementation directly because this class's own GetExecutablePath
            // returns the command interpreter, not Newman.
            if (string.IsNullOrWhiteSpace(executable))
                executable = base.GetExecutablePath(context);
            return executable;
        }

        /// <summary>
        /// Returns the ComSpec command interpreter rather than the Newman path, so that the .cmd
        /// file can be run through "/c". The real Newman location is resolved separately in
        /// GetCommandPath.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            // Reads the latest value of ComSpec, the interpreter that accepts the "/c" argument
            // built in GetCommandLine.
            var execPath =
                EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue("ComSpec");

            return execPath;
        }

        /// <summary>
        /// Matches the visibility rule on PropertyNamespace, which is shown only when InstallNewman
        /// is false.
        /// </summary>
        public override bool PropertyNamespaceIsVisible() => !InstallNewman;

        /// <summary>
        /// When the HTML report is registered, base completion handling runs only after a
        /// successful registration. Every early return, including the one in the catch, skips
        /// base.OnExecutionComplete.
        /// </summary>
        protected override void OnExecutionComplete(IBuildSteppingContext context, ref int exitCode)
        {
            // Without automatic reporting, or without the HTML reporter, the method returns before
            // base handling.
            if (!AutoReport || !Reporters.Contains(ReporterType.Html))
                return;

            try
            {
                // Blank when GetCommandLine emitted no HTML export option.
                if (string.IsNullOrWhiteSpace(_htmlReportPath))
                    return;

                // The file must exist after the run. A missing file returns quietly, for example
                // when Newman stopped before writing it.
                var htmlFileInfo = new FileInfo(_htmlReportPath);
                if (!htmlFileInfo.Exists)
                    return;

                // The bare file name, such as "ci-newman-htmlextra-report-<guid>.html", which the
                // report registration uses as its main file.
                var htmlFilename = htmlFileInfo.Name;

                // The user-set report name wins when it expands to something not blank.
                var reportName = context.ExpandSafeString(ReportName, "Report Name");

                if (string.IsNullOrWhiteSpace(reportName))
                {
                    // Uses the action name up to the first "[", which removes the
                    // "[${CollectionFile}]" part of the default instance name. For example,
                    // "Newman Run [x.json]" gives "Newman Run".
                    var safeName = Name.SplitOnFirstMatch("[", out _).Trim();

                    // A bare "Newman" name is replaced by one built from the file name, shortened
                    // by Snip.
                    if (safeName.Equals("Newman", StringComparison.CurrentCultureIgnoreCase))
                        safeName = string.IsNullOrWhiteSpace(htmlFilename)
                            ? safeName
                            : $"Newman report for {htmlFilename.Snip(15, -1)}";
                    // Any character that is not a word character, space, hyphen, dot or ellipsis
                    // becomes "_", so "a/b" turns into "a_b".
                    reportName = Regex.Replace(safeName, @"[^\w \-\.…]", "_");
                }

                // A null result from expansion becomes an empty description, and otherwise the
                // lines are joined with "\n".
                var expandedDescriptions = context.ExpandSafeStrings(ReportDescription, "Report Description");
                var joinedDescriptions =
                    expandedDescriptions == null ? string.Empty : string.Join("\n", expandedDescriptions);

                // The folder holding the exported HTML file is what gets registered, made relative
                // to the workspace.
                var reportDirectory = htmlFileInfo.DirectoryName;
                // The report must sit under the workspace for this relative path to be meaningful,
                // as the AutoReport hover text states.
                var relativePath = context.GetPathRelativeToWorkspace(reportDirectory);

                // Built with the stage id, the current UTC time and the configured run order,
                // along with the name, description, relative folder and file name worked out
                // above.
                var reportInfo = new ActionReportInfo(context.StageId, reportName,
                    joinedDescriptions, relativePath, htmlFilename, DateTime.UtcNow, false, null, RunOrder);

                context.SendLogMessage(new Message(MessageStatusType.Debug,
                    $"Registering report '{reportName}' with the server. Main filename is '{htmlFilename}'."));

                var reportFiles = new List<ActionReportInfo> {reportInfo};
                // Registers a list with one entry, the HTML report for this run.
                context.RegisterReportFiles(reportFiles);
            }
            catch (Exception ex)
            {
                // Failures are logged as errors and do not change exitCode.
                context.SendLogMessage(new Message(MessageStatusType.Error,
                    $"An error occurred while registering report file: {ex.Message}"));
                return;
            }

            // Reached only when registration ran without an exception.
            base.OnExecutionComplete(context, ref exitCode);
        }

        /// <summary>
        /// The Collection File is required. Other path fields are only checked for expression
        /// syntax when they are not blank, and the install folder and npm Custom path are checked
        /// only when Newman is installed by this action.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            // Checked first, so a blank collection file fails before any other field is looked at.
            if (string.IsNullOrWhiteSpace(CollectionFile))
                throw new ValidationException("Collection File is required");

            // Keys are the labels used in validation messages, and values are the raw unexpanded
            // field texts.
            var validateFields = new Dictionary<string, string>
            {
                {"Working Directory", WorkingDirectory},
                {"Environment File", EnvironmentFile},
                {"Globals File", GlobalsFile},
                {"Iteration Data File", IterationDataFile},
                {"Cookie Jar File", CookieJarFile},
                {"SSL Client Certificate List", SslClientCertList},
                {"SSL Client Certificate", SslClientCert},
                {"SSL Client Key", SslClientKey},
                {"SSL Extra CA Certificates", SslExtraCaCerts},
                {"Collection Export File", CollectionExportFile},
                {"Environment Export File", EnvironmentExportFile},
                {"Globals Export File", GlobalsExportFile},
                {"Cookie Jar Export File", CookieJarExportFile},
                {"HTML Reporter Export Path", HtmlReporterExportPath},
                {"HTML Reporter Template Path", HtmlReporterTemplatePath},
                {"JUnit Reporter Export File", JUnitReporterExportPath},
                {"JSON Reporter Export File", JsonReporterExportPath},
            };

            // Blank entries are skipped, so only filled-in optional paths are checked.
            ValidateOptionalFilePathFields(validateFields);

            if (InstallNewman)
            {
                // Required here although the editor supplies a default, because a cleared field
                // would leave GetInstallationFolder to fall back silently.
                if (string.IsNullOrWhiteSpace(NewmanInstallationFolder))
                {
                    throw new ValidationException("Install Newman CLI To is required");
                }

                ExpressionUtils.ValidateExpressionPathField(NewmanInstallationFolder, "Install Newman CLI To",
                    false, true);

                // Matched exactly against "Custom", the same text the visibility rules and
                // GetAgentRequirements use.
                if (NPMPropertyNamespace == "Custom")
                {
                    if (string.IsNullOrWhiteSpace(NPMCustomProperty))
                        throw new ValidationException("Path is required");
                    ExpressionUtils.ValidateExpressionPathField(NPMCustomProperty, "Path", false, false);
                }
            }

            // Base validation runs only when every check above has passed without throwing.
            return base.Validate(context);
        }

        /// <summary>
        /// Stops at the first field whose validation throws, so only one error is reported per
        /// call.
        /// </summary>
        public void ValidateOptionalFilePathFields(Dictionary<string, string> fields)
        {
            foreach (var field in fields)
            {
                var value = field.Value;
                if (string.IsNullOrWhiteSpace(value))
                    continue;
                var fieldName = field.Key;
                ExpressionUtils.ValidateExpressionPathField(value, fieldName, false, false);
            }
        }

        /// <summary>
        /// Each member carries a DescriptionAttribute with its display text. GetReportersList maps
        /// Json to "json", JUnit to "junit" or "junitfull", and Html to "html" or "htmlextra".
        /// </summary>
        public enum ReporterType
        {
            [Description("JSON")]
            Json,

            [Description("JUnit XML")]
            JUnit,

            [Description("HTML")]
            Html
        }
    }
}
