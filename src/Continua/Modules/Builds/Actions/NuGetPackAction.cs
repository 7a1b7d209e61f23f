/*
 * Builds the command line, working directory and validation for a "nuget pack" build step from
 * settings entered on a plug-in form. GetCommandLine adds the pack command, the anchored project
 * or nuspec path and the arguments from AddGlobalCommandLineArguments, then switches and valued
 * options, several gated by CheckVersionGreaterThanOrEqualTo, and ends with AddProperties.
 * AddProperties merges the Properties lines and the Configuration setting into one -Properties
 * value. Each expanded value carries a masked counterpart that is passed along with it. Validate
 * requires File and OutputDirectory and checks path expressions before handing over to the base
 * class.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using System;
using System.Runtime.Serialization;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Only members marked DataMember are part of the data contract, so ExcludePatterns below is
    /// left out of it.
    /// </summary>
    [DataContract]
    [PlugIn("Package Managers", "NuGet Pack", DefaultInstanceName = "NuGet Pack [${File}]", HelpUrlKey = "NuGetPackActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Build", 1)]
    [PlugInGroupOrder("Properties", 2)]
    [PlugInGroupOrder("Filtering", 3)]
    [PlugInGroupOrder("Settings", 4)]
    [PlugInGroupOrder("Options", 5)]
    [PlugInGroupOrder("Environment", 6)]
    public class NuGetPackAction : NuGetActionBase
    {
        /// <summary>
        /// Backing store for Exclude. While it is null, the Exclude getter falls back to splitting
        /// ExcludePatterns.
        /// </summary>
        private string[] _exclude;

        /// <summary>
        /// Required by Validate. Both GetCommandLine and GetWorkingDirectory expand it and anchor
        /// it to the workspace, so a relative path resolves against the workspace.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Project/NuSpec File", Order = 1, IsRequired = true, Type = PlugInPropertyType.Text,
            Expandable = true, Description = "The path to the project or NuSpec file.", PlaceHolderText = "$Source.YourRepo$\\nuget\\myproj.nuspec", UseFileSpecs = true, FileSpecs = "nuspec|.*proj")]
        public string File { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Output Directory", Order = 2, IsRequired = true, Type = PlugInPropertyType.Text,
            Expandable = true, Description = "Specify the directory for the created NuGet package file. [-OutputDirectory]", PlaceHolderText = "$Workspace$\\nuget\\")]
        public string OutputDirectory { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Base Path", Order = 3, Type = PlugInPropertyType.Text,
            Expandable = true, Description = "The base path of the files defined in the nuspec file. [-BasePath]", PlaceHolderText = "$Source.YourRepo$\\nuget\\")]
        public string BasePath { get; set; }

        /// <summary>
        /// When non-blank after expansion, it is emitted as -Version with path quoting and its
        /// masked form.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Version", Order = 5, Type = PlugInPropertyType.Text,
            Expandable = true, Description = "Overrides the version number from the nuspec file. [-Version]", PlaceHolderText = "2.0")]
        public string Version { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Build project", Order = 1, Group = "Build", Type = PlugInPropertyType.Boolean, Description = "Determines if the project should be built before building the package. [-Build]")]
        public bool BuildProject { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Configuration", Order = 2, Group = "Build", Type = PlugInPropertyType.Text, Expandable = true,
            Description = "Specify the project configuration to pack. This is the equivalent of adding the Configuration=<value you enter> to the Properties list.", HoverInformation = "Note that any value added for the same property in the Properties List will be overridden by this.", PlaceHolderText = "Release")]
        public string Configuration { get; set; }

        /// <summary>
        /// The rule tests the NugetVersion tag against a pattern matching 1.x, 2.x, plain 3, 3.0.x
        /// and 3.1.x. Separately, GetCommandLine adds -MSBuildVersion only when the 3.2 version
        /// check passes.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "MSBuild Version", Order = 3, Group = "Build", Type = PlugInPropertyType.Text,
            Expandable = true, PlaceHolderText = "15.9",
            Description = "The version of MSBuild to use with this command. Leave blank to default to the MSBuild executable in your path, or otherwise the highest installed version of MSBuild. [-MSBuildVersion]")]
        [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, "^(?:[12](?:\\..*)?|3(?:\\.[01](?:\\..*)?)?)$", UseTag = true)]
        public string MSBuildVersion { get; set; }

        /// <summary>
        /// The rule's pattern matches tags whose major part is 1 to 3. GetCommandLine adds
        /// -MSBuildPath only inside the 4 version check.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "MSBuild Path", Order = 4, Group = "Build", Type = PlugInPropertyType.Text, Expandable = true,
            PlaceHolderText = "$Agent.MSBuild.16.0.Path$", Description = "The path to the MSBuild executable to use with the command. This takes precedence over the MSBuild Version.<br/>[-MSBuildPath]")]
        [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, "^[1-3](?:\\..*)?$", UseTag = true)]
        public string MSBuildPath { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "No package analysis", Order = 5, Group = "Build", Type = PlugInPropertyType.Boolean, Description = "Specify if the command should not run package analysis after building the package. [-NoPackageAnalysis]")]
        public bool NoPackageAnalysis { get; set; }

        /// <summary>
        /// Each element may hold several name=value lines separated by CRLF. AddProperties splits
        /// them and joins the results with semicolons.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Properties", Order = 5, Size = 10, Group = "Properties", Type = PlugInPropertyType.Memo,
            Expandable = true, Description = "A list of properties that override values in the project file. [-Properties]", PlaceHolderText = "Configuration=Release")]
        public string[] Properties { get; set; }

        /// <summary>
        /// Not a DataMember. It is a semicolon-separated source the Exclude getter reads only while
        /// no Exclude array has been set.
        /// </summary>
        public string ExcludePatterns { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Exclude Patterns", Order = 1, Type = PlugInPropertyType.Memo, Expandable = true, 
            Description = "Specify one or more wildcard patterns, one per line, to match files to exclude when creating the package. [-Exclude]", PlaceHolderText = "*.exe\n*.bat", Group = "Filtering")]
        public string[] Exclude
        {
            get
            {
                // Fallback path. ExcludePatterns "*.exe;*.bat" with no stored array yields
                // ["*.exe", "*.bat"]. The split result is not stored in _exclude, so each read
                // splits again. Empty pieces such as the middle of "a;;b" are kept; GetCommandLine
                // skips them as blank.
                if (this._exclude is null && this.ExcludePatterns is not null)
                {
                    var excludes = this.ExcludePatterns.Split(';');
                    return excludes;
                }

                return this._exclude;
            }
            set => this._exclude = value;
        }

        [DataMember]
        [PlugInProperty("Settings", "Prevent default exclusions", Order = 2, Description = "Prevent default exclusion of NuGet package files and files and folders starting with a dot, such as .svn and .gitignore.<br/>[-NoDefaultExcludes]",
            Type = PlugInPropertyType.Boolean, Group = "Filtering")]
        public bool NoDefaultExcludes { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Exclude empty directories", Order = 3, Type = PlugInPropertyType.Boolean, Description = "Prevent inclusion of empty directories when building the package. [-ExcludeEmptyDirectories]", Group = "Filtering")]
        public bool ExcludeEmptyDirectories { get; set; }

        /// <summary>
        /// The validation regex only requires the first character to be a letter. GetCommandLine
        /// emits -Suffix only when the 3.4 check passes, which in turn sits inside the 3.2 check.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Version Suffix", Order = 3, Group = "Settings", Type = PlugInPropertyType.Text, Expandable = true,
            CustomValidationRegex = "^[a-zA-Z]", CustomValidationMessage = " must start with a letter",
            Description = "A suffix to append to the internally generated version number. This is typically used for appending build or other<br/>pre-release identifiers. [-Suffix].", HoverInformation = "Suffixes must start with a letter to avoid warnings, errors, and potential incompatibilities with different versions of NuGet and the NuGet Package Manager.")]
        [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, "^(?:[12](?:\\..*)?|3(?:\\.[0-3](?:\\..*)?)?)$", UseTag = true)]
        public string Suffix { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Min Client Version", Order = 4, UseSmallInputBox = true, Type = PlugInPropertyType.Text,
            Description = "Specify the minimum version of the NuGet client that can install the created package. [-MinClientVersion]", HoverInformation = "This sets the minClientVersion attribute for the created package. The value will override the value of the existing minClientVersion attribute (if any) in the .nuspec file.", PlaceHolderText = "4.4", Group = "Settings")]
        public string MinClientVersion { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "The package contains sources and symbols. [-Symbols]", Order = 5, Type = PlugInPropertyType.Boolean, Group = "Settings")]
        public bool Symbols { get; set; }

        /// <summary>
        /// Only emitted when Symbols is set, the value differs from the enum default and the
        /// version check for 5 passes. Its text comes from EnumUtils.GetDescription.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Symbol Package Format", Order = 6, Type = PlugInPropertyType.Selection, Group = "Settings", UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Defaults to legacy symbol package format 'symbols.nupkg'. [-SymbolPackageFormat]", Default = "Default")]
        [VisibilityRule("Symbols", PlugInRuleOperator.EqualTo, "True")]
        [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, "^[1-4](?:\\..*)?$", UseTag = true)]
        public SymbolPackageFormat SymbolPackageFormat { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Use the tool folder", Order = 7, Type = PlugInPropertyType.Boolean, Description = "Determines if the output files of the project should be in the tool folder. [-Tool]", Group = "Settings")]
        public bool UseToolFolder { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Include referenced projects", Order = 8, Type = PlugInPropertyType.Boolean, Description = "Include referenced projects either as dependencies or as part of the package. [-IncludeReferencedProjects]", HoverInformation = "If a referenced project has a corresponding nuspec file that has the same name as the project, then that referenced project is added as a dependency. Otherwise, the referenced project is added as part of the package.", Group = "Settings")]
        public bool IncludeReferencedProjects { get; set; }

        /// <summary>
        /// Emitted only when both the 4 and the 4.6 version checks pass. The same nesting applies
        /// to OutputFileNamesWithoutVersion.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Install the package to the output directory", Order = 9, Type = PlugInPropertyType.Boolean, Description = "Prepare the package output directory to support share as feed. [-InstallPackageToOutputPath]", Group = "Settings")]
        [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, "^(?:[1-3](?:\\..*)?|4(?:\\.[0-5](?:\\..*)?)?)$", UseTag = true)]
        public bool InstallPackageToOutputPath { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Output filenames without version", Order = 10, Type = PlugInPropertyType.Boolean, Description = "Prepare the package output name without the version. [-OutputFileNamesWithoutVersion]", Group = "Settings")]
        [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, "^(?:[1-3](?:\\..*)?|4(?:\\.[0-5](?:\\..*)?)?)$", UseTag = true)]
        public bool OutputFileNamesWithoutVersion { get; set; }

        /// <summary>
        /// Arguments go out in a fixed order: command, file, global arguments, valued options,
        /// switches, version-gated options, and finally -Properties. Every optional text setting is
        /// expanded first and skipped when the expanded value is blank.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // Here we tokenize the command and parameters, as well as expand, and mask them.
            var processArguments = new ProcessArguments();

            // Add the command.
            processArguments.Add("pack");

            // Add the nuspec file. It now has been expanded and cleaned up.
            var file = context.AnchorPathToWorkspace(context.ExpandSafeString(this.File, "Project/NuSpec File Path"));
            // File is not checked for blank here; Validate rejects a blank File before a build
            // runs.
            processArguments.Add(file, QuoteType.Path);

            // Add the global arguments.
            this.AddGlobalCommandLineArguments(context, processArguments);

            // Add the output directory.
            var outputDir = context.ExpandSafeString(this.OutputDirectory, "Output Directory");

            // The blank check runs on the expanded text before anchoring. For Base Path below, it
            // runs on the already anchored result.
            if (!string.IsNullOrWhiteSpace(outputDir))
            {
                var outputDirPath = context.AnchorPathToWorkspace(outputDir);
                processArguments.AddWithValue("-OutputDirectory", outputDirPath, QuoteType.Path);
            }

            // Add the base path.
            var basePath = context.AnchorPathToWorkspace(context.ExpandSafeString(this.BasePath, "Base Path"));

            if (!string.IsNullOrWhiteSpace(basePath))
                processArguments.AddWithValue("-BasePath", basePath, QuoteType.Path);

            // Add the version
            var expandedVersion = context.ExpandStringWithMask(this.Version, "Version");

            // The masked form is handed over with the real value, so the secret-free text is
            // available wherever the argument is displayed.
            if (!string.IsNullOrWhiteSpace(expandedVersion.Value))
                processArguments.AddWithValue("-Version", expandedVersion.Value, QuoteType.Path, false, default, expandedVersion.MaskedValue);

            // Add the exclude arguments.
            var expandedExcludes = context.ExpandStringsWithMask(this.Exclude, "Exclude Patterns");

            // Each non-blank pattern becomes its own -Exclude argument. Both the value and its
            // masked form are trimmed, so " *.bat " is passed as *.bat.
            foreach (var expandedExclude in expandedExcludes)
            {
                if (!string.IsNullOrWhiteSpace(expandedExclude.Value))
                    processArguments.AddWithValue("-Exclude", expandedExclude.Value.Trim(), maskedValue: expandedExclude.MaskedValue.Trim());
            }

            // Add the symbol package arguments.
            if (this.Symbols)
            {
                // With Symbols on and the format left at its default, only -Symbols is added.
                processArguments.Add("-Symbols");

                if (this.SymbolPackageFormat != default && this.CheckVersionGreaterThanOrEqualTo("5"))
                    processArguments.AddWithValue("-SymbolPackageFormat", EnumUtils.GetDescription(this.SymbolPackageFormat));
            }

            // Add the NoDefaultExcludes properties.
            if (this.NoDefaultExcludes)
                processArguments.Add("-NoDefaultExcludes");

            // Add the tool folder properties
            if (this.UseToolFolder)
                processArguments.Add("-Tool");

            // Plain switches with no value, added in this order whenever their boolean is set.
            if (this.BuildProject)
                processArguments.Add("-Build");

            if (this.NoPackageAnalysis)
                processArguments.Add("-NoPackageAnalysis");

            if (this.IncludeReferencedProjects)
                processArguments.Add("-IncludeReferencedProjects");

            if (this.ExcludeEmptyDirectories)
                processArguments.Add("-ExcludeEmptyDirectories");

            // Add the min client version properties
            var expandedMinClientVersion = context.ExpandStringWithMask(this.MinClientVersion, "Min Client Version");

            if (!string.IsNullOrWhiteSpace(expandedMinClientVersion.Value))
                processArguments.AddWithValue("-MinClientVersion", expandedMinClientVersion.Value, maskedValue: expandedMinClientVersion.MaskedValue);

            // The checks are nested, so a later option needs every outer check to pass. If the
            // checks pass for 3.2 and 3.4 but not for 4, only -MSBuildVersion and -Suffix are
            // added. -MSBuildPath and the 4.6 switches are then left out.
            if (this.CheckVersionGreaterThanOrEqualTo("3.2"))
            {
                // Add the MSBuildVersion properties
                var expandedMSBuildVersion = context.ExpandStringWithMask(this.MSBuildVersion, "MSBuild Version");

                if (!string.IsNullOrWhiteSpace(expandedMSBuildVersion.Value))
                    processArguments.AddWithValue("-MSBuildVersion", expandedMSBuildVersion.Value, QuoteType.Path, false, default, expandedMSBuildVersion.MaskedValue);

                if (this.CheckVersionGreaterThanOrEqualTo("3.4"))
                {
                    // Add the Suffix properties
                    var expandedSuffix = context.ExpandStringWithMask(this.Suffix, "Suffix");

                    if (!string.IsNullOrWhiteSpace(expandedSuffix.Value))
                        processArguments.AddWithValue("-Suffix", expandedSuffix.Value, QuoteType.Path, false, default, expandedSuffix.MaskedValue);
                }

                if (this.CheckVersionGreaterThanOrEqualTo("4"))
                {
                    // Add the MSBuildPath properties
                    var expandedMSBuildPath = context.ExpandStringWithMask(this.MSBuildPath, "MSBuild Path");

                    if (!string.IsNullOrWhiteSpace(expandedMSBuildPath.Value))
                        processArguments.AddWithValue("-MSBuildPath", expandedMSBuildPath.Value, QuoteType.Path, false, default, expandedMSBuildPath.MaskedValue);

                    if (this.CheckVersionGreaterThanOrEqualTo("4.6"))
                    {
                        // Add the InstallPackageToOutputPath properties
                        if (this.InstallPackageToOutputPath)
                            processArguments.Add("-InstallPackageToOutputPath");

                        // Add the OutputFileNamesWithoutVersion properties
                        if (this.OutputFileNamesWithoutVersion)
                            processArguments.Add("-OutputFileNamesWithoutVersion");
                    }
                }
            }

            // Properties come last, after all version-gated options.
            this.AddProperties(context, processArguments);

            return processArguments;
        }

        /// <summary>
        /// Strips one pair of surrounding quotes, then doubles a lone trailing backslash, then
        /// wraps the result in quotes. The doubling keeps the closing quote from being read as
        /// escaped under the usual Windows argument rules. C:\out\ becomes "C:\out\\", "Release"
        /// stays "Release", and C:\out\\ becomes "C:\out\\".
        /// </summary>
        private static string QuoteMSBuildProperty(string value)
        {
            if (value.StartsWith("\"") && value.EndsWith("\""))
            {
                value = value.Substring(1, value.Length - 2);
            }

            if (value.EndsWith("\\") && !value.EndsWith("\\\\"))
            {
                value += "\\";
            }

            value = $"\"{value}\"";
            return value;
        }

        /// <summary>
        /// Builds theValue and theMaskedValue side by side as semicolon-joined lists. addMasked is
        /// set once any entry named configuration has taken the Configuration setting, and it stays
        /// set for the rest of the call.
        /// </summary>
        private void AddProperties(IBuildSteppingContext context, ProcessArguments args)
        {
            var addMasked = false;
            var theValue = string.Empty;
            var theMaskedValue = string.Empty;

            if (this.Properties != null && this.Properties.Length > 0)
            {
                foreach (var property in this.Properties)
                {
                    // Only CRLF separates entries, so lines joined by a bare LF stay in one entry.
                    // Empty lines are dropped before expansion.
                    var props = property.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var expandedProperty in context.ExpandStringsWithMask(props, "Properties"))
                    {
                        var val = expandedProperty.Value;
                        var maskedVal = expandedProperty.MaskedValue;

                        // The text is split at the first "=" into a name (prop) and a value
                        // (valStr). Any later "=" stays in the value, so A=b=c gives A and b=c.
                        var prop = val.SplitOnFirstMatch("=", out var valStr);

                        // Entries with a blank name or an empty value are logged as errors using
                        // the masked text, so secrets stay hidden, and are skipped.
                        if (string.IsNullOrWhiteSpace(prop) || string.IsNullOrEmpty(valStr))
                        {
                            context.SendLogMessage(new Continua.Stepping.Common.Message(Continua.Stepping.Common.MessageStatusType.Error, $"Unable to add property '{maskedVal}'. Invalid format.", true), false);
                            continue;
                        }

                        prop = prop.Trim();
                        valStr = valStr.Trim();
                        // The trimmed masked line is used as the whole masked entry when no
                        // override mask is set below.
                        maskedVal = maskedVal.Trim();

                        string maskedStr = null;

                        // An entry named configuration in any case takes the expanded
                        // Configuration setting and its mask, and keeps the name's original
                        // casing. Properties "Configuration=Debug" with Configuration "Release"
                        // gives Configuration="Release".
                        if (prop.Equals("configuration", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(this.Configuration))
                        {
                            var expandedString = context.ExpandStringWithMask(this.Configuration, "Configuration");
                            valStr = expandedString.Value;
                            maskedStr = expandedString.MaskedValue;
                            addMasked = true;
                        }

                        // We need lower case values for checking for keywords on MSBuild properties
                        var valIndex = prop.ToLower();

                        // Hide the values of properties that look like secrets.
                        if (valIndex.Contains("password") || valIndex.Contains("apikey"))
                            maskedStr = "**********";

                        // Without an override mask, the masked entry is the raw trimmed line, so
                        // Foo=bar shows as Foo=bar while the real value is Foo="bar". ApiKey=abc
                        // gives the real value ApiKey="abc" and the masked form
                        // ApiKey="**********". The password and apikey check runs after the
                        // Configuration step, so it overrides that mask too.
                        var maskedEq = maskedStr == null ? maskedVal : $"{prop}={QuoteMSBuildProperty(maskedStr)}";
                        var valueEq = $"{prop}={QuoteMSBuildProperty(valStr)}";

                        // The first entry starts the list without a leading separator. Later
                        // entries are prefixed with ";".
                        if (string.IsNullOrWhiteSpace(theValue))
                        {
                            theValue = valueEq;
                            theMaskedValue = maskedEq;
                        }
                        else
                        {
                            theValue += $";{valueEq}";
                            theMaskedValue += $";{maskedEq}";
                        }
                    }
                }
            }

            // Runs when no configuration entry was replaced. With empty Properties and
            // Configuration "Release", this yields -Properties configuration="Release".
            if (!addMasked && !string.IsNullOrWhiteSpace(this.Configuration))
            {
                var expandedString = context.ExpandStringWithMask(this.Configuration, "Configuration");
                // When no masked value is returned, the raw expanded value is used as the masked
                // text.
                var masked = expandedString.MaskedValue == null ? expandedString.Value : $"configuration={QuoteMSBuildProperty(expandedString.MaskedValue)}";
                var valueConfig = $"configuration={QuoteMSBuildProperty(expandedString.Value)}";

                if (string.IsNullOrWhiteSpace(theValue))
                {
                    theValue = valueConfig;
                    theMaskedValue = masked;
                }
                else
                {
                    theValue += $";{valueConfig}";
                    theMaskedValue += $";{masked}";
                }
            }

            // With no entries and no Configuration, no -Properties argument is added.
            if (string.IsNullOrWhiteSpace(theValue))
                return;

            args.AddWithValue("-Properties", theValue, maskedValue: theMaskedValue);
        }

        /// <summary>
        /// Runs the tool from the folder that holds the anchored project or nuspec file. An
        /// anchored path of C:\ws\nuget\myproj.nuspec gives C:\ws\nuget.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var projectPath = context.AnchorPathToWorkspace(context.ExpandSafeString(this.File, "Project/NuSpec File"));
            var projectFolder = Path.GetDirectoryName(projectPath);
            return projectFolder;
        }

        /// <summary>
        /// The blank checks for the two required fields throw ValidationException before any
        /// expression check runs. The optional paths are checked only when non-blank, and the
        /// result of base.Validate is returned at the end.
        /// </summary>
        public override bool Validate(Continua.Stepping.Common.IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(this.File))
                throw new ValidationException("Project/NuSpec File is required");

            if (string.IsNullOrWhiteSpace(this.OutputDirectory))
                throw new ValidationException("Output Directory is required");

            ExpressionUtils.ValidateExpressionPathField(this.File, "Project/NuSpec File", false, false);
            ExpressionUtils.ValidateExpressionPathField(this.OutputDirectory, "Output Directory", false, true);

            if (!string.IsNullOrWhiteSpace(this.BasePath))
                ExpressionUtils.ValidateExpressionPathField(this.BasePath, "Base Path", false, true);

            if (!string.IsNullOrWhiteSpace(this.MSBuildPath))
                ExpressionUtils.ValidateExpressionPathField(this.MSBuildPath, "MSBuild Path", false, false);

            return base.Validate(context);
        }
    }
}
