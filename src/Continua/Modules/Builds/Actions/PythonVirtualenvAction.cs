/*
 * Creates a Python virtual environment by running the virtualenv executable with flags built from
 * the action's settings. When InstallVirtualEnv is set, a pip install of virtualenv is queued to
 * run before the main action. While child actions run, GetChildProcessEnvironmentVariables
 * supplies activation variables for the environment. The target path is expanded and anchored once
 * into _targetDirectory, and OnExecuted reads that cached value to delete the directory. The
 * directory is therefore removed only if activation variables were requested earlier.
 * OnBeforeExecute refuses to run an instance nested inside another action of the same type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Metrics;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The group order values place the Pip group (2) ahead of Settings (3), Options (4) and
    /// Environment (5) in the editor; DefaultInstanceName embeds the TargetDirectory value in the
    /// action's default name.
    /// </summary>
    [DataContract]
    [PlugIn(
        "Scripting",
        "Python VirtualEnv",
        DefaultInstanceName = "Python VirtualEnv [${TargetDirectory}]",
        HelpUrlKey = "PythonVirtualEnvActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Pip", 2)]
    [PlugInGroupOrder("Settings", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class PythonVirtualenvAction : BuildExecuteAction, IHasAdditionalExecuteActions<IBuildSteppingContext>, IParent, IChildProcessController<IBuildSteppingContext>
    {
        /// <summary>
        /// The names of the three variables written by GetChildProcessEnvironmentVariables; only
        /// these keys are ever added to the returned dictionary.
        /// </summary>
        private const string VIRTUAL_ENV = "VIRTUAL_ENV";
        private const string PYTHONHOME = "PYTHONHOME";
        private const string PATH = "PATH";

        /// <summary>
        /// Holds the expanded, workspace-anchored target path; it is null until GetTargetDirectory
        /// first runs. After that it is reused as is, and OnExecuted deletes this exact path.
        /// </summary>
        private string _targetDirectory;

        [DataMember(Order = 1)]
        public Continua.Stepping.Common.Action FirstChild { get; set; }

        /// <summary>
        /// Returns false on every call.
        /// </summary>
        public bool ControlsExecution => false;

        /// <summary>
        /// Required by Validate. In GetCommandLine it is appended last as the positional argument;
        /// GetTargetDirectory also anchors it to the workspace for activation and removal.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Settings",
            "Target Directory",
            Order = 1,
            Description = "Path to the directory where the virtual environment is created.",
            PlaceHolderText = "MyVirtualEnv",
            Expandable = true,
            Type = PlugInPropertyType.Text,
            IsRequired = true)]
        public string TargetDirectory { get; set; }

        /// <summary>
        /// One path per line. Blank or whitespace lines are skipped both in GetCommandLine and in
        /// Validate, so an empty trailing line adds no argument and fails no check.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Settings",
            "Extra Search Directories",
            Order = 2,
            Description = "Directories to look in for your own versions of setuptools / pip distributions to use instead of the embedded versions that come with virtualenv. One path per line. [--extra-search-directories]",
            PlaceHolderText = "directory1\ndirectory2",
            Expandable = true,
            Size = 3,
            Type = PlugInPropertyType.Memo)]
        public string[] ExtraSearchDirectories { get; set; }

        /// <summary>
        /// Passed to virtualenv as -p only when it expands to non-blank text; when left blank, no
        /// interpreter flag is added.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Settings",
            "Python Interpreter",
            Order = 3,
            Expandable = true,
            Description = "The path to the Python interpreter to use. Leave blank to use the interpreter that virtualenv was installed with. [--python]",
            PlaceHolderText = "python3.7",
            Type = PlugInPropertyType.Text)]
        public string PythonInterpreter { get; set; }

        /// <summary>
        /// Switching this on changes three things: a pip install is queued before the main action,
        /// agent requirements switch to the pip path property, and the virtualenv collector
        /// selector is hidden.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Installation",
            "Install VirtualEnv on agent using Pip",
            Order = 5,
            Type = PlugInPropertyType.Boolean)]
        public bool InstallVirtualEnv { get; set; }

        /// <summary>
        /// This selector is shown only while InstallVirtualEnv is false, matching
        /// PropertyNamespaceIsVisible.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Collector",
            "Using",
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter),
            ValueOptionsGetterTagFilter = "Python.VirtualEnv")]
        [VisibilityRule("InstallVirtualEnv", PlugInRuleOperator.EqualTo, "false")]
        public override string PropertyNamespace { get; set; }

        /// <summary>
        /// Asked for only when the selected collector is "Custom" and virtualenv is not being
        /// installed by pip.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Runtime",
            "Path",
            Type = PlugInPropertyType.Text,
            DependencyFieldName = nameof(PropertyNamespace),
            DependencyValue = "Custom",
            Description = "Directory and filename of executable used to run this action.",
            IsRequired = true)]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule(nameof(InstallVirtualEnv), PlugInRuleOperator.EqualTo, "false")]
        public override string CustomProperty { get; set; }

        /// <summary>
        /// Read only by GetPipPackageId; when false, the pip install always targets the package id
        /// "virtualenv".
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Pip",
            "Use an alternate source to PyPI to install VirtualEnv",
            Type = PlugInPropertyType.Boolean,
            Order = 1)]
        [VisibilityRule(nameof(InstallVirtualEnv), PlugInRuleOperator.EqualTo, "true")]
        public bool PipUseAlternateSource { get; set; }

        /// <summary>
        /// Used only if PipUseAlternateSource is set and the value expands to non-blank text;
        /// otherwise the package id falls back to "virtualenv".
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty(
            "Pip",
            "Package Source",
            Type = PlugInPropertyType.Text,
            Order = 2,
            Description = "VirtualEnv package source to use for the install.",
            PlaceHolderText = "git+https://git.repo/virtualenv.git#egg=virtualenv",
            Expandable = true,
            IsRequired = true)]
        [VisibilityRule(nameof(InstallVirtualEnv), PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule(nameof(PipUseAlternateSource), PlugInRuleOperator.EqualTo, "true")]
        public string PipPackageSource { get; set; }

        [DataMember]
        [PlugInProperty(
            "Pip",
            "Install project in editable mode",
            Type = PlugInPropertyType.Boolean,
            Order = 3)]
        [VisibilityRule(nameof(InstallVirtualEnv), PlugInRuleOperator.EqualTo, "true")]
        public bool PipEditableMode { get; set; }

        /// <summary>
        /// Forwarded to the pip install as Src; Validate checks it as a path only when both
        /// InstallVirtualEnv and PipEditableMode are set and the value is non-blank.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty(
            "Pip",
            "Source Directory",
            Type = PlugInPropertyType.Text,
            Order = 4,
            Description = "Directory to check out editable projects into. The default is \"$Workspace$\\src\".",
            PlaceHolderText = "$Workspace$\\MyProject",
            Expandable = true)]
        [VisibilityRule(nameof(InstallVirtualEnv), PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule(nameof(PipEditableMode), PlugInRuleOperator.EqualTo, "true")]
        public string PipSrc { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty(
            "Pip",
            "Install pre-release or development package version",
            Type = PlugInPropertyType.Boolean,
            Order = 5)]
        [VisibilityRule(nameof(InstallVirtualEnv), PlugInRuleOperator.EqualTo, "true")]
        public bool PipPreRelease { get; set; }

        [DataMember(Order = 6)]
        [PlugInProperty(
            "Pip",
            "Disable cache",
            Type = PlugInPropertyType.Boolean,
            Order = 6)]
        [VisibilityRule(nameof(InstallVirtualEnv), PlugInRuleOperator.EqualTo, "true")]
        public bool PipDisableCache { get; set; }

        [DataMember(Order = 7)]
        [PlugInProperty(
            "Pip",
            "Pip Verbosity",
            Type = PlugInPropertyType.Selection,
            Order = 7,
            Description = "Specifies the amount of information to display in the build log.",
            Default = nameof(PipVerbosity.Normal),
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            UseSmallInputBox = true,
            IsRequired = false)]
        [VisibilityRule(nameof(InstallVirtualEnv), PlugInRuleOperator.EqualTo, "true")]
        public PipVerbosity PipVerbosityOption { get; set; }

        /// <summary>
        /// Selects the pip collector; GetAgentRequirements turns a value such as "Pip.Default" into
        /// the requirement "Pip.Default.Path".
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty(
            "Collector",
            "Using Pip",
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter),
            ValueOptionsGetterTagFilter = "Pip",
            Group = "Pip",
            Order = 8)]
        [VisibilityRule(nameof(InstallVirtualEnv), PlugInRuleOperator.EqualTo, "true")]
        public string PipPropertyNamespace { get; set; }

        /// <summary>
        /// Forwarded as the pip action's CustomProperty; Validate checks it as a path only when
        /// PipPropertyNamespace is exactly "Custom".
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty(
            "Runtime",
            "Pip Custom Path",
            Type = PlugInPropertyType.Text,
            DependencyFieldName = nameof(PipPropertyNamespace),
            DependencyValue = "Custom",
            Description = "Directory and filename of the Pip executable.",
            IsRequired = true,
            Group = "Pip",
            Order = 9)]
        [VisibilityRule(nameof(PipPropertyNamespace), PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule(nameof(InstallVirtualEnv), PlugInRuleOperator.EqualTo, "true")]
        public string PipCustomProperty { get; set; }

        [DataMember]
        [PlugInProperty(
            "Settings",
            "Do not install pip in the new virtual environment. [--no-pip]",
            Type = PlugInPropertyType.Boolean,
            Order = 1)]
        public bool NoPip { get; set; }

        [DataMember]
        [PlugInProperty(
            "Settings",
            "Do not install wheel in the new virtual environment. [--no-wheel]",
            Type = PlugInPropertyType.Boolean,
            Order = 2)]
        public bool NoWheel { get; set; }

        [DataMember]
        [PlugInProperty(
            "Settings",
            "Do not install setuptools in the new virtual environment. [--no-setuptools]",
            Type = PlugInPropertyType.Boolean,
            Order = 3)]
        public bool NoSetuptools { get; set; }

        /// <summary>
        /// Has no effect when NoSetuptools is set, since GetCommandLine then adds --no-setuptools
        /// and skips this flag.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Settings",
            "Unzip setuptools when installing it. [--unzip-setuptools]",
            Type = PlugInPropertyType.Boolean,
            Order = 4)]
        [VisibilityRule(nameof(NoSetuptools), PlugInRuleOperator.EqualTo, "false")]
        public bool UnzipSetuptools { get; set; }

        /// <summary>
        /// Download adds --download and DoNotDownload adds --no-download; Default adds neither,
        /// leaving the choice to virtualenv.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Settings",
            "Preinstalled PyPI Packages",
            Type = PlugInPropertyType.Selection,
            Order = 5,
            UseSmallInputBox = true,
            Default = nameof(PythonVirtualenvDownloadOption.Default),
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Select whether to download preinstalled packages from PyPI. [--download | --no-download]")]
        public PythonVirtualenvDownloadOption DownloadOption { get; set; }

        [DataMember]
        [PlugInProperty(
            "Settings",
            "Clear out the non-root install and start from scratch. [--clear]",
            Type = PlugInPropertyType.Boolean,
            Order = 6)]
        public bool Clear { get; set; }

        [DataMember]
        [PlugInProperty(
            "Settings",
            "Give the virtual environment access to the global site-packages. [--system-site-packages]",
            Type = PlugInPropertyType.Boolean,
            Order = 7)]
        public bool SystemSitePackages { get; set; }

        [DataMember]
        [PlugInProperty(
            "Settings",
            "Always copy files rather than symlinking. [--always-copy]",
            Type = PlugInPropertyType.Boolean,
            Order = 8)]
        public bool AlwaysCopy { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "Verbosity",
            Type = PlugInPropertyType.Selection,
            Order = 1,
            UseSmallInputBox = true,
            Description = "Specifies the amount of information to display in the build log. [--quiet | --verbose]",
            Default = nameof(PythonVirtualenvVerbosity.Normal),
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public PythonVirtualenvVerbosity Verbosity { get; set; }

        /// <summary>
        /// Deletion happens in OnExecuted after the child actions complete, and only for the path
        /// cached in _targetDirectory.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Options",
            "Remove virtual environment upon completion.",
            Type = PlugInPropertyType.Boolean,
            Order = 2,
            Default = "True")]
        public bool RemoveVirtualEnvDir { get; set; }

        /// <summary>
        /// Flags are appended in a fixed order: search directories, interpreter, package flags,
        /// download, clear, site packages, copy mode, verbosity, then the target directory last as
        /// the positional argument. For example, NoPip with Verbosity Quiet and target "env" yields
        /// --no-pip -q "env".
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();

            // Each expanded entry carries both the real value and a masked form; the masked form
            // is what goes to the log, so secret expansions are not shown.
            foreach (var extraSearchDirectory in context.ExpandStringsWithMask(ExtraSearchDirectories, "Extra Search Directories"))
            {
                if (!string.IsNullOrWhiteSpace(extraSearchDirectory.Value))
                {
                    // Each directory becomes its own argument joined by "=" and always quoted,
                    // e.g. two lines give two separate --extra-search-dir="..." arguments.
                    args.AddWithValue("--extra-search-dir", extraSearchDirectory.Value, "=", QuoteType.Always, false, SecretType.None, extraSearchDirectory.MaskedValue);
                }
            }

            MaskedString pythonInterpreterMaskedString = context.ExpandStringWithMask(PythonInterpreter, "Python Interpreter");
            if (!string.IsNullOrWhiteSpace(pythonInterpreterMaskedString.Value))
            {
                args.AddWithValue(
                    "-p",
                    pythonInterpreterMaskedString.Value,
                    QuoteType.Always,
                    false,
                    SecretType.None,
                    pythonInterpreterMaskedString.MaskedValue);
            }

            if (NoPip)
            {
                args.Add("--no-pip");
            }

            if (NoWheel)
            {
                args.Add("--no-wheel");
            }

            // The else makes --unzip-setuptools depend on setuptools being installed; with both
            // boxes ticked, only --no-setuptools is passed.
            if (NoSetuptools)
            {
                args.Add("--no-setuptools");
            }
            else if (UnzipSetuptools)
            {
                args.Add("--unzip-setuptools");
            }

            if (DownloadOption == PythonVirtualenvDownloadOption.Download)
            {
                args.Add("--download");
            }
            else if (DownloadOption == PythonVirtualenvDownloadOption.DoNotDownload)
            {
                args.Add("--no-download");
            }

            if (Clear)
            {
                args.Add("--clear");
            }

            if (SystemSitePackages)
            {
                args.Add("--system-site-packages");
            }

            if (AlwaysCopy)
            {
                args.Add("--always-copy");
            }

            // Quiet maps to -q; any verbosity other than Quiet or Verbose adds no flag.
            if (Verbosity == PythonVirtualenvVerbosity.Quiet)
            {
                args.Add("-q");
            }
            else if (Verbosity == PythonVirtualenvVerbosity.Verbose)
            {
                args.Add("-v");
            }

            // The value passed here is expanded but not anchored; the process runs in the
            // workspace directory returned by GetWorkingDirectory, which is the same base
            // GetTargetDirectory anchors to.
            MaskedString targetDirectory = context.ExpandStringWithMask(TargetDirectory, "Target Directory");
            if (!string.IsNullOrWhiteSpace(targetDirectory.Value))
            {
                args.Add(targetDirectory.Value, QuoteType.Always, false, SecretType.None, targetDirectory.MaskedValue);
            }

            return args;
        }

        public Continua.Stepping.Common.Action GetFirstAdditionalAction(IBuildSteppingContext context, ActionExecutionTiming executionTiming)
        {
            // The pip install is queued only before the main action
            // and only when InstallVirtualEnv is set; otherwise no additional action exists.
            if (executionTiming == ActionExecutionTiming.AfterMainAction || !InstallVirtualEnv)
            {
                return null;
            }

            // The pip action reuses this action's environment variables and copies each pip
            // setting one-for-one. With PipExists set to Ignore, an already present virtualenv is
            // left as it is instead of stopping the build.
            return new PipInstallAction
            {
                EnvironmentVariables = GetEnvironmentVars(),
                Enabled = true,
                PipExists = PipExistsAction.Ignore,
                Name = "Pip Install for Python VirtualEnv",
                PackageID = GetPipPackageId(context),
                PropertyNamespace = PipPropertyNamespace,
                CustomProperty = PipCustomProperty,
                EditableMode = PipEditableMode,
                Src = PipSrc,
                NoCache = PipDisableCache,
                IncludePreRelease = PipPreRelease,
                Verbosity = PipVerbosityOption
            };
        }

        /// <summary>
        /// Returns the alternate source when it is enabled and expands to non-blank, otherwise
        /// "virtualenv". The source is returned unexpanded, so the pip install expands it and
        /// logs its masked form.
        /// </summary>
        private string GetPipPackageId(IBuildSteppingContext context)
        {
            if (PipUseAlternateSource)
            {
                // The expansion here only tests for blank text. A source that expands to empty or
                // whitespace falls back to "virtualenv", while a non-blank one is passed on in its
                // raw form.
                MaskedString alternateSource = context.ExpandStringWithMask(PipPackageSource, "Pip Package Source");
                if (!string.IsNullOrWhiteSpace(alternateSource.Value))
                {
                    return PipPackageSource;
                }
            }

            return "virtualenv";
        }

        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // Supplies one default collector, "Python.VirtualEnv.Default". It searches the
            // directories in %PATH% for VirtualEnv.exe and records the result under the property
            // name "Path".
            return
             [
                new PropertyCollectorDefinition(
                    new Guid("{A31007B4-7B9F-4ED2-AA14-A7D40AFC50DD}"),
                    $"Python.VirtualEnv.Default",
                    $"Default property collector for Python VirtualEnv.",
                    new PathFinderPlugIn
                    {
                        Executable = "VirtualEnv.exe",
                        PropertyName = "Path",
                        SearchPaths = ["%PATH%"]
                    })
            ];
        }

        /// <summary>
        /// The namespace fills {0}, and the match requires either the end of the name or a
        /// following dot. For "Python.VirtualEnv", both "Python.VirtualEnv" and
        /// "Python.VirtualEnv.Default" match, but "Python.VirtualEnvX" does not.
        /// </summary>
        public override string PropertyCollectorPattern => "^{0}(?:\\.|$)";

        /// <summary>
        /// When pip installs virtualenv, the agent must provide the pip collector's Path property
        /// instead of the base requirements. If no pip collector is chosen, the returned
        /// requirement is a quoted message naming the action.
        /// </summary>
        public override IEnumerable<string> GetAgentRequirements()
        {
            if (InstallVirtualEnv)
            {
                if (string.IsNullOrWhiteSpace(PipPropertyNamespace))
                {
                    return [$"'Using Pip property is empty for action with name {SafeExpandedName()}'"];
                }

                return [$"{PipPropertyNamespace}.Path"];
            }

            return base.GetAgentRequirements();
        }

        /// <summary>
        /// Runs virtualenv from the workspace root, so a relative target such as "MyVirtualEnv" is
        /// created inside the workspace.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            return context.GetWorkspacePath();
        }

        /// <summary>
        /// Kept in step with the VisibilityRule on PropertyNamespace: the virtualenv collector
        /// matters only when pip is not installing virtualenv.
        /// </summary>
        public override bool PropertyNamespaceIsVisible()
        {
            return !InstallVirtualEnv;
        }

        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            var typeName = GetType().Name;

            // ParentTypeStack holds the type names of enclosing actions. Finding this type's own
            // name means the action sits inside another virtual environment action, so it logs an
            // error and returns false without reaching the base check.
            if (ParentTypeStack.Contains(typeName))
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "A virtual environment already exists.", true), false);
                return false;
            }

            return base.OnBeforeExecute(context);
        }

        /// <summary>
        /// Expands and anchors the path on the first call only. Later calls return the cached value
        /// even if the expansion context has changed.
        /// </summary>
        private string GetTargetDirectory(IBuildSteppingContext context)
        {
            if (_targetDirectory == null)
            {
                // ExpandSafeString is used here rather than the masked expansion, since the
                // resulting path appears in log messages and is used for deletion.
                string targetDirectory = context.ExpandSafeString(TargetDirectory, "Target Directory");
                _targetDirectory = context.AnchorPathToWorkspace(targetDirectory);
            }

            return _targetDirectory;
        }

        public IDictionary<string, string> GetChildProcessEnvironmentVariables(IBuildSteppingContext context)
        {
            var environment = new Dictionary<string, string>();

            try
            {
                // If expansion or anchoring throws, the error is logged and an empty dictionary is
                // returned. Child processes then run without the activation variables, and
                // _targetDirectory stays null, so no removal happens.
                string targetDirectory = GetTargetDirectory(context);

                if (!string.IsNullOrWhiteSpace(targetDirectory))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Debug, $"Getting environment variables to activate virtual environment at {targetDirectory}.", true), false);

                    // The dictionary is new on each call, so these three Add calls cannot hit a
                    // duplicate key.
                    environment.Add(VIRTUAL_ENV, targetDirectory);
                    // PYTHONHOME is included with an empty value rather than left out of the
                    // dictionary.
                    environment.Add(PYTHONHOME, string.Empty);

                    // For a target of C:\ws\MyVirtualEnv, PATH becomes
                    // "C:\ws\MyVirtualEnv\Scripts;%PATH%". The Scripts folder comes first, so its
                    // python and pip are found before any others. The literal %PATH% is left in
                    // the string unexpanded.
                    environment.Add(PATH, $"{targetDirectory}\\Scripts;%PATH%");
                }
            }
            catch (Exception e)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, $"Failed to activate virtual environment. {e.Message}", true), false);
            }

            return environment;
        }

        public override void OnExecuted(Execution execution, SteppingActionResult result, Action<Message> sendLogMessage)
        {
            if (RemoveVirtualEnvDir)
            {
                try
                {
                    // _targetDirectory is set only by GetTargetDirectory, so if activation
                    // variables were never requested, nothing is deleted.
                    if (!string.IsNullOrWhiteSpace(_targetDirectory))
                    {
                        sendLogMessage.Invoke(new Message(MessageStatusType.Debug, $"Child actions completed. Removing virtual environment at {_targetDirectory}.", true));
                        // Failures here are caught below and logged as errors, so a directory that
                        // cannot be deleted does not stop base.OnExecuted from running.
                        DirectoryHelper.DeleteTree(_targetDirectory, false, 2000);
                    }
                }
                catch (Exception e)
                {
                    sendLogMessage?.Invoke(new Message(MessageStatusType.Error, $"Failed to remove virtual environment. {e.Message}", true));
                }
            }

            base.OnExecuted(execution, result, sendLogMessage);
        }

        public override bool Validate(IExpansionContext context)
        {
            // A blank target is rejected before any other check, so the path validation below
            // always receives a non-blank value.
            if (string.IsNullOrWhiteSpace(TargetDirectory))
            {
                throw new ValidationException("Target Directory is required");
            }

            ExpressionUtils.ValidateExpressionPathField(TargetDirectory, "Target Directory", false, true);

            // A null list is allowed, and blank lines are skipped, matching how GetCommandLine
            // ignores them.
            if (ExtraSearchDirectories != null)
            {
                foreach (string extraSearchDirectory in ExtraSearchDirectories)
                {
                    if (!string.IsNullOrWhiteSpace(extraSearchDirectory))
                    {
                        ExpressionUtils.ValidateExpressionPathField(extraSearchDirectory, "Extra Search Directory", false, true);
                    }
                }
            }

            // Pip fields are validated only when pip installs virtualenv; when it does not, those
            // values are never used and stale entries are not checked.
            if (InstallVirtualEnv)
            {
                if (PipEditableMode && !string.IsNullOrWhiteSpace(PipSrc))
                {
                    ExpressionUtils.ValidateExpressionPathField(PipSrc, "Source Directory", false, true);
                }

                if (PipPropertyNamespace == "Custom" && !string.IsNullOrWhiteSpace(PipCustomProperty))
                {
                    ExpressionUtils.ValidateExpressionPathField(PipCustomProperty, "Pip Custom Path", false, false);
                }
            }
            
            // All checks above either pass or throw ValidationException, so reaching this line
            // leaves the final result to the base validation.
            return base.Validate(context);
        }
    }
}
