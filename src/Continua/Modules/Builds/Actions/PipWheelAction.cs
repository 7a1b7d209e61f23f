/*
 * Defines a build action that turns its serialized settings into a pip wheel command line and
 * checks those settings before a run. GetCommandLine emits the subcommand, then the base class's
 * global arguments, then installation flags, then either the source directory with -e (editable
 * mode) or the output directory, and finally a target. The target is the expanded package, or '.'
 * when none is given, unless a non-blank requirements file is configured. Validate checks only the
 * directory field that the current mode uses, then hands over to the base class.
 */
using System.Runtime.Serialization;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Constants;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions;

/// <summary>
/// Registered as a plug-in in the Package Managers category; the default instance name is filled
/// from the hidden PipWheelName property.
/// </summary>
[DataContract]
[PlugIn("Package Managers", "Pip Wheel", DefaultInstanceName = "Pip Wheel [${PipWheelName}]", HelpUrlKey = "PipWheelActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
[PlugInGroupOrder("Settings", 2)]
[PlugInGroupOrder("Connection", 3)]
[PlugInGroupOrder("Installation", 5)]
[PlugInGroupOrder("Package Index", 6)]
[PlugInGroupOrder("Extra Arguments", 7)]
[PlugInGroupOrder("Options", 8)]
[PlugInGroupOrder("Environment", 8)]
public class PipWheelAction : PipActionBase
{
    #region Properties

    /// <summary>
    /// Gets or sets the package ID.
    /// </summary>
    /// <value>
    /// The package ID.
    /// </value>
    [DataMember]
    [PlugInProperty("Settings", "Package To Build Wheel For", Order = 2, Type = PlugInPropertyType.Memo, Expandable = true,
        Description = "The name of the Python package, the URL of the VCS project, a local project directory, or the path/URL of a local/remote package archive to build the wheel for. Leave blank or '.' to search in working folder.", PlaceHolderText = "MyPackage")]
    public string PackageID { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [editable mode].
    /// </summary>
    /// <value>
    /// <c>true</c> if [editable mode]; otherwise, <c>false</c>.
    /// </value>
    [DataMember]
    [PlugInProperty("Settings", "Install the project in editable mode. [--editable]", Order = 2, Type = PlugInPropertyType.Boolean)]
    public bool EditableMode { get; set; }

    /// <summary>
    /// Gets or sets the wheel directory.
    /// </summary>
    /// <value>
    /// The wheel directory.
    /// </value>
    [DataMember]
    [PlugInProperty("Settings", "Output Directory", Order = 5, Type = PlugInPropertyType.Memo, Expandable = true,
        Description = "Path to the directory where the wheel will be built. Defaults to the working folder. [--wheel]", PlaceHolderText = "MyPackage")]
    [VisibilityRule("EditableMode", PlugInRuleOperator.EqualTo, "false")]
    public string WheelDir { get; set; }

    /// <summary>
    /// Gets or sets the source folder.
    /// </summary>
    /// <value>
    /// The source folder.
    /// </value>
    [DataMember]
    [PlugInProperty("Settings", "Source Directory", Order = 6, Type = PlugInPropertyType.Memo, Expandable = true,
        Description = "Directory to check out editable projects into. The default when running under a virtual environment is “&lt;venv path&gt;\\src”. The default for global installs is “&lt;current dir&gt;\\src”. [--src]", PlaceHolderText = "MyPackage")]
    [VisibilityRule("EditableMode", PlugInRuleOperator.EqualTo, "true")]
    public string Src { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [ignore requires python].
    /// </summary>
    [DataMember]
    [PlugInProperty("Settings", "Ignore the Requires-Python information. [--ignore-requires-python]", Order = 10, Type = PlugInPropertyType.Boolean, Group = "Installation")]
    public bool IgnoreRequiresPython { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [require hashes].
    /// </summary>
    [DataMember]
    [PlugInProperty("Settings", "Require a hash to check each requirement against, for repeatable installs. This option is implied when any package in a requirements file has a --hash option. [--require-hashes]", Order = 11, Type = PlugInPropertyType.Boolean, Group = "Installation")]
    public bool RequireHashes { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [include pre release versions].
    /// </summary>
    [DataMember]
    [PlugInProperty("Settings", "Include pre-release and development versions. By default, pip only finds stable versions. [--pre]", Order = 12, Type = PlugInPropertyType.Boolean, Group = "Installation")]
    public bool IncludePreRelease { get; set; }

    /// <summary>
    /// Hidden field behind ${PipWheelName} in the default instance name: when PackageID is blank
    /// the rule copies RequirementsFiles into it, otherwise it copies PackageID.
    /// </summary>
    [DataMember(Order = 20)]
    [PlugInProperty("Tags", "Action Name", Description = "Hidden control to store action identifier.", Type = PlugInPropertyType.Hidden)]
    [ConditionalValueRule("PackageID", PlugInRuleOperator.EqualTo, "", FieldIfTrue = "RequirementsFiles", FieldIfFalse = "PackageID")]
    public string PipWheelName { get; set; }

    #endregion Properties

    protected override ProcessArguments GetCommandLine(API.Actions.IBuildSteppingContext context)
    {
        // Argument order matters: the subcommand comes first, then options, and the positional
        // target is always added last.
        var args = new ProcessArguments();

        // Pip Wheel command
        args.Add("wheel");

        // Add Global arguments
        AddGlobalCommandLineArguments(context, args);

        // Installation options
        if (IgnoreRequiresPython)
            args.Add("--ignore-requires-python");

        // Each installation flag is a bare switch added only when its box is ticked; none takes a
        // value.
        if (RequireHashes)
            args.Add("--require-hashes");

        if (IncludePreRelease)
            args.Add("--pre");

        // Src and WheelDir are used by mode, matching their visibility rules, so only the field
        // shown in the current mode is expanded.
        if (EditableMode)
        {
            var wheelsFolder = context.ExpandStringWithMask(Src, "Source Directory");
            // A blank expansion omits --src entirely. The masked form is passed alongside the real
            // value.
            if (!string.IsNullOrWhiteSpace(wheelsFolder.Value))
                args.AddWithValue("--src", wheelsFolder.Value, QuoteType.QuoteValueWithSpace, maskedValue: wheelsFolder.MaskedValue);

            // -e is added last in this branch because pip reads the next argument as the editable
            // project, which is the package or '.' added below; for example, editable mode with a
            // blank PackageID yields "wheel ... -e .".
            args.Add("-e");
        }
        else
        {
            var wheelsFolder = context.ExpandStringWithMask(WheelDir, "Output Directory");
            // Omitting -w when the expansion is blank leaves the output location to pip's own
            // default.
            if (!string.IsNullOrWhiteSpace(wheelsFolder.Value))
                args.AddWithValue("-w", wheelsFolder.Value, QuoteType.QuoteValueWithSpace, maskedValue: wheelsFolder.MaskedValue);
        }

        // Check if Package is defined
        var packageName = context.ExpandStringWithMask(PackageID, "Package To Install");
        // A non-blank expanded package is the target. In editable mode, or with no requirements
        // list at all, '.' is used so that -e and the working folder still get a target.
        if (!string.IsNullOrWhiteSpace(packageName.Value))
            args.Add(packageName.Value, QuoteType.QuoteValueWithSpace, maskedValue: packageName.MaskedValue);
        else if (EditableMode || RequirementsFiles == null) 
            args.Add(".");
        else
        {
            // With a requirements list but no package, the list decides whether a '.' target is
            // needed.
            foreach (var requirementFile in RequirementsFiles)
            {
                // The first non-blank entry returns at once with no positional target; for example
                // ["", "req.txt"] returns on the second entry, while [""] or an empty list falls
                // through to '.'.
                if (!string.IsNullOrWhiteSpace(requirementFile))
                    return args;
            }

            // Reached only when every requirements entry is blank, so the working folder becomes
            // the target.
            args.Add(".");
        }

        return args;
    }

    /// <summary>
    /// The same mode split as GetCommandLine: a directory is checked only when it is set and used
    /// by the current mode.
    /// </summary>
    public override bool Validate(IExpansionContext context)
    {
        // Validate source folder
        if (EditableMode && !string.IsNullOrWhiteSpace(Src))
            ExpressionUtils.ValidateExpressionPathField(Src, "Source Directory", false, true);
        else if (!EditableMode && !string.IsNullOrWhiteSpace(WheelDir))
            ExpressionUtils.ValidateExpressionPathField(WheelDir, "Wheel Directory", false, true);

        // After the directory checks, the base class's verdict on the shared settings is what gets
        // returned.
        return base.Validate(context);
    }
}
