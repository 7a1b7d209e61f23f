/*
 * Serves as the base for build actions that run the dotnet command-line tool. It holds their
 * shared settings and turns them into property collector definitions, agent requirements and
 * command-line arguments. Around execution, OnBeforeExecute can write the chosen SDK version into
 * global.json in the working directory, backing up any existing file first. OnAfterExecute then
 * deletes the added file or restores the backup, using instance flags that carry what was done
 * between the two calls. While the process runs, HandleProcessOutput scans error-stream lines for
 * failure phrases and clears a success flag, which OnInterpretResult checks before the exit code.
 * AddAdditionalArguments parses user-entered switches into ProcessArguments with a masked form for
 * logs, and hands property switches to AddQuotedProperty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Modules.Builds.PropertyCollectors.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Newtonsoft.Json.Linq;

namespace Continua.Modules.Builds.Actions;

/// <summary>
/// Members marked DataMember are serialized by their Order and name, so renaming them or changing
/// an Order changes how stored actions are read back.
/// </summary>
[DataContract]
public class DotNetActionBase : BuildExecuteAction
{
    /// <summary>
    /// Verbosity levels of the older CLI, with fixed numeric values. MapOldToNewVebository converts
    /// them to MSBuildVerbosity.
    /// </summary>
    public enum DotNetCliVerbosityPre1_0_0
    {
        Debug = 0,
        Verbose = 1,
        /// <summary>
        /// Information has no arm of its own in MapOldToNewVebository, so it falls to the default
        /// arm and maps to MSBuildVerbosity.Normal.
        /// </summary>
        Information = 2,
        Warning = 3,
        Error = 4,
    }

    /// <summary>
    /// Mapping and sorting based on a mapping done here https://github.com/Microsoft/msbuild/blob/3b7cbba9d2cb9fbed80cb09b9f35b47c580f382e/src/Build/Logging/LoggerVerbosity.cs
    /// and version from https://github.com/dotnet/cli/blob/5beb9f03ca81e2a74434d8dabf29f491a823172d/src/dotnet/CommandLine/CommandLineApplication.cs
    /// </summary>
    protected MSBuildVerbosity MapOldToNewVebository(DotNetCliVerbosityPre1_0_0 verbosity) => verbosity switch
    {
        DotNetCliVerbosityPre1_0_0.Debug => MSBuildVerbosity.Diagnostic,
        DotNetCliVerbosityPre1_0_0.Verbose => MSBuildVerbosity.Detailed,
        DotNetCliVerbosityPre1_0_0.Warning => MSBuildVerbosity.Minimal,
        DotNetCliVerbosityPre1_0_0.Error => MSBuildVerbosity.Quiet,
        _ => MSBuildVerbosity.Normal,
    };

    /// <summary>
    /// These defaults match the Default values declared in the plug-in attributes, so a new action
    /// behaves the same as one created through the UI with nothing changed.
    /// </summary>
    public DotNetActionBase()
    {
        LogDotNetOutput = true;
        FailOnErrorOrFailure = true;
        // "Default" makes OnBeforeExecute leave global.json untouched and keeps
        // GetAgentRequirements from adding an SDK requirement.
        SdkVersion = "Default";
    }

    /// <summary>
    /// Matches 1.x runtime namespaces and the Default namespace, ignoring case. For example,
    /// "NetCore.App.1.1.2" and "netcore.app.default" match, while "NetCore.App.2.1.3" does not.
    /// Matching namespaces get a version-specific CLI requirement path; all others share the 2_Plus
    /// CLI path.
    /// </summary>
    private static readonly Regex _regexPreVersion2OrDefault =
        new("^NetCore\\.App\\.(1\\.|Default)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// HandleProcessOutput clears this flag, Initialise resets it to true, and OnInterpretResult
    /// reads it. Once it is false, the result is failure whatever the exit code is.
    /// </summary>
    private bool _success = true;
    /// <summary>
    /// Backing field for PropertyNamespace. It is written only through the normalising setter.
    /// </summary>
    private string _propertyNamespace = "NetCore.App.Default";
    /// <summary>
    /// Each phrase is tested against the start of every error-stream line, ignoring case. For
    /// example, "Compilation failed." matches "compilation failed".
    /// </summary>
    private readonly string[] _errorStartsWithStrings = new[]
    {
        "no executable found",
        "compilation failed",
    };
    /// <summary>
    /// Tested against the end of every error-stream line, ignoring case.
    /// </summary>
    private readonly string[] _errorEndsWithStrings = new[]
    {
        "returned Exit Code 1",
    };

    [PlugInProperty("Collector", "Using", Order = 99, Type = PlugInPropertyType.Selection, UseSmallInputBox = true,
        ValueOptionsGetterType = typeof(VersionedCollectorPropertyValueOptionsGetter),
        Default = "NetCore.App.Default")]
    [DataMember(Order = 99)]
    public override string PropertyNamespace
    {
        get { return _propertyNamespace; }
        set
        {
            // Maps older stored names onto current ones. Null and the exact, case-sensitive
            // "DotNet.Cli.Default" become "NetCore.App.Default". The two pre-release names are
            // compared ignoring case, so "netcore.app.2.1.3-servicing-26724-03" is stored as
            // "NetCore.App.2.1.3". Any other value, including an empty string, is stored as given.
            if ((value == null) || (value.Equals("DotNet.Cli.Default")))
            {
                value = "NetCore.App.Default";
            }
            else if (value.Equals("NetCore.App.1.0.0-rc2-3002702", StringComparison.OrdinalIgnoreCase))
            {
                value = "NetCore.App.1.0.0";
            }
            else if (value.Equals("NetCore.App.2.1.3-servicing-26724-03", StringComparison.OrdinalIgnoreCase))
            {
                value = "NetCore.App.2.1.3";
            }
            _propertyNamespace = value;
        }
    }

    /// <summary>
    /// GetPlatformPropertyString reads this value to append X86 or X64 to property names. It
    /// therefore changes which agent property paths are required and which CLI namespace is
    /// resolved.
    /// </summary>
    [PlugInProperty("Runtime", "DotNet Bitness",
        Description = "The bitness of the DotNet executable.",
        Order = 101, Type = PlugInPropertyType.Selection,
        UseSmallInputBox = true,
        ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
        Default = "Default")]
    [DataMember(Order = 101)]
    public DotNetBitness Bitness { get; set; }

    /// <summary>
    /// "Default" skips global.json handling, and "Custom" takes the version from CustomSdkVersion.
    /// Any other value is written to global.json unchanged and is also added as an agent
    /// requirement.
    /// </summary>
    [PlugInProperty("Runtime", "SDK Version", Order = 102,
        Description = "The SDK version to set in global.json file before running the DotNet executable.",
        Type = PlugInPropertyType.Selection, UseSmallInputBox = true,
        ValueOptionsGetterType = typeof(DotNetReleasePropertyValueOptionsGetter),
        ValueOptionsGetterTagFilter = "sdk",
        Default = "Default")]
    [DataMember(Order = 102)]
    public string SdkVersion { get; set; }

    /// <summary>
    /// Only shown and required when SdkVersion is "Custom". OnBeforeExecute trims it before writing
    /// it to global.json.
    /// </summary>
    [PlugInProperty("Runtime", "Custom SDK Version", Type = PlugInPropertyType.Text, Order = 104,
        Expandable = true, PlaceHolderText = "3.0.100-preview3-010431", IsRequired = true,
        DependencyFieldName = nameof(SdkVersion), DependencyValue = "Custom")]
    [VisibilityRule(nameof(SdkVersion), PlugInRuleOperator.EqualTo, "Custom")]
    [DataMember(Order = 104)]
    public string CustomSdkVersion { get; set; }

    /// <summary>
    /// When false, HandleProcessOutput drops standard-output text without logging it, but the error
    /// stream is still scanned and logged.
    /// </summary>
    [PlugInProperty("Options", "Log standard output", Order = 40, Type = PlugInPropertyType.Boolean, Default = "True",
        Group = "Options")]
    [DataMember(Order = 40)]
    public bool LogDotNetOutput { get; set; }

    [PlugInProperty("Options", "Verbosity", Order = 51,
        Description = "The verbosity of logging to use. [--verbosity]",
        Validation = PluginValidationType.Required,
        Type = PlugInPropertyType.Selection, UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Normal", Group = "Options")]
    [VisibilityRule(nameof(LogDotNetOutput), PlugInRuleOperator.EqualTo, "true")]
    [DataMember(Order = 51)]
    public virtual MSBuildVerbosity LoggingVerbosity { get; set; }

    /// <summary>
    /// Not exposed as a plug-in property here. When it is false, OnInterpretResult treats exit code
    /// 1 as success, but every other non-zero code still fails.
    /// </summary>
    public virtual bool FailOnErrorOrFailure { get; set; }

    /// <summary>
    /// Resets the failure flag so that error text seen in an earlier run of the same instance does
    /// not fail the next one.
    /// </summary>
    public override void Initialise()
    {
        _success = true;
    }

    /// <summary>
    /// Lazily yields one collector definition for each distinct runtime version, then one for each
    /// distinct SDK version, both from DotNetReleaseVersionReader. The IDs have to stay the same
    /// between calls so that existing collectors keep matching.
    /// </summary>
    public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
    {
        // added version ref: https://docs.microsoft.com/en-au/dotnet/core/versions/product-history-info
        // and better details: https://github.com/dotnet/core/blob/main/release-notes/releases-index.json
        IEnumerable<string> versions = DotNetReleaseVersionReader.GetVersions(DotNetReleaseVersionReader.VersionType.runtime)
            .Distinct();
        foreach (string version in versions)
        {
            var collectorPlugIn = new DotNetCoreRuntimePlugIn { Version = version };
            var collectorRunOn = PropertyCollectorRunOn.Agent;
            // A version listed in the fixed ID mapping uses that GUID. Any other version gets a
            // GUID built from the string "Agent.<package namespace>".
            var idString = DotNetCoreAppVersionPropCollectorIdMapping.GetID(version); // get fixed mappings to keep backwards compatability
            Guid id = idString is not null
                ? new Guid(idString)
                : GuidUtilities.StringToGUID($"{collectorRunOn}.{collectorPlugIn.PackageNamespace}");
            yield return new PropertyCollectorDefinition(id, collectorPlugIn.PackageNamespace,
                "Default collector for .Net Core Runtime",
                collectorPlugIn, collectorRunOn, null, false);
        }

        IEnumerable<string> sdkVersions = DotNetReleaseVersionReader.GetVersions(DotNetReleaseVersionReader.VersionType.sdk)
            .Distinct();
        foreach (string version in sdkVersions)
        {
            var collectorPlugIn = new DotNetCoreSdkPlugIn { Version = version };
            var collectorRunOn = PropertyCollectorRunOn.Agent;
            // For the SDK version "Default", a fixed string is passed to StringToGUID. Every other
            // SDK version uses the same "Agent.<package namespace>" form as the runtime
            // collectors.
            var id = GuidUtilities.StringToGUID(version == "Default"
                ? "e2ebc7c9-dcaa-43a9-8d46-80a05febb080" // a guid for the .Net Core SDK default package namespace only
                : $"{collectorRunOn}.{collectorPlugIn.PackageNamespace}"); // to retain compatible ids
            yield return new PropertyCollectorDefinition(id, collectorPlugIn.PackageNamespace,
                "Default collector for .Net Core SDKs",
                collectorPlugIn, collectorRunOn, null, false);
        }
    }

    /// <summary>
    /// Matches "NetCore.App" on its own or followed by a dot. So "NetCore.App.3.1.0" matches, but
    /// "NetCore.AppHost" does not.
    /// </summary>
    public override string PropertyCollectorPattern => "^NetCore\\.App(?:\\.|$)";

    /// <summary>
    /// The Project or Solution to use in the specified format. When specifying a solution, <see cref="DotNetActionBase.Project"/> must be used.
    /// </summary>
    /// <remarks>If no project is specified, a project in the current working directory will be used. If there are multiple projects or solutions in the same directory, there will be an error.</remarks>
    [PlugInProperty("Settings", "Project/Solution Path", Order = 2,
        Validation = PluginValidationType.Required,
        Type = PlugInPropertyType.Text, UseFileSpecs = true, FileSpecs = @".*proj|slnx?", IsRequired = false, Expandable = true,
        Description = "Path to project file, solution file or folder. If a folder is specified, it will be searched for a file that has a file extension that ends in 'proj' or,  is 'sln' or 'slnx'. Defaults to the workspace folder.",
        PlaceHolderText = "$Workspace$\\project.csproj")]
    [DataMember(Order = 2)]
    public virtual string Project { get; set; }

    /// <summary>
    /// When this is blank, GetWorkingDirectory falls back to the folder of the project or solution.
    /// </summary>
    [PlugInProperty("Settings", "Working Folder", Order = 3, IsRequired = false,
        Type = PlugInPropertyType.Text, Expandable = true,
        Description = "Optional working folder for running the executable. Defaults to the project folder.",
        PlaceHolderText = "$Workspace$")]
    [DataMember(Order = 3)]
    public virtual string WorkingFolder { get; set; }

    /// <summary>
    /// Each entry is one switch, and AddAdditionalArguments parses it. An entry must start with
    /// "/", "-" or "--", or it is skipped with a warning.
    /// </summary>
    [PlugInProperty("Settings", "Additional Arguments", Order = 20,
        Size = 12, Type = PlugInPropertyType.Memo,
        MaxLength = 10240, Group = "Additional Arguments", Expandable = true,
        Description = "Use this to specify additional command line arguments and properties. Note that these will placed at the end of the command line and will override any other matching settings.",
        PlaceHolderText = "-filelogger\n-p:property_name=property_value")]
    [DataMember(Order = 20)]
    public virtual string[] AdditionalArguments { get; set; }

    /// <summary>
    /// A non-blank WorkingFolder always wins. Otherwise the expanded Project path is anchored to
    /// the workspace: for a file, its directory is used, and for a folder, the folder itself. For
    /// example, "$Workspace$\src\app.csproj" resolves to the workspace's src folder. If expansion
    /// throws, a warning is logged and the method falls through to expanding and anchoring
    /// WorkingFolder. OnBeforeExecute and OnAfterExecute both call this method, so they find the
    /// same global.json.
    /// </summary>
    protected override string GetWorkingDirectory(IBuildSteppingContext context)
    {
        string workingDir = null;
        if (string.IsNullOrWhiteSpace(WorkingFolder) && !string.IsNullOrWhiteSpace(Project))
        {
            try
            {
                string projectPath = context.ExpandSafeString(Project, "Project/Solution Path").Trim();
                projectPath = context.AnchorPathToWorkspace(projectPath);
                workingDir = PathUtilities.IsFile(projectPath)
                    ? PathUtilities.GetDirectoryName(projectPath)
                    : projectPath;
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning,
                    $@"An error occurred while expanding the Project/Solution Path '{Project}': {ex.Message}. Running in working folder", true));
            }
        }
        if (string.IsNullOrWhiteSpace(workingDir))
        {
            var workingFolder = context.ExpandSafeString(WorkingFolder, "Working Folder");
            workingDir = context.AnchorPathToWorkspace(workingFolder);
        }
        return workingDir;
    }

    /// <summary>
    /// Standard output is discarded when logging is off, but error-stream text is always examined.
    /// Non-blank text is trimmed, split on '\n', and checked line by line. Any matching phrase
    /// clears _success, and the trimmed text is what is passed on to the base handler.
    /// </summary>
    protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
    {
        if (!LogDotNetOutput && !isErrorStream)
            return null;

        if (!string.IsNullOrWhiteSpace(processOutput))
        {
            processOutput = processOutput.Trim();
            var lines = processOutput.Split('\n');
            if (isErrorStream)
            {
                if (_errorStartsWithStrings.Any(s => lines.Any(l => l.StartsWith(s, StringComparison.OrdinalIgnoreCase))))
                {
                    _success = false;
                }

                // Both checks run independently, so a line that matches either list is enough to
                // mark the run as failed.
                if (_errorEndsWithStrings.Any(s => lines.Any(l => l.EndsWith(s, StringComparison.OrdinalIgnoreCase))))
                {
                    _success = false;
                }
            }
        }
        return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
    }

    /// <summary>
    /// The checks run in a fixed order: a detected failure or a build-failed message returns false
    /// first. Not waiting for completion then returns true whatever the exit code is. After that, 0
    /// succeeds, and 1 succeeds only when FailOnErrorOrFailure is false. For example, exit code 1
    /// with FailOnErrorOrFailure false succeeds, while exit code 2 always fails.
    /// </summary>
    protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string output)
    {
        context.Log.Debug("Interpreting result", "Wait for completion = {0}, Exit code = {1}, Build failed message = {2}, Success = {3}", WaitForCompletion, exitCode, context.BuildFailedMessage, _success);
        if (!_success || context.BuildFailedMessage != null)
            return false;
        if (!WaitForCompletion)
            return true;
        if (exitCode == 0)
            return true;
        if (exitCode == 1 && !FailOnErrorOrFailure)
            return true;
        return false;
    }

    /// <summary>
    /// Blank entries are dropped, and the remaining ones are expanded together with masked copies
    /// so that secrets stay hidden in logs. Each expanded entry is then split into a prefix, a name
    /// and an optional value before being added to args.
    /// </summary>
    protected void AddAdditionalArguments(IBuildSteppingContext context, ProcessArguments args)
    {
        if (AdditionalArguments == null) return;

        var values = AdditionalArguments.Where(a => !string.IsNullOrWhiteSpace(a));
        if (!values.Any()) { return; }

        var expandedValues = context.ExpandStringsWithMask(values.ToArray(), "Additional Arguments");

        foreach (var arg in expandedValues)
        {
            if (string.IsNullOrWhiteSpace(arg.Value)) continue;
            var argValue = arg.Value.Trim();
            var argMaskedValue = arg.MaskedValue.Trim();
            string prefix;
            string argName;
            // The prefix is taken from the raw text: "/x" gives "/", "--x" gives "--" and "-x"
            // gives "-". The name keeps everything after the prefix.
            if (argValue.StartsWith("/"))
            {
                prefix = "/";
                argName = argValue.Substring(1);
            }
            else if (argValue.StartsWith("-"))
            {
                argName = argValue.Substring(1);
                if (argName.StartsWith("-"))
                {
                    argName = argName.Substring(1);
                    prefix = "--";
                }
                else
                {
                    prefix = "-";
                }
            }
            else
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning,
                    $"Unable to add Additional Argument '{argMaskedValue}'. Invalid format.", true));
                continue;
            }

            // Determine the splitter
            var firstColonIndex = argName.IndexOf(":");
            var firstSpaceIndex = argName.IndexOf(" ");
            // A colon is the splitter only if it is not the first character and comes before any
            // space. For example, "p:Configuration=Release" splits on the colon, "framework
            // net8.0" splits on the space, and "x a:b" splits on the space because the space comes
            // first.
            var useColon = firstColonIndex > 0 && (firstSpaceIndex < 0 || firstColonIndex < firstSpaceIndex);
            var splitter = useColon ? ":" : " ";

            // Add argument
            var propertyName = argName.SplitOnFirstMatch(splitter, out var propertyValue);
            // An entry whose name is blank after splitting is rejected with a warning and is not
            // added.
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning,
                    $"Unable to add Additional Argument '{argMaskedValue}'. Invalid format - empty argument name.", true));
                continue; // Don't add it
            }
            // A slash-prefixed switch must carry its value after a colon. "/p Release" is
            // rejected, while "/verbosity:m" is accepted.
            if (!useColon && prefix == "/" && !string.IsNullOrWhiteSpace(propertyValue))
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning,
                    $"Unable to add Additional Argument '{argMaskedValue}'. Invalid format - incorrect argument format.", true));
                continue; // Don't add it
            }

            propertyName = propertyName.Trim();
            var argumentName = prefix + propertyName;
            // A switch without a value is added unquoted as prefix plus name, and the whole masked
            // entry is used as its log text.
            if (string.IsNullOrWhiteSpace(propertyValue))
            {
                // No colon/space, just add the arg
                args.Add(argumentName, QuoteType.None, maskedValue: argMaskedValue);
            }
            else
            {
                propertyValue = propertyValue.Trim();
                bool isQuotedProperty = false;
                // Only colon-form -p, -property, -rp and -restoreProperty values go through
                // AddQuotedProperty, which handles several name=value pairs joined by semicolons.
                if (useColon)
                {
                    if (propertyName.Equals("p", StringComparison.OrdinalIgnoreCase)
                        || propertyName.Equals("property", StringComparison.OrdinalIgnoreCase))
                    {
                        isQuotedProperty = true;
                    }

                    if (propertyName.Equals("rp", StringComparison.OrdinalIgnoreCase)
                        || propertyName.Equals("restoreProperty", StringComparison.OrdinalIgnoreCase))
                    {
                        isQuotedProperty = true;
                    }
                }

                // The masked value is taken from the masked entry after the same splitter. The log
                // line then shows masked secrets in place of the expanded ones.
                var pvMask = argMaskedValue.GetRestAfterFirst(splitter);
                if (!string.IsNullOrEmpty(pvMask))
                {
                    pvMask = pvMask.Trim();
                }

                if (isQuotedProperty)
                {
                    AddQuotedProperty(args, argumentName, propertyValue, pvMask);
                }
                else
                {
                    // Add standard argument
                    args.AddWithValue(argumentName, propertyValue,
                        splitter, QuoteType.Double,
                        maskedValue: pvMask);
                }
            }
        }
    }

    /// <summary>
    /// Builds a single property switch from semicolon-separated name=value pairs in three passes.
    /// The first pass reads the real pairs, and the second reads the masked pairs. The third writes
    /// the command-line text and the visible text, quoting values through AutoQuoteArgument. For
    /// example, "Configuration=Release;OutDir=C:\My Out" becomes
    /// Configuration=Release;OutDir="C:\My Out". If a segment without '=' comes before any named
    /// pair, that segment alone is added with the whole masked text, and the method returns.
    /// </summary>
    private static void AddQuotedProperty(ProcessArguments args, string prefixedArgmentName, string argumentValue, string argumentMaskedValue)
    {
        var defaultValue = string.Empty;
        var visibleValue = string.Empty;

        var values = argumentValue.SplitWithQuotes(new[] { ';' });
        OrderedDictionary orderedPropValue = new OrderedDictionary();
        string lastPropName = string.Empty;
        foreach (var value in values)
        {
            var pSecret = value.SplitOnFirstMatch("=", out var pValue);
            pSecret = pSecret.Trim();
            if (string.IsNullOrEmpty(pValue) && !value.Contains("="))
            {
                // no = found
                if (string.IsNullOrWhiteSpace(lastPropName) || !orderedPropValue.Contains(lastPropName))
                {
                    args.AddWithValue(prefixedArgmentName, value, QuoteType.None, maskedValue: argumentMaskedValue);
                    return;
                }
                // A segment without '=' belongs to the previous property. The semicolon removed by
                // SplitWithQuotes is put back, so "DefineConstants=A;B" keeps the value "A;B".
                orderedPropValue[lastPropName] = orderedPropValue[lastPropName]?.ToString() + ";" + pSecret;
            }
            else
            {
                // A repeated name overwrites the earlier value but keeps its first position in the
                // OrderedDictionary. So "A=1;B=2;A=3" yields A=3 then B=2.
                orderedPropValue[pSecret] = pValue.Trim();
                lastPropName = pSecret;
            }
        }

        var orderedMaskedPropValue = new OrderedDictionary();
        var maskedValues = argumentMaskedValue.SplitWithQuotes(new[] { ';' });
        string lastMaskedPropName = string.Empty;
        int index = 0;
        foreach (var value in maskedValues)
        {
            var pVisible = value.SplitOnFirstMatch("=", out var pValue);
            pVisible = pVisible.Trim();
            if (string.IsNullOrEmpty(pValue) && !value.Contains("="))
            {
                // no = found
                if (string.IsNullOrWhiteSpace(lastPropName) || !orderedPropValue.Contains(lastPropName))
                {
                    if (orderedPropValue.Count > index)
                    {
                        // use it as the secrete for the value
                        pValue = pVisible;
                        pVisible = orderedPropValue.Cast<DictionaryEntry>().ElementAt(index).Key.ToString();
                        if (orderedMaskedPropValue.Contains(pVisible))
                        {
                            orderedMaskedPropValue[pVisible] = orderedMaskedPropValue[pVisible]?.ToString() + ";" + pValue;
                        }
                        else
                        {
                            orderedMaskedPropValue.Add(pVisible, pValue);
                        }
                        lastMaskedPropName = pVisible;
                    }
                }
                else
                {
                    if (orderedMaskedPropValue.Contains(lastMaskedPropName))
                    {
                        orderedMaskedPropValue[lastMaskedPropName] = orderedMaskedPropValue[lastMaskedPropName]?.ToString() + ";" + pVisible;
                    }
                    else
                    {
                        orderedMaskedPropValue.Add(lastMaskedPropName, pVisible);
                    }
                }

            }
            else
            {
                // A masked pair is stored under its visible name. The third pass then matches it
                // to the real property by that name.
                orderedMaskedPropValue[pVisible] = pValue.Trim();
                lastMaskedPropName = pVisible;
            }
        }

        var orderedPropValueEnum = orderedPropValue.Cast<DictionaryEntry>();
        var orderedMaskedPropValueEnum = orderedMaskedPropValue.Cast<DictionaryEntry>();
        index = 0;
        for (; index < orderedPropValue.Count; index++)
        {
            var propValuePair = orderedPropValueEnum.ElementAt(index);
            var propName = propValuePair.Key.ToString()?.Trim();
            var propValue = propValuePair.Value.ToString()?.Trim();

            var propNameToShow = propName;
            var propMaskValue = string.Empty;

            // find the ciritcial matching part
            if (orderedMaskedPropValue.Contains(propName))
            {
                propMaskValue = orderedMaskedPropValue[propName].ToString();
            }
            else
            {
                DictionaryEntry? mvPropDic = null;
                if (orderedMaskedPropValue.Count > index)
                {
                    mvPropDic = orderedMaskedPropValueEnum.ElementAt(index);
                }
                if (mvPropDic.HasValue)
                {
                    propMaskValue = mvPropDic.Value.Value.ToString();
                    propNameToShow = mvPropDic.Value.Key.ToString();
                }
                else
                {
                    propNameToShow = propName;
                }
            }

            // The command-line text always uses the real name and the real value, quoted by
            // AutoQuoteArgument when needed.
            var dValue = AutoQuoteArgument(propValue);
            if (defaultValue != string.Empty)
            {
                defaultValue += ";";
            }
            defaultValue += $"{propName}={dValue}";

            var propNameLower = propName.ToLower();
            // Names containing "password" or "apikey", in any case, are fully hidden in the
            // visible text whatever their masked value is. For example, "ApiKey=abc" is shown as
            // ApiKey=**********.
            if (propNameLower.Contains("password") || propNameLower.Contains("apikey"))
            {
                if (visibleValue != string.Empty)
                {
                    visibleValue += ";";
                }
                visibleValue += $"{propNameToShow}=**********";
            }
            else if (!string.IsNullOrEmpty(propNameToShow) && !string.IsNullOrEmpty(propMaskValue))
            {
                if (visibleValue != string.Empty)
                {
                    visibleValue += ";";
                }
                var mvValue = AutoQuoteArgument(propMaskValue);
                visibleValue += $"{propNameToShow}={mvValue}";
            }
            else if (!string.IsNullOrEmpty(propMaskValue))
            {
                if (visibleValue != string.Empty)
                {
                    visibleValue += ";";
                }
                var mvValue = AutoQuoteArgument(propMaskValue);
                visibleValue += mvValue;
            }
        }


        // Joined with ':' and no outer quotes, because each value inside has already been quoted
        // on its own where needed.
        args.AddWithValue(prefixedArgmentName, defaultValue, ":", QuoteType.None, maskedValue: visibleValue);
    }

    /// <summary>
    /// Blank values are returned as they are, and values without spaces stay unquoted. Values
    /// already wrapped in quotes are unwrapped and quoted again, and values containing spaces are
    /// quoted. For example, "Release" stays Release, while C:\My Out\ becomes "C:\My Out\\".
    /// </summary>
    private static string AutoQuoteArgument(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }
        value = value.Trim();
        if (value.StartsWith("\"") && value.EndsWith("\""))
        {
            value = value.Substring(1, value.Length - 2);
        }
        else if (!value.Contains(" "))
        {
            return value;
        }
        // A single trailing backslash is doubled so that the closing quote is not read as an
        // escaped quote by Windows command-line parsing. A value already ending in two backslashes
        // is left alone.
        if (value.EndsWith("\\") && !value.EndsWith("\\\\"))
        {
            value += "\\";
        }
        value = "\"" + value + "\"";
        return value;
    }

    /// <summary>
    /// These flags carry state within one instance from OnBeforeExecute to OnAfterExecute. The two
    /// group flags keep each Begin log group paired with exactly one End.
    /// </summary>
    private bool _sdkVersionGroupOpened = false;
    /// <summary>
    /// Set only when global.json did not exist before and was written, which tells OnAfterExecute
    /// to delete it.
    /// </summary>
    private bool _globalJsonFileAdded = false;
    /// <summary>
    /// Set only after the backup copy succeeds, so OnAfterExecute restores only a backup that this
    /// instance made.
    /// </summary>
    private bool _globalJsonBackedUp = false;
    private bool _cleanupGroupOpened = false;

    /// <summary>
    /// Opened lazily, right before the first message, so the group appears only when there is
    /// something to log in it. A repeated call does nothing.
    /// </summary>
    private void OpenSDKVersionGroup(IBuildSteppingContext context)
    {
        if (_sdkVersionGroupOpened)
            return;
        context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Set SDK Version"));
        _sdkVersionGroupOpened = true;
    }

    private void CloseSDKVersionGroup(IBuildSteppingContext context)
    {
        if (!_sdkVersionGroupOpened)
            return;
        context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Set SDK Version"));
        _sdkVersionGroupOpened = false;
    }

    /// <summary>
    /// The base check runs first. Nothing is changed when SdkVersion is "Default" or no working
    /// directory resolves. Otherwise global.json is read, or a template is used when the file is
    /// missing or blank. The sdk.version value is then set, any existing file is backed up, and the
    /// new text is written. Any read, parse, backup or write error logs an error and returns false.
    /// </summary>
    protected override bool OnBeforeExecute(IBuildSteppingContext context)
    {
        bool success = base.OnBeforeExecute(context);
        if (!success) return success;

        if (SdkVersion == "Default")
            return success;

        string workingDirectory = GetWorkingDirectory(context);
        if (string.IsNullOrWhiteSpace(workingDirectory))
            return success;

        try
        {
            // "Custom" reads the trimmed CustomSdkVersion, and every other value is used as the
            // version string directly.
            string sdkVersion = SdkVersion == "Custom" ? CustomSdkVersion?.Trim() : SdkVersion;
            string globalJsonFile = PathUtilities.Combine(workingDirectory, "global.json");
            string globalJsonBackupFile = PathUtilities.Combine(workingDirectory, "global.json.ci_bak");
            // Starting text for a missing or blank file. Its placeholder "0" is replaced by the
            // chosen version in the parsing step below.
            string newJsonFileText = "{\"sdk\": {\"version\": \"0\"}}";
            string jsonFileText = null;
            bool originalGJsonFileExists = Alphaleonis.Win32.Filesystem.File.Exists(globalJsonFile);
            if (originalGJsonFileExists)
            {
                try
                {
                    jsonFileText = Alphaleonis.Win32.Filesystem.File.ReadAllText(globalJsonFile);
                }
                catch (Exception ex)
                {
                    OpenSDKVersionGroup(context);
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while reading the file \"{globalJsonFile}\" to update the sdk version: {ex.Message}"));
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(jsonFileText))
                jsonFileText = newJsonFileText;
            try
            {
                // update the version
                var json = Newtonsoft.Json.Linq.JObject.Parse(jsonFileText);
                // A missing sdk section is added. The rest of the file's content is kept and
                // rewritten with indentation.
                var token = json["sdk"];
                if (token == null)
                {
                    // add sdk element
                    json["sdk"] = new Newtonsoft.Json.Linq.JObject(new Newtonsoft.Json.Linq.JProperty("version", sdkVersion));

                }
                else
                {
                    var sdkVersionToken = token["version"]?.Value<string>();
                    // exists, check if need to update
                    if (sdkVersionToken == sdkVersion)
                        return true; // version matches already
                    token["version"] = sdkVersion;
                }
                jsonFileText = json.ToString(Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                OpenSDKVersionGroup(context);
                context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while parsing and updating the content of the file \"{globalJsonFile}\" with the sdk version: {ex.Message}"));
                return false;
            }

            OpenSDKVersionGroup(context);
            if (originalGJsonFileExists)
            {
                // backup the original file
                try
                {
                    context.SendLogMessage(new Message(MessageStatusType.Information,
                        $"Backing up the existing \"global.json\" file before updating the sdk version to \"{sdkVersion}\"."));
                    // The backup is made before writing so that OnAfterExecute can put the
                    // original back. An older backup file with the same name is overwritten.
                    Alphaleonis.Win32.Filesystem.File.Copy(globalJsonFile, globalJsonBackupFile, overwrite: true);
                    _globalJsonBackedUp = true;
                }
                catch (Exception ex)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error,
                        $"An error occurred while backing up the existing '{globalJsonFile}' file before updating the sdk version: {ex.Message}"));
                    return false;
                }
            }

            try
            {
                context.SendLogMessage(new Message(MessageStatusType.Information,
                    $"Writing the sdk version \"{sdkVersion}\" to the file \"{globalJsonFile}\"."));
                Alphaleonis.Win32.Filesystem.File.WriteAllText(globalJsonFile, jsonFileText);
                // The file counts as added only when it did not exist before, so OnAfterExecute
                // deletes it instead of restoring it.
                _globalJsonFileAdded = !originalGJsonFileExists;
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error,
                    $"An error occurred while writing the sdk version to the file \"{globalJsonFile}\": {ex.Message}"));
                return false;
            }
        }
        finally
        {
            // Runs on every path, including the early returns, so an opened log group is always
            // closed.
            CloseSDKVersionGroup(context);
        }

        return base.OnBeforeExecute(context);
    }

    /// <summary>
    /// Opened lazily like the SDK version group, so a Cleanup group appears only when cleanup has
    /// something to report.
    /// </summary>
    private void OpenCleanupGroup(IBuildSteppingContext context)
    {
        if (_cleanupGroupOpened)
            return;
        context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Cleanup"));
        _cleanupGroupOpened = true;
    }

    private void CloseCleanupGroup(IBuildSteppingContext context)
    {
        if (!_cleanupGroupOpened)
            return;
        context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Cleanup"));
        _cleanupGroupOpened = false;
    }


    /// <summary>
    /// The working directory is worked out again here, so Project and WorkingFolder must still
    /// resolve to the same place as before execution. An added global.json is deleted; otherwise a
    /// backup made by this instance is restored and removed. Errors are only logged as warnings,
    /// and the base result is always returned.
    /// </summary>
    protected override bool OnAfterExecute(IBuildSteppingContext context)
    {
        string workingDirectory = GetWorkingDirectory(context);
        if (string.IsNullOrWhiteSpace(workingDirectory))
            return base.OnAfterExecute(context);

        string globalJsonFile = PathUtilities.Combine(workingDirectory, "global.json");
        if (_globalJsonFileAdded)
        {
            OpenCleanupGroup(context);
            if (Alphaleonis.Win32.Filesystem.File.Exists(globalJsonFile))
            {
                // Delete temporary file
                try
                {
                    context.SendLogMessage(new Message(MessageStatusType.Information, $"Deleting temporary file \"{globalJsonFile}\".", true));
                    Alphaleonis.Win32.Filesystem.File.Delete(globalJsonFile);
                }
                catch (Exception ex)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning, $"An error occurred while deleting temporary file \"{globalJsonFile}\": {ex.Message}"));
                }
            }
        }
        else
        {
            // A global.json.ci_bak created by this run is restored over global.json. The backup
            // file is then deleted.
            string globalJsonFileBackup = PathUtilities.Combine(workingDirectory, "global.json.ci_bak");
            try
            {
                if (_globalJsonBackedUp && Alphaleonis.Win32.Filesystem.File.Exists(globalJsonFileBackup))
                {
                    OpenCleanupGroup(context);
                    context.SendLogMessage(new Message(MessageStatusType.Information,
                        $"Restoring the original file \"{globalJsonFile}\" from backup."));
                    Alphaleonis.Win32.Filesystem.File.Copy(globalJsonFileBackup, globalJsonFile, overwrite: true);
                    Alphaleonis.Win32.Filesystem.File.Delete(globalJsonFileBackup);
                    _globalJsonBackedUp = false;
                }
            }
            catch (Exception ex)
            {
                OpenCleanupGroup(context);
                context.SendLogMessage(new Message(MessageStatusType.Warning, $"An error occurred while restoring back up of the file \"{globalJsonFile}\" from \"{globalJsonFileBackup}\": {ex.Message}"));
            }
        }

        CloseCleanupGroup(context);
        return base.OnAfterExecute(context);
    }

    /// <summary>
    /// If the namespace is blank, it falls back to the namespace of the last definition
    /// GetDefaultCollectors yields. When there is none, one descriptive requirement string is
    /// yielded instead. For example, "NetCore.App.6.0.0" with X64 bitness yields
    /// "NetCore.App.6.0.0.PathX64" and "NetCore.App.2_Plus.CLI.PathX64". "NetCore.App.1.1.0" with
    /// default bitness yields "NetCore.App.1.1.0.Path" and "NetCore.App.1.1.0.CLI.Path".
    /// </summary>
    public override IEnumerable<string> GetAgentRequirements()
    {
        var propertyNamespace = PropertyNamespace;
        if (string.IsNullOrWhiteSpace(propertyNamespace))
        {
            var defaultCollector = GetDefaultCollectors().LastOrDefault();
            if (defaultCollector == null)
            {
                yield return $"'Using property is empty for action with name {SafeExpandedName()}'";
                yield break;
            }
            propertyNamespace = defaultCollector.Namespace;
        }

        var path = GetPlatformPropertyString("Path");
        // A "Custom" namespace adds no runtime or CLI requirement.
        if (!string.Equals("Custom", propertyNamespace))
        {
            // Add the collector
            yield return $"{propertyNamespace}.{path}";
            // Also add generic version that will be satisifed by the fixed version support system
            if (_regexPreVersion2OrDefault.IsMatch(propertyNamespace))
            {
                yield return $"{propertyNamespace}.CLI.{path}";
            }
            else
            {
                yield return "NetCore.App.2_Plus.CLI." + path;
            }
        }

        // Only a listed SDK version is required on the agent. For example, "8.0.100" with default
        // bitness yields "DotNetCore.SDK.8.0.100.Path". Custom versions are not checked.
        if (!string.Equals("Custom", SdkVersion) && !string.Equals("Default", SdkVersion))
        {
            yield return $"DotNetCore.SDK.{SdkVersion}.{path}";
        }
    }

    /// <summary>
    /// Gets the expected property namespace. This is normally [<see cref="PropertyNamespace"/>].Cli.[Path]. For newer versions this is NetCore.App.2.Plus.CLI.[Path]
    /// </summary>
    protected override string FullPropertyNamespace
    {
        // Uses the same regex and path as GetAgentRequirements, so the namespace resolved here
        // matches the CLI requirement already placed on the agent.
        get
        {
            // Ideally this would use the <see cref="DotNetCliPlugIn"/> for the path, but we cannot instantiate here as it requires the version in the constructor
            // Ideally this would use File.Exists("dotnet.exe"), but we cannot use this as we do not know the right path yet. Instead will use the configured agent bitness
            var path = GetPlatformPropertyString("Path");
            // Check if this is an old network version, then return the specific path, or go generic instead
            if (_regexPreVersion2OrDefault.IsMatch(PropertyNamespace))
            {
                return PropertyNamespace + ".CLI." + path;
            }
            return "NetCore.App.2_Plus.CLI." + path;
        }
    }

    /// <summary>
    /// Subclasses can return false to skip validating the project path when their UI hides that
    /// field.
    /// </summary>
    public virtual bool ProjectPathIsVisible()
    {
        return true;
    }

    /// <summary>
    /// Only non-blank path fields are checked as expression paths, and then the base validation
    /// decides the result.
    /// </summary>
    public override bool Validate(IExpansionContext context)
    {
        // Validate project path
        if (!string.IsNullOrWhiteSpace(Project)
            && ProjectPathIsVisible())
        {
            ExpressionUtils.ValidateExpressionPathField(Project, "Project/Solution Path", false, true);
        }
        // Validate working folder
        if (!string.IsNullOrWhiteSpace(WorkingFolder))
        {
            ExpressionUtils.ValidateExpressionPathField(WorkingFolder, "Working Folder", false, true);
        }

        return base.Validate(context);
    }

    /// <summary>
    /// Appends the bitness suffix. With X64, "Path" becomes "PathX64"; with the default bitness it
    /// stays "Path".
    /// </summary>
    protected string GetPlatformPropertyString(string propertyName)
    {
        // Determine which platform to use
        var prefix = Bitness switch
        {
            DotNetBitness.X86 => propertyName + "X86",
            DotNetBitness.X64 => propertyName + "X64",
            _ => propertyName
        };
        return prefix;
    }

    /// <summary>
    /// Turns off the console logger and attaches ParallelLogger from a DLL expected beside the
    /// assembly that contains MSBuildAction. The path is quoted in case it contains spaces.
    /// </summary>
    protected void AddLoggerArgument(ProcessArguments args)
    {
        var loggerPath = Alphaleonis.Win32.Filesystem.Path.Combine(Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(Assembly.GetAssembly(typeof(MSBuildAction)).Location), "Continua.Modules.Builds.MSBuild.v40.dll");
        args.Add("-noconsolelogger");
        args.Add($"-l:ParallelLogger,\"{loggerPath}\"");
    }

    /// <summary>
    /// Default or empty namespaces count as at least any version. Otherwise the "NetCore.App."
    /// prefix length is cut off and the text up to the first dot is parsed as the major version.
    /// For example, "NetCore.App.6.0.0" checked against 5 gives true, and "NetCore.App.3.1.0" gives
    /// false. An unparsable part gives true, and an empty remainder gives false.
    /// </summary>
    protected bool DotNetMajorVersionIsLeast(int versionNumber)
    {
        // A null property namespace is used internally for default resolving
        if (string.IsNullOrEmpty(PropertyNamespace) || PropertyNamespace == "NetCore.App.Default")
        {
            return true;
        }

        var remainder = PropertyNamespace.SafeSubstring("NetCore.App.".Length);
        if (string.IsNullOrEmpty(remainder)) return false;
        var dotIndex = remainder.IndexOf('.');
        var numPart = dotIndex > 0 ? remainder.Substring(0, dotIndex) : remainder;
        if (!int.TryParse(numPart, out int major))
        {
            return true; // Assume a future valid version exists
        }
        return major >= versionNumber;
    }
}
