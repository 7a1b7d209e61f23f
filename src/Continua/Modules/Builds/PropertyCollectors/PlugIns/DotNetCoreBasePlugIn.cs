/*
 * Base for plug-ins that find installed .NET Core components by scanning version-named folders
 * under Program Files and turning each match into text properties. GetPropertyValues shares one
 * dictionary across AddPropertyValuesFromProgramFilesFolder calls for each Program Files folder.
 * That method calls AddSpecificPaths, AddDefaultPaths or both, depending on PathFilter. Subclasses
 * supply the abstract names and root folder, may change the virtual settings, and can add
 * properties per version through AddAdditionalPropertiesForVersion. Keys take the form
 * BaseNamespace.version.bitness, and the first folder that yields a version also supplies that
 * version's Path.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.PropertyCollectors.PlugIns;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Shared.Configuration;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [Serializable]
    public abstract class DotNetCoreBasePlugIn : PropertyCollectorPlugIn, IMultipleVersionPropertyCollectorPlugIn, ICombinablePropertyCollectorPlugIn
    {
        /// <summary>
        /// Version is marked required. Its value becomes the version segment of property keys only
        /// when PathFilter is non-blank.
        /// </summary>
        [PlugInProperty("Behaviour", @"Version", Type = PlugInPropertyType.Text, IsRequired = true), DataMember(Order = 1)]
        public virtual string Version { get; set; }

        protected abstract string PlugInName { get; }

        protected abstract string PackageName { get; }

        public abstract string BaseNamespace { get; }

        /// <summary>
        /// Defaults to BaseNamespace. Nothing in this class reads it, so an override changes only
        /// what outside callers see.
        /// </summary>
        public virtual string PackageNamespace => BaseNamespace;

        protected abstract string RootPath { get; }

        protected abstract string ExpectedFileName { get; }

        /// <summary>
        /// Empty by default, so AddDefaultPaths adds nothing unless a subclass lists folders
        /// relative to Program Files.
        /// </summary>
        protected virtual string[] DefaultPaths => new string[0];

        /// <summary>
        /// When this is true, property values point at the ExpectedFileName file itself instead of
        /// the folder that contains it.
        /// </summary>
        protected virtual bool IncludeFile => false;

        /// <summary>
        /// Turns on the preview backstep search in AddSpecificPaths. It has an effect only when
        /// PathFilter contains preview and neither the exact nor the wildcard lookup matched
        /// anything.
        /// </summary>
        protected virtual bool UseLatestMatchingPreview => false;

        /// <summary>
        /// A blank value lists every version and then the default paths. The value Default, in any
        /// casing, lists the default paths only. Any other value selects matching version folders
        /// only. The value must not be null, because its Equals method is called.
        /// </summary>
        protected virtual string PathFilter => string.Empty;

        protected virtual DotNetReleaseVersionReader.VersionType ReleaseVersionType => DotNetReleaseVersionReader.VersionType.runtime;

        public override string Description => $"Finds the paths for all versions of the {PackageName}";

        public override IEnumerable<string> GetPropertyNames()
        {
            // Returns the bitness-neutral Path plus one name for each Program Files folder that
            // can be scanned.
            return new string[] { "Path", "PathX86", "PathX64" };
        }

        public override IList<Shared.PropertyCollectors.PlugIns.PropertyInfo> GetPropertyValues(string @namespace)
        {
            var propertyDictonary = new Dictionary<string, Shared.PropertyCollectors.PlugIns.PropertyInfo>();

            #region Get prog folders

            // On a 32-bit OS this is the only folder scanned, and its results are reported as
            // PathX86.
            var programFilesFolder = Environment.SpecialFolder.ProgramFiles;

            if (Environment.Is64BitOperatingSystem)
            {
                // On a 64-bit OS the x86 folder becomes the later scan, and the native
                // ProgramFiles folder is scanned first as PathX64.
                programFilesFolder = Environment.SpecialFolder.ProgramFilesX86;
                string programFiles = Environment.Is64BitOperatingSystem
                    ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                    : null;
                // Scanning x64 first matters because a version's Path key is added only if it is
                // absent. On a machine that has both, Path therefore points at the x64 location.
                AddPropertyValuesFromProgramFilesFolder(propertyDictonary, programFiles, "PathX64");
            }

            string programFilesPath;
            programFilesPath = Environment.GetFolderPath(programFilesFolder);

            AddPropertyValuesFromProgramFilesFolder(propertyDictonary, programFilesPath, "PathX86");

            #endregion Get prog folders

            // A version installed in both folders yields three properties: PathX64, Path (with the
            // x64 value) and PathX86.
            return propertyDictonary.Values.ToList();
        }

        private void AddPropertyValuesFromProgramFilesFolder(Dictionary<string, Shared.PropertyCollectors.PlugIns.PropertyInfo> propertyDictonary, string programFilesPath, string bitnessPropertyName)
        {
            // With a blank PathFilter, the specific scan runs, the early return is skipped and the
            // default paths are added. With a filter such as 3.1, only the specific scan runs.
            // With Default, only AddDefaultPaths runs.
            if (!PathFilter.Equals("Default", StringComparison.InvariantCultureIgnoreCase))
            {
                AddSpecificPaths(propertyDictonary, programFilesPath, bitnessPropertyName);

                if (!string.IsNullOrWhiteSpace(PathFilter))
                {
                    return;
                }
            }

            AddDefaultPaths(propertyDictonary, programFilesPath, bitnessPropertyName);
        }

        private void AddSpecificPaths(Dictionary<string, Shared.PropertyCollectors.PlugIns.PropertyInfo> propertyDictonary, string programFilesPath, string bitnessPropertyName)
        {
            string dotNetCoreFrameworkPath = RootPath;

            // For example, C:\Program Files combined with dotnet\shared\Microsoft.NETCore.App. If
            // the folder is missing, this bitness adds nothing from the specific scan.
            var runtimesFolder = new DirectoryInfo(
                            Path.Combine(programFilesPath, dotNetCoreFrameworkPath));

            if (!runtimesFolder.Exists)
            {
                return;

            }

            List<DirectoryInfo> directories;

            if (string.IsNullOrWhiteSpace(PathFilter))
            {
                // With no filter every subfolder is a candidate. Names that are not semantic
                // versions are dropped in the loop below.
                directories = runtimesFolder.EnumerateDirectories().ToList();
            }
            else
            {
                // Without wildcards, this matches only a folder whose name is exactly PathFilter.
                directories = runtimesFolder.EnumerateDirectories(PathFilter).ToList();
                if (directories.Count < 1)
                {
                    // add wildcard to find partial matches as well
                    directories = runtimesFolder.EnumerateDirectories(PathFilter + "*").ToList();
                }

                // backstep and add latest match
                if (UseLatestMatchingPreview && directories.Count < 1 && PathFilter.Contains("preview"))
                {
                    // Each pass shortens the candidate with GetAllBeforeLast and accepts only
                    // folder names that contain preview. The loop stops at the first hit, when the
                    // candidate becomes blank, or when it stops changing, so it cannot run
                    // forever.
                    for (string previous = PathFilter, check = PathFilter.GetAllBeforeLast("-"); !string.IsNullOrWhiteSpace(check) && check != previous; previous = check, check = check.GetAllBeforeLast("-"))
                    {
                        directories = runtimesFolder.EnumerateDirectories(check + "*")
                        .Where(x => x.Name.Contains("preview")).ToList();
                        if (directories.Count > 0)
                            break;
                    }

                }

                // If nothing matched after every fallback, this bitness contributes nothing.
                // Because the filter is non-blank, the default paths are not tried either.
                if (directories.Count < 1)
                {
                    return;
                }

                // if there are still multiple matches, keep only the highest version
                if (directories.Count > 1)
                {
                    // Example: PathFilter 3.1 with folders 3.1.1 and 3.1.10 finds no exact match,
                    // the wildcard finds both, and 3.1.10 is kept because versions compare
                    // numerically rather than as text. Names that do not parse sort as 0.0.0.
                    directories = new List<DirectoryInfo>
                    {
                        directories.OrderByDescending
                        (x => SemanticVersion.TryParse(x.Name, out var version)
                        ? version
                        : new SemanticVersion(0, 0, 0)).First()
                    };
                }
            }

            foreach (DirectoryInfo dir in directories)
            {
                // Folders whose names do not parse as semantic versions are skipped without
                // logging.
                if (SemanticVersion.TryParse(dir.Name, out var version))
                {
                    string fullFolderPath = dir.FullName;

                    if (dir.Exists)
                    {
                        // Without a filter, the key uses the folder's normalized version. With a
                        // filter, it uses Version, so folder 3.1.10 picked by filter 3.1 is
                        // published under whatever Version holds.
                        var versionString = string.IsNullOrWhiteSpace(PathFilter) ? version.ToNormalizedString() : Version;

                        var updatedBinFolderPath = fullFolderPath;
                        if (!string.IsNullOrWhiteSpace(ExpectedFileName))
                        {
                            var binPath = Path.Combine(updatedBinFolderPath, ExpectedFileName);
                            // A version folder that lacks ExpectedFileName is skipped, and no
                            // properties are added for it.
                            if (!File.Exists(binPath))
                            {
                                continue;
                            }
                            if (IncludeFile)
                            {
                                updatedBinFolderPath = binPath;
                            }
                        }

                        Log.Write.Debug($"{nameof(DotNetCoreBasePlugIn)}", $"[{PlugInName}] Found {PackageName} version {versionString} file at path '{updatedBinFolderPath}'");

                        // Dictionary.Add throws if the key already exists, so each version string
                        // can be added only once per bitness. With a filter, at most one folder
                        // reaches this point.
                        propertyDictonary.Add(BaseNamespace + "." + versionString + "." + bitnessPropertyName, new Shared.PropertyCollectors.PlugIns.PropertyInfo(BaseNamespace + "." + versionString, bitnessPropertyName, updatedBinFolderPath, ElementType.Text));

                        // Path is set by whichever bitness is scanned first and is never
                        // overwritten.
                        if (!propertyDictonary.ContainsKey(BaseNamespace + "." + versionString + ".Path"))
                        {
                            propertyDictonary.Add(BaseNamespace + "." + versionString + ".Path", new Shared.PropertyCollectors.PlugIns.PropertyInfo(BaseNamespace + "." + versionString, "Path", updatedBinFolderPath, ElementType.Text));
                        }

                        // The hook receives the folder path, not the file path that IncludeFile
                        // may have chosen.
                        AddAdditionalPropertiesForVersion(propertyDictonary, programFilesPath, bitnessPropertyName, versionString, fullFolderPath);
                    }
                }
            }
        }

        /// <summary>
        /// Extension point that is empty here. It is called once for each version or default folder
        /// that passed the file check, after that folder's Path properties have been added.
        /// </summary>
        protected virtual void AddAdditionalPropertiesForVersion(Dictionary<string, Shared.PropertyCollectors.PlugIns.PropertyInfo> propertyDictonary, string programFilesPath, string bitnessPropertyName, string versionString, string fullFolderPath)
        {
        }

        protected void AddDefaultPaths(Dictionary<string, Shared.PropertyCollectors.PlugIns.PropertyInfo> propertyDictonary, string programFilesPath, string bitnessPropertyName)
        {
            foreach (var defaultPath in DefaultPaths)
            {
                if (!string.IsNullOrWhiteSpace(defaultPath))
                {
                    // Entries are relative to the Program Files folder being scanned, and blank
                    // entries are ignored.
                    var defaultFolder = new DirectoryInfo(Path.Combine(programFilesPath, defaultPath));

                    if (defaultFolder.Exists)
                    {
                        var defaultFolderPath = defaultFolder.FullName;
                        var updatedDefaultBinFolderPath = defaultFolderPath;
                        if (!string.IsNullOrWhiteSpace(ExpectedFileName))
                        {
                            var binPath = Path.Combine(updatedDefaultBinFolderPath, ExpectedFileName);
                            if (!File.Exists(binPath))
                            {
                                continue;
                            }
                            if (IncludeFile)
                            {
                                updatedDefaultBinFolderPath = binPath;
                            }
                        }
                        var defaultString = "default";
                        Log.Write.Debug($"{nameof(DotNetCoreBasePlugIn)}", $"[{PlugInName}] Found {PackageName} {defaultString} file at path '{updatedDefaultBinFolderPath}'");

                        // Every default folder uses the same key. If two DefaultPaths entries both
                        // exist under one Program Files folder, Add throws on the second.
                        propertyDictonary.Add(BaseNamespace + ".Default." + bitnessPropertyName, new Shared.PropertyCollectors.PlugIns.PropertyInfo(BaseNamespace + ".Default", bitnessPropertyName, updatedDefaultBinFolderPath, ElementType.Text));

                        if (!propertyDictonary.ContainsKey(BaseNamespace + ".Default.Path"))
                        {
                            propertyDictonary.Add(BaseNamespace + ".Default.Path", new Shared.PropertyCollectors.PlugIns.PropertyInfo(
                                @namespace: BaseNamespace + ".Default",
                                name: "Path",
                                value: updatedDefaultBinFolderPath,
                                type: ElementType.Text));
                        }

                        // Passes the literal Default as the version string, matching the key
                        // segment used above.
                        AddAdditionalPropertiesForVersion(propertyDictonary, programFilesPath, bitnessPropertyName, "Default", defaultFolderPath);
                    }
                }
            }
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new DotNetCoreBaseDescriptor(@namespace, this);
        }

        public IList<PropertyDTO> GetVersionProperties()
        {
            // Versions come from DotNetReleaseVersionReader for ReleaseVersionType, which is
            // runtime unless overridden, with null as the second argument. Distinct removes
            // repeats before they become properties under BaseNamespace.
            var versions = DotNetReleaseVersionReader.GetVersions(ReleaseVersionType, null).Distinct();
            return VersionsToProperties(BaseNamespace, versions);
        }
    }

    public class DotNetCoreBaseDescriptor : PropertyCollectorDescriptor<DotNetCoreBasePlugIn>
    {
        /// <summary>
        /// The factory lambda given to the base builds another DotNetCoreBaseDescriptor from a
        /// namespace and a plug-in.
        /// </summary>
        public DotNetCoreBaseDescriptor(string @namespace, DotNetCoreBasePlugIn plugin) : base(@namespace, plugin, (n, p) => new DotNetCoreBaseDescriptor(n, p))
        {
        }
    }
}
