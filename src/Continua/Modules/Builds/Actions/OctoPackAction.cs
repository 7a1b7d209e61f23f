/*
 * Packs a folder into a package by running Octo.exe with the pack command, as a plug-in action
 * built on OctoActionBase. GetCommandLine expands each setting through the stepping context. It
 * adds the metadata switches only for the Nuget format and the compression switch only for other
 * formats, which matches the visibility rules on those properties. GetWorkingDirectory anchors
 * WorkingFolder to the workspace, and the output folder and release-notes path are anchored to
 * that working directory. IncludePathList merges the single IncludePaths string into its list the
 * next time the list is read after that string is set.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions
{
  [DataContract]
  [PlugIn("Package Managers", "Octo Pack", DefaultInstanceName = "Octo Pack [${PackageId}]", HelpUrlKey = "OctoPackActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
  [PlugInGroupOrder("Metadata", 1)]
  [PlugInGroupOrder("Options", 2)]
  [PlugInGroupOrder("Environment", 3)]
  public class OctoPackAction : OctoActionBase
  {
    #region Properties

    [DataMember(Order = 1)]
    [PlugInProperty("Settings", "Package Id", Order = 1, IsRequired = true, Type = PlugInPropertyType.Text, Expandable = true)]
    public string PackageId { get; set; }

    [DataMember(Order = 2)]
    [PlugInProperty("Settings", "Package Format", Order = 2, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Zip")]
    public OctoPackageFormat PackageFormat { get; set; }

    [DataMember(Order = 3)]
    [PlugInProperty("Settings", "Version", Order = 3, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, Expandable = true, Description = "The version of the package. This must be in semantic version format. If left empty, it will default to a timestamp-based version. [--version]", PlaceHolderText = "$Build.Version$")]
    public string Version { get; set; }

    [DataMember(Order = 4)]
    [PlugInProperty("Settings", "Working Folder", Order = 4, Type = PlugInPropertyType.Text, Expandable = true, Description = "The folder containing files and folders to pack. If left empty, it will default to the workspace folder.", PlaceHolderText = "$Source.YourRepo$")]
    public string WorkingFolder { get; set; }

    [DataMember(Order = 5)]
    [PlugInProperty("Settings", "Output Folder", Order = 5, Type = PlugInPropertyType.Text, Expandable = true, Description = "Specify the directory for the generated package file. Relative to the working folder. [--outFolder]", PlaceHolderText = "$Workspace$\\packages")]
    public string OutputFolder { get; set; }

    [DataMember(Order = 6)]
    [PlugInProperty("Metadata", "Author", Order = 1, Group = "Metadata", Type = PlugInPropertyType.Text, Expandable = true, Description = "Add an author to the package metadata. [--author]")]
    [VisibilityRule("PackageFormat", PlugInRuleOperator.EqualTo, "Nuget")]
    public string Author { get; set; }

    [DataMember(Order = 7)]
    [PlugInProperty("Options", "Title", Order = 2, Group = "Metadata", Type = PlugInPropertyType.Text, Expandable = true, Description = "The title of the package. [--title]")]
    [VisibilityRule("PackageFormat", PlugInRuleOperator.EqualTo, "Nuget")]
    public string Title { get; set; }

    [DataMember(Order = 8)]
    [PlugInProperty("Options", "Description", Group = "Metadata", Order = 3, Type = PlugInPropertyType.Memo, Size = 3, Expandable = true, Description = "A description of the package. [--description]")]
    [VisibilityRule("PackageFormat", PlugInRuleOperator.EqualTo, "Nuget")]
    public string[] Description { get; set; }

    [DataMember(Order = 9)]
    [PlugInProperty("Options", "Release Notes", Group = "Metadata", Order = 4, Type = PlugInPropertyType.Memo, Size = 3, Expandable = true, Description = "Release notes for this version of the package. [--releaseNotes]")]
    [VisibilityRule("PackageFormat", PlugInRuleOperator.EqualTo, "Nuget")]
    public string[] ReleaseNotes { get; set; }

    [DataMember(Order = 10)]
    [PlugInProperty("Options", "Release Notes File", Order = 5, Group = "Metadata", Type = PlugInPropertyType.Text, UseFileSpecs = true, FileSpecs = "txt", Expandable = true, Description = "Path to a file containing release notes for this version of the package. [--releaseNotesFile]")]
    [VisibilityRule("PackageFormat", PlugInRuleOperator.EqualTo, "Nuget")]
    public string ReleaseNotesFile { get; set; }

    /// <summary>
    /// Not a data member. Any non-empty value is folded into the include list by the
    /// IncludePathList getter and then cleared.
    /// </summary>
    public string IncludePaths { get; set; }

    private List<string> _includePaths;

    [DataMember(Order = 11)]
    [PlugInProperty("Options", "Include Paths", Order = 1, Group = "Options", Type = PlugInPropertyType.Memo, Size = 3, Expandable = true, Patternable = true, PlaceHolderText = "/bin/*.dll", Description = "List of file patterns to include, relative to the base path. If left empty, defaults to all files e.g. **. [--include]")]
    public string[] IncludePathList
    {
      get
      {
        if (_includePaths == null)
        {
          _includePaths = new List<string>();
        }

        if (!string.IsNullOrEmpty(IncludePaths))
        {
          _includePaths.Add(IncludePaths);
          IncludePaths = null;
        }

        return _includePaths.ToArray();
      }

      set
      {
        // Replaces the stored list with a list built from the given array.
        _includePaths = value.ToList();
      }
    }

    [DataMember(Order = 12)]
    [PlugInProperty("Options", "Overwrite", Order = 2, Type = PlugInPropertyType.Boolean, Description = "Tick to overwrite existing package files with the same ID/version. [--overwrite]", Group = "Options")]
    public bool Overwrite { get; set; }

    /// <summary>
    /// Nullable so that the property reads as Optimal, matching its declared Default, until a value
    /// has been assigned.
    /// </summary>
    private OctoCompressionLevel? _compressionLevel;

    [DataMember(Order = 14)]
    [PlugInProperty("Options", "Compression Level", Order = 3, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Optimal", Description = "Compression level of package. [--compressionLevel]", Group = "Options")]
    [VisibilityRule("PackageFormat", PlugInRuleOperator.EqualTo, "Zip")]
    public OctoCompressionLevel CompressionLevel
    {
      get => _compressionLevel ?? OctoCompressionLevel.Optimal; set => _compressionLevel = value;
    }

    [DataMember(Order = 15)]
    [PlugInProperty("Options", "Verbose", Order = 4, Type = PlugInPropertyType.Boolean, Description = "Verbose output. [--verbose]", Group = "Options")]
    public bool Verbose { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Builds the pack command with the verb first. The id and format follow, then the version and
    /// output folder, then either the metadata switches or the compression level depending on the
    /// format, then the include patterns, the flags and the log level.
    /// </summary>
    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
    {
      var args = new ProcessArguments();

      args.Add("pack");
      if (!string.IsNullOrWhiteSpace(PackageId))
      {
        var packageId = context.ExpandSafeString(PackageId, "Package Id");
        args.AddWithValue("--id", packageId, QuoteType.Always);
      }

      // Always emitted, using the enum name lower-cased, so Nuget becomes "nuget" and Zip becomes
      // "zip".
      args.AddWithValue("--format", PackageFormat.ToString().ToLower());

      if (!string.IsNullOrWhiteSpace(Version))
      {
        var version = context.ExpandSafeString(Version, "Version");
        args.AddWithValue("--version", version, QuoteType.Always);
      }

      if (!string.IsNullOrWhiteSpace(OutputFolder))
      {
        // The expanded output folder is anchored to the working directory rather than to the
        // workspace.
        var outFolder = AnchorPathToWorkingDirectory(context, context.ExpandSafeString(OutputFolder, "Output Folder"));
        args.AddWithValue("--outFolder", outFolder, QuoteType.Always);
      }

      // Metadata switches apply only to the Nuget format. For any other format, the compression
      // level is passed only when it differs from Optimal, so it is never sent together with the
      // metadata.
      if(PackageFormat == OctoPackageFormat.Nuget)
      {
        if (!string.IsNullOrWhiteSpace(Author))
        {
          var author = context.ExpandSafeString(Author, "Author");
          args.AddWithValue("--author", author, QuoteType.Always);
        }

        if (!string.IsNullOrWhiteSpace(Title))
        {
          var title = context.ExpandSafeString(Title, "Title");
          args.AddWithValue("--title", title, QuoteType.Always);
        }

        if (Description != null)
        {
          // Each memo line is expanded and all lines are joined with Environment.NewLine into a
          // single quoted argument, so ["Line1","Line2"] becomes "Line1\r\nLine2" on Windows.
          var description = context.ExpandSafeStrings(Description, "Description");
          args.AddWithValue("--description", string.Join(Environment.NewLine, description), QuoteType.Always);
        }

        if (ReleaseNotes != null)
        {
          var releaseNotes = context.ExpandSafeStrings(ReleaseNotes, "Release Notes");
          args.AddWithValue("--releaseNotes", string.Join(Environment.NewLine, releaseNotes), QuoteType.Always);
        }

        if (!string.IsNullOrWhiteSpace(ReleaseNotesFile))
        {
          var releaseNotesFilename = context.ExpandSafeString(ReleaseNotesFile, "Release Notes File");
          var anchoredReleaseNotesFilename = AnchorPathToWorkingDirectory(context, releaseNotesFilename);
          args.AddWithValue("--releaseNotesFile", anchoredReleaseNotesFilename, QuoteType.Always);
        }
      }
      else if (CompressionLevel != OctoCompressionLevel.Optimal)
      {
        // Unlike the format and the log level, the compression level name is passed with its
        // original casing.
        args.AddWithValue("--compressionLevel", Enum.GetName(typeof(OctoCompressionLevel), CompressionLevel));
      }

      // Reading IncludePathList here also folds in any pending IncludePaths value. Each non-blank
      // expanded pattern becomes its own --include.
      foreach (var includePath in context.ExpandSafeStrings(IncludePathList, "Include Paths"))
      {
        if (!string.IsNullOrWhiteSpace(includePath))
        {
          args.AddWithValue("--include", includePath, QuoteType.Always);
        }
      }

      if (Overwrite)
      {
        args.Add("--overwrite");
      }

      if (Verbose)
      {
        args.Add("--verbose");
      }

      if (LogLevel != OctoLogLevel.Default)
      {
        // Inherited from OctoActionBase. The value is the enum name lower-cased, and Default adds
        // no switch.
        args.AddWithValue("--logLevel", Enum.GetName(typeof(OctoLogLevel), LogLevel).ToLower());
      }

      return args;
    }

    protected override string GetWorkingDirectory(IBuildSteppingContext context)
    {
      // WorkingFolder is expanded and anchored even when it is blank. The other path settings feed
      // their switches only when they are non-blank.
      return context.AnchorPathToWorkspace(context.ExpandSafeString(WorkingFolder, "Working Folder"));
    }

    /// <summary>
    /// Checks only the path-like settings, and each one only when it is non-blank. Iterating
    /// IncludePathList here folds any pending IncludePaths value into the list as a side effect.
    /// </summary>
    public override bool Validate(Continua.Stepping.Common.IExpansionContext context)
    {
      if (!string.IsNullOrWhiteSpace(WorkingFolder))
      {
        ExpressionUtils.ValidateExpressionPathField(WorkingFolder, "Working Folder");
      }

      if (!string.IsNullOrWhiteSpace(OutputFolder))
      {
        ExpressionUtils.ValidateExpressionPathField(OutputFolder, "Output Folder");
      }

      if (!string.IsNullOrWhiteSpace(ReleaseNotesFile))
      {
        ExpressionUtils.ValidateExpressionPathField(ReleaseNotesFile, "Release Notes File", false, false);
      }

      foreach (var includePath in IncludePathList)
      {
        if (!string.IsNullOrWhiteSpace(includePath))
        {
          ExpressionUtils.ValidateExpressionPathField(includePath, "Include Paths", true, true);
        }
      }

      return base.Validate(context);
    }

    #endregion
  }
}
