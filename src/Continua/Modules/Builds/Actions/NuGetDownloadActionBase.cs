/*
 * Extends the NuGet base with settings shared by commands that download packages. These include
 * primary and fallback sources, the package save mode, caching and parallelism.
 * AddGlobalCommandLineArguments first adds the base arguments and then appends download arguments,
 * gating fallback sources, direct download and parallel processing on the selected NuGet version.
 * When package restore is enabled, GetEnvironmentVars puts a restore variable ahead of the
 * configured ones. PackageSources falls back to the older semicolon-separated Sources string when
 * no array has been set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;


namespace Continua.Modules.Builds.Actions
{
    public class NuGetDownloadActionBase : NuGetActionBase
    {
        public NuGetDownloadActionBase()
        {
            // Caching is on by default, so -NoCache is omitted unless the user turns it off.
            UseCache = true;
        }

        [DataMember(Order = 1)]
        public string Sources { get; set; }
        string[] _packageSources = null;
        [DataMember(Order = 2)]
        [PlugInProperty(PropertyDisplayGroups.Settings, "Sources", Order = 1,
            Type = PlugInPropertyType.Memo, Size = 5,
            Expandable = true, Group = "Download",
            Description = "A list of package source feeds to use. One source per line. [-Source]",
            PlaceHolderText = "source_a\nsource_b\nsource_c")]
        public string[] PackageSources
        {
            get
            {
                // For example, if only Sources is set to "a;b", the getter returns ["a", "b"].
                // Once an array is assigned, Sources is ignored.
                if (_packageSources == null && Sources != null)
                    return Sources.Split(';');
                else
                    return _packageSources;
            }
            set
            {
                _packageSources = value;
            }
        }

        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Settings, "Fallback Sources",
            Type = PlugInPropertyType.Memo, Order = 2, 
            Expandable = true, Size = 3, Group = "Download",
            Description = "A list of package sources to use as fallbacks in case the package isn't found in any of the primary or default sources. One source per line. [-FallbackSource]",
            PlaceHolderText = "source_d\nsource_e")]
        [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, pre3_2VersionPattern, UseTag = true)]
        public string[] FallbackSources { get; set; }

        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Settings, "Package Save Mode", 
            Order = 3, Group = "Download",
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true, 
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "The type of files to save after package installation. [-PackageSaveMode]",
            Default = nameof(NuGetPackageSaveMode.None))]
        public NuGetPackageSaveMode PackageSaveMode { get; set; }

        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Settings, "Disable parallel processing", 
            Order = 100, Type = PlugInPropertyType.Boolean, Group = PropertyDisplayGroups.Settings,
            Description = "Tick to disable installing multiple packages in parallel. [-DisableParallelProcessing]")]
        public virtual bool DisableParallelProcessing { get; set; }

        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Settings, "Use cache", Order = 5,
            Description = "Use the machine cache as the first package source. Untick this to apply the -NoCache argument.", 
            Type = PlugInPropertyType.Boolean, Default = "True", Group = "Download")]
        public bool UseCache { get; set; }

        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Settings, "Download directly without populating any caches with metadata or binaries. [-DirectDownload]",
            Order = 6, Type = PlugInPropertyType.Boolean, Group = "Download")]
        [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, Pre4_0VersionPattern, UseTag = true)]
        public bool DirectDownload { get; set; }

        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Settings, "Enable package restore", Type = PlugInPropertyType.Boolean,
            Order = 101, Default = "True", Group = PropertyDisplayGroups.Settings,
            Description = "Sets the EnableNuGetPackageRestore environment variable.")]
        public bool EnablePackageRestore { get; set; }

        protected override string[] GetEnvironmentVars()
        {
            if (EnablePackageRestore)
                return new[] { "EnableNuGetPackageRestore=true" }.Concat(EnvironmentVariables).Distinct().ToArray();
            return base.GetEnvironmentVars();
        }

        protected override void AddGlobalCommandLineArguments(IBuildSteppingContext context, ProcessArguments commandArgs)
        {
            base.AddGlobalCommandLineArguments(context, commandArgs);

            // Each expanded source becomes its own -Source argument, in the order given; blank
            // lines are dropped.
            foreach (var expandedSource in context.ExpandStringsWithMask(PackageSources, "Sources"))
            {
                if (!string.IsNullOrWhiteSpace(expandedSource.Value))
                {
                    // NuGet seems to prefer sources that do *not* end in "\"
                    var sourceToAdd = expandedSource.Value.Trim().TrimEnd('\\');
                    // The masked text is trimmed the same way, so the logged value matches the
                    // value actually sent.
                    var maskedSourceToAdd = expandedSource.MaskedValue.Trim().TrimEnd('\\');

                    commandArgs.AddWithValue("-Source", sourceToAdd, maskedValue: maskedSourceToAdd);
                }
            }

            if (PackageSaveMode != NuGetPackageSaveMode.None)
                commandArgs.AddWithValue("-PackageSaveMode", EnumUtils.GetDescription(PackageSaveMode).ToLower());

            // Fallback sources are sent only for 3.2 or later, and the nested checks add direct
            // download from 4 and parallel disabling from 4.4.
            if (CheckVersionGreaterThanOrEqualTo("3.2"))
            {
                foreach (var expandedFallbackSource in context.ExpandStringsWithMask(FallbackSources, "Fallback Sources"))
                {
                    if (!string.IsNullOrWhiteSpace(expandedFallbackSource.Value))
                    {
                        // NuGet seems to prefer sources that do *not* end in "\"
                        var fallbackSourceToAdd = expandedFallbackSource.Value.Trim().TrimEnd('\\');
                        var maskedFallbackSourceToAdd = expandedFallbackSource.MaskedValue.Trim().TrimEnd('\\');

                        commandArgs.AddWithValue("-FallbackSource", fallbackSourceToAdd, maskedValue: maskedFallbackSourceToAdd);
                    }
                }

                if (CheckVersionGreaterThanOrEqualTo("4"))
                {
                    if (DirectDownload)
                        commandArgs.Add("-DirectDownload");

                    // Both conditions are needed: the box must be ticked and the version must be
                    // 4.4 or later, for example Latest.
                    if (DisableParallelProcessing && CheckVersionGreaterThanOrEqualTo("4.4"))
                        commandArgs.Add("-DisableParallelProcessing");
                }
            }

            // Added after all version-gated arguments and regardless of version.
            if (!UseCache)
                commandArgs.Add("-NoCache");
        }
    }
}
