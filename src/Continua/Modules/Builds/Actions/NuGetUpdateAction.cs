/*
 * Configures and launches a NuGet update run against a packages.config, project or solution file,
 * as a plug-in action whose settings are serialized data members. GetCommandLine expands each
 * setting through the stepping context, anchors file paths to the workspace and appends the
 * matching NuGet switches. GetWorkingDirectory runs the process from the folder that holds the
 * target file. Validate checks the required file and the optional paths before deferring to the
 * base validation, and PackageSources falls back to the comma-separated Sources string when no
 * list has been assigned.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions
{
  [DataContract]
  [PlugIn("Package Managers", "NuGet Update", DefaultInstanceName = "NuGet Update [${File}]", HelpUrlKey = "NuGetUpdateActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
  [PlugInGroupOrder("Download", 1)]
  [PlugInGroupOrder("Build", 2)]
  [PlugInGroupOrder("Settings", 3)]
  [PlugInGroupOrder("Options", 4)]
  [PlugInGroupOrder("Environment", 5)]
  public class NuGetUpdateAction : NuGetActionBase
  {
    #region Properties

    [DataMember]
    [PlugInProperty("Settings", "Configuration or Solution File", Order = 1, IsRequired = true, Type = PlugInPropertyType.Text, Expandable = true, Description = "The path and file name to a packages.config, project or solution file that lists the project's dependencies.", PlaceHolderText = "$Source.YourRepo$\\project\\solution.sln", UseFileSpecs = true, FileSpecs = @"slnx?|config|.*proj")]
    public string File { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "Repository Path", Order = 2, Type = PlugInPropertyType.Text, Expandable = true, Description = "Path to the local packages folder (location where packages are installed). Leave blank to use a 'Packages' subfolder under the directory of the configuration or solution file. [-RepositoryPath]", PlaceHolderText = "$Source.YourRepo$\\project\\packages")]
    public string RepositoryPath { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "Packages", Order = 3, Description = "Comma separated list of IDs for the packages to update. By default, all packages are updated. [-Id]", PlaceHolderText = "package1,package2", Type = PlugInPropertyType.Text, Expandable = true)]
    public string Packages { get; set; }

    /// <summary>
    /// Comma-separated source list. Its DataMember order of 1 places it before PackageSources
    /// (order 2), and it is consulted only by the PackageSources getter when no array has been set.
    /// </summary>
    [DataMember(Order = 1)]
    public string Sources { get; set; }

    private string[] _packageSources;

    [DataMember(Order = 2)]
    [PlugInProperty("Settings", "Sources", Order = 1, Group = "Download", Size = 6, Type = PlugInPropertyType.Memo, Expandable = true, Description = "A list of package source feeds to use. One source per line. [-Source]")]
    public string[] PackageSources
    {
      // Returns the assigned array when there is one. Otherwise, if Sources is set, it splits
      // Sources on commas on every read and does not store the result, so "feedA,feedB" gives
      // ["feedA","feedB"]. When both are null it returns null.
      get
      {
        if (_packageSources == null && Sources != null)
        {
          return Sources.Split(',');
        }

        return _packageSources;
      }
      set
      {
        _packageSources = value;
      }
    }

    [DataMember]
    [PlugInProperty("Settings", "File Conflict Action", Order = 2, Group = "Download", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "None", Description = "The action to take, when asked to overwrite or ignore existing files referenced by the project. [-FileConflictAction]")]
    public NuGetFileConflictAction FileConflictAction { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "MSBuild Version", Order = 1, Group = "Build", Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = "15.9", Description = "The version of MSBuild use with this command. Leave blank to default to the MSBuild executable in your path, or otherwise the highest installed version of MSBuild. [-MSBuildVersion]")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, "^(?:[12](?:\\..*)?|3(?:\\.[01](?:\\..*)?)?)$", UseTag = true)]
    public string MSBuildVersion { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "MSBuild Path", Order = 2, Group = "Build", Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = "$Agent.MSBuild.16.0.Path$", Description = "The path to the MSBuild executable to use with the command. This takes precedence over the MSBuild Version.<br/>[-MSBuildPath]")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, "^[1-3](?:\\..*)?$", UseTag = true)]
    public string MSBuildPath { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "Version", Order = 2, Group = "Settings", Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = "1.2.3", Description = "The version of the package to update to. [-Version]", HoverInformation = "This parameter only applies if a single package ID has been enter under Packages.")]
    public string Version { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "Safe mode.", Order = 3, Group = "Settings", Type = PlugInPropertyType.Boolean, Description = "Only install updates where the highest version available is within the same major and minor version as the installed package. [-Safe]")]
    public bool Safe { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "Also update NuGet.exe to the latest version. [-Self]", Order = 4, Group = "Settings", Type = PlugInPropertyType.Boolean)]
    public bool Self { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "Install pre-release packages. [-PreRelease]", Group = "Settings", Order = 5, Type = PlugInPropertyType.Boolean, HoverInformation = "This flag is not required when updating pre-release packages that are already installed.")]
    public bool Prerelease { get; set; }

    #endregion

    /// <summary>
    /// Builds the update command in a fixed order: the verb and the quoted target file come first,
    /// then the global switches, then each optional switch only when its setting is non-blank or
    /// enabled. Where a setting is expanded with a mask, the masked text is passed alongside the
    /// real value.
    /// </summary>
    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
    {
      var args = new ProcessArguments();

      var file = context.ExpandSafeString(File, "Configuration or Solution File");
      var anchoredFile = context.AnchorPathToWorkspace(file);
      // The verb must come before the file path, which nuget update takes as its first positional
      // argument.
      args.Add("update");
      args.Add(anchoredFile, QuoteType.Always);

      // Switches contributed by the base class go after the positional arguments.
      AddGlobalCommandLineArguments(context, args);

      var repoPath = context.ExpandSafeString(RepositoryPath, "Repository Path");
      if (!string.IsNullOrWhiteSpace(repoPath))
      {
        string anchoredRepoPath = context.AnchorPathToWorkspace(repoPath);
        args.AddWithValue("-RepositoryPath", anchoredRepoPath, QuoteType.Always);
      }

      // The raw Packages text is checked before expansion, so a blank setting adds no -Id. Each
      // non-empty comma-separated entry becomes its own -Id, so "A,,B" yields -Id "A" -Id "B".
      if (!string.IsNullOrWhiteSpace(Packages))
      {
        var packages = context.ExpandStringWithMask(Packages, "Packages");
        var values = packages.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        var masked = packages.MaskedValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (values != null && values.Length > 0)
        {
          for (int i = 0; i < values.Length; i++)
          {
            var value = values[i];
            // The value and the mask are split independently. If the mask has fewer entries than
            // the value, the extra ids get a fixed mask string.
            var maskedValue = masked.Length > i ? masked[i] : "**********";
            args.AddWithValue("-Id", value, QuoteType.Always, maskedValue: maskedValue);
          }
        }
      }

      // Each expanded source is trimmed and blank entries are dropped, so empty lines in the memo
      // add no empty -Source.
      foreach (var source in context.ExpandStringsWithMask(PackageSources, "Sources"))
      {
        if (!string.IsNullOrWhiteSpace(source.Value))
        {
          args.AddWithValue("-Source", source.Value.Trim(), QuoteType.Always, maskedValue: source.MaskedValue.Trim());
        }
      }

      if (Safe)
      {
        args.Add("-Safe");
      }

      if (Self)
      {
        args.Add("-Self");
      }

      if (Prerelease)
      {
        args.Add("-Prerelease");
      }

      if (FileConflictAction != NuGetFileConflictAction.None)
      {
        // The switch value is the enum member name lower-cased. The None member adds no switch at
        // all.
        args.AddWithValue("-FileConflictAction", Enum.GetName(typeof(NuGetFileConflictAction), FileConflictAction).ToLower());
      }

      // -MSBuildVersion is considered only when the version check passes for 3.2. -MSBuildPath is
      // considered only when it also passes for 4, because the second test is nested inside the
      // first.
      if (CheckVersionGreaterThanOrEqualTo("3.2"))
      {
        var msBuildVersion = context.ExpandStringWithMask(MSBuildVersion, "MSBuild Version");
        if (!string.IsNullOrWhiteSpace(msBuildVersion.Value))
        {
          args.AddWithValue("-MSBuildVersion", msBuildVersion.Value, QuoteType.Always, maskedValue: msBuildVersion.MaskedValue);
        }

        if (CheckVersionGreaterThanOrEqualTo("4"))
        {
          var msbuildPath = context.ExpandStringWithMask(MSBuildPath, "MSBuild Path");
          if (!string.IsNullOrWhiteSpace(msbuildPath.Value))
          {
            args.AddWithValue("-MSBuildPath", msbuildPath.Value, QuoteType.Always, maskedValue: msbuildPath.MaskedValue);
          }
        }
      }

      // Version is expanded even when empty, and the switch is added only if the expanded text is
      // non-blank.
      var version = context.ExpandStringWithMask(Version, "Version");
      if (!string.IsNullOrWhiteSpace(version.Value))
      {
        args.AddWithValue("-Version", version.Value, QuoteType.Always, maskedValue: version.MaskedValue);
      }

      return args;
    }

    /// <summary>
    /// Runs NuGet from the folder that contains the anchored target file, so a file resolving to
    /// ws\src\app.sln gives ws\src. Path here is the Alphaleonis filesystem type brought in by the
    /// using directive, not System.IO.Path.
    /// </summary>
    protected override string GetWorkingDirectory(IBuildSteppingContext context)
    {
      var file = context.AnchorPathToWorkspace(context.ExpandSafeString(File, "Packages.config or Solution File"));
      return Path.GetDirectoryName(file);
    }
    
    /// <summary>
    /// Throws ValidationException for a blank File rather than returning false. Optional path
    /// fields are checked only when they are non-blank, and the base result is returned last.
    /// </summary>
    public override bool Validate(Continua.Stepping.Common.IExpansionContext context)
    {
      if (string.IsNullOrWhiteSpace(File))
      {
        throw new ValidationException("Configuration or Solution Filee is required");
      }

      ExpressionUtils.ValidateExpressionPathField(File, "Configuration or Solution File");

      if (!string.IsNullOrWhiteSpace(RepositoryPath))
      {
        ExpressionUtils.ValidateExpressionPathField(RepositoryPath, "Repository Path");
      }

      if (!string.IsNullOrWhiteSpace(MSBuildPath))
      {
        ExpressionUtils.ValidateExpressionPathField(MSBuildPath, "MSBuild Path", false, false);
      }

      return base.Validate(context);
    }
  }
}
