/*
 * Builds a nuget.exe restore command line from an optional solution, project or packages.config
 * path, optional solution and packages folders, and settings gated by NuGet version checks. Paths
 * are expanded and anchored to the workspace, and the solution folder switch is left out when the
 * project path ends in .sln or .slnx. GetWorkingDirectory uses the solution folder, falling back
 * to the packages folder, with the same expansion. DisableParallelProcessing falls back to the
 * inverse of EnableParallelProcessing when it has never been set.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions
{
  [DataContract]
  [PlugIn("Package Managers", "NuGet Restore", DefaultInstanceName = "NuGet Restore [${File}]", HelpUrlKey = "NuGetRestoreActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
  [PlugInGroupOrder("Download", 1)]
  [PlugInGroupOrder("Build", 2)]
  [PlugInGroupOrder("Settings", 3)]
  [PlugInGroupOrder("Options", 4)]
  [PlugInGroupOrder("Environment", 5)]
  public class NuGetRestoreAction : NuGetDownloadActionBase
  {
    /// <summary>
    /// Gets or sets the file path.
    /// </summary>
    /// <value>
    /// The file path.
    /// </value>
    [DataMember]
    [PlugInProperty("Paths", "Project Path", Order = 1, Type = PlugInPropertyType.Text, Expandable = true, Description = "The path to a solution, packages.config or MSBuild project file.", PlaceHolderText = "$Source.YourRepo$\\project\\solution.sln", UseFileSpecs = true, FileSpecs = "slnx?|config|proj", HoverInformation = "\r\n\t\t\t<dl>\r\n\t\t\t\t<dt>\r\n\t\t\t\t<dt>Folder</dt>\r\n\t\t\t\t<dd>NuGet looks for a '.sln' or '.slnx' file and uses that if found; otherwise gives an error. '(SolutionDir)\\.nuget' is used as the starting folder.</dd>\r\n\t\t\t\t<dt>*.sln or *.slnx file</dt>\r\n\t\t\t\t<dd>NuGet restore packages identified by the solution;  '(SolutionDir)\\.nuget' is used as the starting folder.</dd>\r\n\t\t\t\t<dt>packages.config or project file</dt>\r\n\t\t\t\t<dd>Restore packages listed in the file, resolving and installing dependencies.</dd>\r\n\t\t\t\t<dt>Other file type</dt>\r\n\t\t\t\t<dd>File is assumed to be a '.sln' or '.slnx' file as above; if it's not a solution, NuGet returns an error.  </dd>\r\n\t\t\t\t<dt>(not specified)</dt>\r\n\t\t\t\t<dd>\r\n\t\t\t\t\t<ul>\r\n\t\t\t\t\t\t<li>NuGet looks for solution files in the Solution Directory, Packages Directory or, if neither is supplied the workspace folder. If a single file is found, that one is used to restore packages; if multiple solutions are found, NuGet returns an error.</li>\r\n\t\t\t\t\t\t<li>If there are no solution files, NuGet looks for a 'packages.config' and uses that to  restore packages.</li>\r\n\t\t\t\t\t\t<li>If no solution or 'packages.config' file is found, NuGet returns an error.</li>\r\n\t\t\t\t\t</ul>\r\n\t\t\t\t</dd>\r\n\t\t\t</dl>")]
    public string File { get; set; }

    [DataMember]
    [PlugInProperty("Directories", "Packages Directory", Order = 2, IsRequired = false, Type = PlugInPropertyType.Text, Expandable = true, Description = "Specify the folder in which the packages are installed.  [-PackagesDirectory]",
      HoverInformation = "If no Solution Directory is specified, then the Packages Directory will be used as the working directory for running the command line. If the Package Directory is left blank, then the workspace folder is used as the working directory.",
      PlaceHolderText = @"C:\Program Files\MyApp")]
    public string PackagesDirectory { get; set; }

    [DataMember]
    [PlugInProperty("Directories", "Solution Directory", Order = 3, IsRequired = false, Type = PlugInPropertyType.Text, Expandable = true, Description = "Specify the solution directory. Not valid when restoring packages for a solution file (specified as the Project Path).<br/>[-SolutionDirectory]", HoverInformation = "The Solution Directory will be used as the working directory for running the command line. If the Solution Directory is left blank, then the Packages Directory or workspace folder is used as the working directory.", PlaceHolderText = @"C:\Program Files\MyApp")]
    public string SolutionDirectory { get; set; }

    /// <summary>
    /// The pattern matches tags 1, 2, a bare 3, and 3.0 or 3.1; GetCommandLine emits
    /// -MSBuildVersion once the 3.2 check passes.
    /// </summary>
    [DataMember]
    [PlugInProperty("Settings", "MSBuild Version", Order = 1, Group = "Build", Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = "15.9", Description =
        "The version of MSBuild use with this command. Leave blank to default to the MSBuild executable in your path, or otherwise the highest installed version of MSBuild. [-MSBuildVersion]")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^(?:[12](?:\..*)?|3(?:\.[01](?:\..*)?)?)$", UseTag = true)]
    public string MSBuildVersion { get; set; }

    /// <summary>
    /// The pattern matches any tag whose major part is 1 to 3, such as '3.6' but not '4.9';
    /// -MSBuildPath is emitted only after the 4 check passes.
    /// </summary>
    [DataMember]
    [PlugInProperty("Settings", "MSBuild Path", Order = 2, Group = "Build", Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = "$Agent.MSBuild.16.0.Path$", Description =
        "The path to the MSBuild executable to use with the command. This takes precedence over the MSBuild Version.<br/>[-MSBuildPath]")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^[1-3](?:\..*)?$", UseTag = true)]
    public string MSBuildPath { get; set; }

    /// <summary>
    /// Same pattern as MSBuild Path; -Recursive is emitted only after the 4 check passes.
    /// </summary>
    [DataMember]
    [PlugInProperty("Settings", "Recursive", Order = 3, Group = "Build", Description = "Restores all references projects for UWP and .NET Core projects. Does not apply to projects using packages.config.",
       Type = PlugInPropertyType.Boolean,
       Default = "False")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^[1-3](?:\..*)?$", UseTag = true)]
    public bool Recursive { get; set; }

    /// <summary>
    /// Expression text; GetCommandLine expands it and passes it on only when the result is a
    /// positive integer.
    /// </summary>
    [DataMember]
    [PlugInProperty("Settings", "Project To Project Timeout", Order = 4, Group = "Build", Validation = PluginValidationType.ExpandablePositiveIntegerOr0, Type = PlugInPropertyType.Text, UseSmallInputBox = true, Description = "Specifies the timeout for resolving project-to-project references in seconds. Leave blank or zero to use default.<br/>[-Project2ProjectTimeOut]", Default = "0")]
    public string Project2ProjectTimeOut { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "Require consent", Order = 5, Group = "Settings", Description = "Checks if package restore consent is granted before restoring a package. [-RequireConsent]",
       Type = PlugInPropertyType.Boolean,
       Default = "False")]
    public bool RequireConsent { get; set; }

    /// <summary>
    /// Kept as the fallback source for DisableParallelProcessing, and ordered ahead of that
    /// property by its DataMember Order value.
    /// </summary>
    [DataMember(Order = 1)]
    public bool EnableParallelProcessing { get; set; }

    /// <summary>
    /// Stays null until DisableParallelProcessing is assigned, which is how the getter knows to
    /// fall back.
    /// </summary>
    private bool? _disableParallelProcessing;
    [DataMember(Order = 2)]
    [PlugInProperty("Settings", "Disable parallel processing", Order = 6, Group = "Settings", Type = PlugInPropertyType.Boolean, Description = "Tick to disable installing multiple packages in parallel. [-DisableParallelProcessing]")]
    public override bool DisableParallelProcessing
    {
      // With no stored value, EnableParallelProcessing true gives false and false gives true; once
      // a value is set, it wins whatever EnableParallelProcessing holds.
      get => !_disableParallelProcessing.HasValue ? !EnableParallelProcessing : _disableParallelProcessing.Value;
      set => _disableParallelProcessing = value;
    }

    /// <summary>
    /// The pattern matches tags 1 to 3 and 4.0 to 4.2; -Force is emitted only once both the 4 and
    /// 4.3 checks pass.
    /// </summary>
    [DataMember]
    [PlugInProperty("Settings", "Force", Order = 8, Group = "Settings",
        Description =
        "Force all dependencies to be resolved even if the last restore was successful. This is equivalent to deleting project.assets.json. Does not apply to projects using packages.config. [-Force]",
       Type = PlugInPropertyType.Boolean,
       Default = "False")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^(?:[1-3](?:\..*)?|4(?:\.[0-2](?:\..*)?)?)$", UseTag = true)]
    public bool Force { get; set; }

    /// <summary>
    /// Gets the command line.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <returns></returns>
    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
    {
      var arguments = new ProcessArguments();

      arguments.Add("restore");

      // A blank Project Path adds no positional argument, and project stays empty for the solution
      // check below.
      string file = context.ExpandSafeString(File, "Project Path");
      string project = string.Empty;

      if (!string.IsNullOrWhiteSpace(file))
      {
        // Anchoring makes a relative path such as 'src\app.sln' resolve against the workspace
        // before it is quoted.
        project = context.AnchorPathToWorkspace(file);
        arguments.Add(project, QuoteType.On);
      }

      // Global arguments from the base class follow the optional project path and come before the
      // restore-specific switches.
      AddGlobalCommandLineArguments(context, arguments);

      if (RequireConsent)
      {
        arguments.Add("-RequireConsent");
      }

      // The check uses the anchored path and is case-sensitive: 'a.sln' skips -SolutionDirectory,
      // while 'a.SLN', a project file or an empty project path keeps it.
      if (!project.EndsWith(".sln") && !project.EndsWith(".slnx"))
      {
        string solutionDirectory = context.ExpandSafeString(SolutionDirectory, "Solution Directory");
        if (!string.IsNullOrWhiteSpace(solutionDirectory))
        {
          string solutionDirectoryValue = context.AnchorPathToWorkspace(solutionDirectory);
          arguments.AddWithValue("-SolutionDirectory", solutionDirectoryValue, quote: QuoteType.On);
        }
      }

      // Added for every project type whenever it expands to a non-blank value.
      string packagesDirectory = context.ExpandSafeString(PackagesDirectory, "Packages Directory");
      if (!string.IsNullOrWhiteSpace(packagesDirectory))
      {
        string packagesDirectoryValue = context.AnchorPathToWorkspace(packagesDirectory);
        arguments.AddWithValue("-PackagesDirectory", packagesDirectoryValue, quote: QuoteType.On);
      }

      // Version gates nest: -MSBuildVersion needs 3.2, -MSBuildPath and -Recursive need 4, and
      // -Force needs 4.3 as well.
      if (CheckVersionGreaterThanOrEqualTo("3.2"))
      {
        MaskedString msBuildVersion = context.ExpandStringWithMask(MSBuildVersion, "MSBuild Version");
        if (!string.IsNullOrWhiteSpace(msBuildVersion.Value))
        {
          arguments.AddWithValue("-MSBuildVersion", msBuildVersion.Value, maskedValue: msBuildVersion.MaskedValue, quote: QuoteType.On);
        }

        if (CheckVersionGreaterThanOrEqualTo("4"))
        {
          MaskedString msBuildPath = context.ExpandStringWithMask(MSBuildPath, "MSBuild Path");
          if (!string.IsNullOrWhiteSpace(msBuildPath.Value))
          {
            // Spaces and trailing backslashes are removed from the value and the masked value
            // alike, so 'C:\MSBuild\bin\ ' becomes 'C:\MSBuild\bin'. This keeps the quoted
            // argument from ending in a backslash before its closing quote, which Windows argument
            // parsing reads as an escaped quote.
            arguments.AddWithValue("-MSBuildPath", msBuildPath.Value.Trim().TrimEnd('\\'), maskedValue: msBuildPath.MaskedValue.Trim().TrimEnd('\\'), quote: QuoteType.On);
          }

          if (Recursive)
          {
            arguments.Add("-Recursive");
          }

          if (Force && CheckVersionGreaterThanOrEqualTo("4.3"))
          {
            arguments.Add("-Force");
          }
        }
      }

      int timeout;
      // For example, '120' adds -Project2ProjectTimeOut 120, while a blank, '0', negative or
      // non-numeric expansion adds nothing.
      if (int.TryParse(context.ExpandSafeString(Project2ProjectTimeOut, "Project To Project Timeout"), out timeout) && timeout > 0)
      {
        arguments.AddWithValue("-Project2ProjectTimeOut", timeout.ToString());
      }

      return (arguments);
    }

    /// <summary>
    /// Gets the working directory.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <returns></returns>
    protected override string GetWorkingDirectory(IBuildSteppingContext context)
    {
      // The solution folder wins whenever it expands to non-blank, even for a .sln project where
      // GetCommandLine leaves out -SolutionDirectory. Otherwise the packages folder is used, and a
      // blank one is still passed through AnchorPathToWorkspace.
      string solutionDirectory = context.ExpandSafeString(SolutionDirectory, "Solution Directory");

      if (!string.IsNullOrWhiteSpace(solutionDirectory))
      {
        return context.AnchorPathToWorkspace(solutionDirectory);
      }

      string packagesDirectory = context.ExpandSafeString(PackagesDirectory, "Packages Directory");
      return context.AnchorPathToWorkspace(packagesDirectory);
    }

    /// <summary>
    /// Validates the specified context.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <returns>true</returns>
    public override bool Validate(IExpansionContext context)
    {
      // Every field here is optional, so each is validated only when non-blank, on its unexpanded
      // text; MSBuild Path is checked with different flags from the folder fields.
      if (!string.IsNullOrWhiteSpace(File))
      {
        Continua.Shared.Utils.ExpressionUtils.ValidateExpressionPathField(File, "Project Path", false, true);
      }

      if (!string.IsNullOrWhiteSpace(PackagesDirectory))
      {
        Continua.Shared.Utils.ExpressionUtils.ValidateExpressionPathField(PackagesDirectory, "Packages Directory", false, true);
      }

      if (!string.IsNullOrWhiteSpace(SolutionDirectory))
      {
        Continua.Shared.Utils.ExpressionUtils.ValidateExpressionPathField(SolutionDirectory, "Solution Directory", false, true);
      }

      if (!string.IsNullOrWhiteSpace(MSBuildPath))
      {
        Continua.Shared.Utils.ExpressionUtils.ValidateExpressionPathField(MSBuildPath, "MSBuild Path", false, false);
      }

      return base.Validate(context);
    }
  }
}
