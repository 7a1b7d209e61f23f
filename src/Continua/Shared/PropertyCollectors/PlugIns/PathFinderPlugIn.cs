/*
 * Property collector that searches a list of directories for an executable and publishes the first
 * match. The search paths are expanded and split on semicolons, then tried in order, and the first
 * directory that yields the file ends the search. That match can produce the full path, an
 * optional folder property, version parts read from the file's version resource and extra
 * properties for files near the executable. GetPropertyNames and GetPropertyTypes derive the
 * declared names from the same settings that GetPropertyValues uses, and both rely on
 * GetPropertyNamesForScheme when version extraction is on. PathDescriptor exposes the plug-in to
 * the descriptor hierarchy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.DataAnnotations;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Generic", "Path Finder PlugIn")]
    [PlugInCategoryDescription("Collector", "Finds the specified executable in any of the specified search paths. Assigns the path to the specified property name and optionally assigns other properties.")]
    public class PathFinderPlugIn : PropertyCollectorPlugIn
    {
        public PathFinderPlugIn()
        {
            // The arrays start empty rather than null, so enumerating an unconfigured plug-in does
            // not fail. The folder name defaults to "InstallPath".
            SearchPaths = new string[0];
            RegisterFolder = false;
            FolderPropertyName = "InstallPath";
            ExtraProperties = new string[0];
        }

        /// <summary>
        /// The full path of the found executable is published under this name.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [PlugInProperty("Collector", "Property Name", HoverInformation = "Name of property to assign full path to", IsRequired = true, Order = 1, PlaceHolderText = "Path")]
        public string PropertyName { get; set; }

        [Required(AllowEmptyStrings = false)]
        [PlugInProperty("Path", "Executable", IsRequired = true, Order = 2)]
        public string Executable { get; set; }

        /// <summary>
        /// Each line is expanded and may then hold several directories separated by ';', for
        /// example one line that expands from %PATH%.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [MustHaveAtLeastOneItem(ErrorMessage = "Must contain at least one Search Path")]
        [PlugInProperty("Path", "Search Paths", IsRequired = true, MaxLength = 10240,
                        Type = PlugInPropertyType.Memo, Order = 3,
                        HoverInformation = "One path per line. Note that environment variables e.g. %HOME% can be used and will be expanded.")]
        public string[] SearchPaths { get; set; }

        [PlugInProperty("Options", "Register folder property", HoverInformation = "Tick to assign the path to the folder where the executable is found to a property", Type = PlugInPropertyType.Boolean, Order = 4)]
        public bool RegisterFolder { get; set; }

        [PlugInProperty("Options", "Folder Property Name", Order = 5, PlaceHolderText = "Folder")]
        [VisibilityRule("RegisterFolder", PlugInRuleOperator.EqualTo, "true")]
        public string FolderPropertyName { get; set; }

        [PlugInProperty("Options", "Extract version info", Type = PlugInPropertyType.Boolean, Order = 7,
                        HoverInformation = "Tick to assign version details for the executable to a Version property")]
        public bool ExtractVersionInfo { get; set; }

        [PlugInProperty("Options", "Version type", Type = PlugInPropertyType.Selection,
                        ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
                        Order = 8)]
        [VisibilityRule("ExtractVersionInfo", PlugInRuleOperator.EqualTo, "true")]
        public VersionType VersionType { get; set; }

        [PlugInProperty("Options", "Version scheme",
                        Type = PlugInPropertyType.Selection,
                        ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
                        Order = 9, Description = "The format of the version - denotes the property names used for each part of the version",
                        HoverInformation = "The version will be split is to four parts." +
                                           "<br />If the Win32 version scheme is used these parts will be assigned to the properties MajorVersion, MinorVersion, ReleaseVersion and BuildVersion." +
                                           "<br />If the Managed version scheme is used these parts will be assigned to the properties MajorVersion, MinorVersion, BuildVersion and RevisionVersion." +
                                           "<br />You can also define a custom scheme format. This format is a list of version property names separated by dots or commas. Each name will be suffixed with Version.")]
        [VisibilityRule("ExtractVersionInfo", PlugInRuleOperator.EqualTo, "true")]
        public VersionScheme Scheme { get; set; }

        /// <summary>
        /// This is used only when Scheme is Custom. The names are split on '.' or ',' and each gets
        /// the suffix "Version".
        /// </summary>
        [PlugInProperty("Options", "Scheme format", IsRequired = true, Order = 10, PlaceHolderText = "Major.Minor.Revision.Build",
                        HoverInformation = "Specify the names of the properties you want the version numbers to be extracted to. e.g. \"Major.Minor.Revision.Build\". Each name will be suffixed with Version.")]
        [VisibilityRule("Scheme", PlugInRuleOperator.EqualTo, "Custom")]
        public string CustomSchemeFormat { get; set; }

        /// <summary>
        /// Each line has the form "Namespace.Name=relative path". A line without a path, or with an
        /// empty one, publishes the directory where the executable was found.
        /// </summary>
        [PlugInProperty("Options", "Extra File Properties", IsRequired = false, MaxLength = 10240,
                        Type = PlugInPropertyType.Memo, Order = 11,
                        Description = "Specify any file paths to add as extra properties. Enter one name value pair per line. e.g. Namespace.PropertyName=<i>relative file path</i>.",
                        HoverInformation = "Note that the relative file path can be a file name or a file path relative to main executable path. " +
                                           "If the file path is omitted then the main executable path will be added to the extra property name.")]
        public string[] ExtraProperties { get; set; }


        /// <summary>
        /// Names that end in "Version", other than "Version" itself, are typed Constant; the rest
        /// are Text. For example, "MajorVersion" is Constant and "Version" is Text, and a main
        /// property name such as "ToolVersion" is Constant too. With a Custom scheme and an empty
        /// format this throws through GetPropertyNames.
        /// </summary>
        public override IList<PropertyInfo> GetPropertyTypes()
        {
            return
                (from name in GetPropertyNames()
                 let type = name.EndsWith("Version") && name != "Version" ? ElementType.Constant : ElementType.Text
                 select new PropertyInfo(name, type))
                .ToList();
        }


        /// <summary>
        /// Names are listed in this order: the main property, then "Version" and the scheme names,
        /// then the folder property, then each extra property.
        /// </summary>
        public override IEnumerable<string> GetPropertyNames()
        {
            // A null PropertyName is listed as an empty string, so the list always has at least
            // one entry.
            var names = new List<string> { PropertyName ?? string.Empty };

            if (ExtractVersionInfo)
            {
                names.Add("Version");
                foreach (var versionName in GetPropertyNamesForScheme())
                {
                    names.Add(versionName + "Version");
                }
            }

            // The folder name is listed only when it is set. Whitespace counts as unset here,
            // while GetPropertyValues tests only for empty.
            if (RegisterFolder && !string.IsNullOrWhiteSpace(FolderPropertyName))
            {
                names.Add(FolderPropertyName);
            }

            if (ExtraProperties == null)
                return names;

            foreach (var propAndPath in ExtraProperties)
            {
                if (string.IsNullOrWhiteSpace(propAndPath))
                    continue;

                var propAndPathArr = propAndPath.Split(new[] { '=' });

                if (propAndPathArr.Length < 1 || string.IsNullOrWhiteSpace(propAndPathArr[0]))
                    continue;

                // The whole text before the first '=' is listed, dots included. For
                // "Tools.Sdk=bin\sdk.dll" the listed name is "Tools.Sdk".
                names.Add(propAndPathArr[0]);
            }

            return names;
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            // Without an executable or search paths this returns null. When nothing is found it
            // returns an empty list.
            if (string.IsNullOrEmpty(Executable) || SearchPaths == null)
                return null;

            var result = new List<PropertyInfo>();
            foreach (var searchPath in SearchPaths)
            {
                var expanded = EnvironmentVariableUtilities.ExpandEnvironmentVariables(searchPath);
                foreach (var unexpandedDir in expanded.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var dir = unexpandedDir.Trim().RemoveQuotes();
                    // Invalid characters are only logged, and the directory is still tried.
                    if (PathUtilities.CheckForInvalidPathChars(dir))
                    {
                        Log.Write.Warning("Path Finder Plugin", "The search path '{0}' (expanded to '{1}') for property collector namespace '{2}' contains invalid path characters.", searchPath, dir, @namespace);
                    }

                    var mainPath = PathUtilities.Combine(dir, Executable);
                    if (string.IsNullOrEmpty(mainPath))
                        continue;

                    // If the executable is not inside the directory, the entry itself is accepted
                    // when it names an existing file. This lets a search path point straight at
                    // the executable.
                    if (!File.Exists(mainPath))
                    {
                        if (!File.Exists(dir))
                            continue;

                        mainPath = dir;
                    }

                    result.Add(new PropertyInfo(@namespace, PropertyName, mainPath, ElementType.Text));
                    // The folder value is the search entry after trimming and quote removal, not a
                    // path derived from mainPath.
                    if (RegisterFolder && !string.IsNullOrEmpty(FolderPropertyName))
                        result.Add(new PropertyInfo(@namespace, FolderPropertyName, dir, ElementType.Text));

                    if (ExtractVersionInfo)
                    {
                        var propertyNamesForScheme = GetPropertyNamesForScheme();
                        var values = GetVersionFromFile(mainPath);
                        result.Add(new PropertyInfo(@namespace, "Version", string.Join(".", values), ElementType.Text));
                        for (var i = 0; i < Math.Min(propertyNamesForScheme.Length, values.Length); i++)
                        {
                            result.Add(new PropertyInfo(@namespace, propertyNamesForScheme[i] + "Version", values[i], ElementType.Constant));
                        }
                    }

                    foreach (var propAndPath in ExtraProperties)
                    {
                        if (string.IsNullOrEmpty(propAndPath))
                            continue;

                        var propAndPathArr = propAndPath.Split(new[] { '=' });

                        if (propAndPathArr.Length < 1)
                            continue;

                        // With no '=' or nothing after it, the value is the directory, published
                        // only if it exists as a directory. Otherwise the relative path is
                        // combined with the directory and must exist as a file.
                        if (propAndPathArr.Length < 2 || string.IsNullOrEmpty(propAndPathArr[1]))
                        {
                            mainPath = dir;
                            if (!Directory.Exists(dir))
                                continue;
                        }
                        else
                        {
                            mainPath = Path.Combine(dir, propAndPathArr[1]);
                            if (!File.Exists(mainPath))
                                continue;
                        }

                        // The name is the segment after the last dot, and the namespace is
                        // everything before that dot. For "Tools.Sdk=bin\sdk.dll" the namespace is
                        // "Tools", the name is "Sdk" and the value is dir\bin\sdk.dll.
                        var propertyName = propAndPathArr[0].Split(new[] { '.' }).ToList().LastOrDefault();
                        if (string.IsNullOrEmpty(propertyName))
                            continue;

                        // For an undotted name such as "Sdk", the length 3 minus 4 is -1, which
                        // Math.Max clamps to 0. That gives an empty namespace, which falls back to
                        // the collector's own namespace.
                        var @namespaceForExtraProp = propAndPathArr[0].Substring(0, Math.Max(0, propAndPathArr[0].Length - (propertyName.Length + 1)));
                        if (string.IsNullOrEmpty(@namespaceForExtraProp))
                        {
                            @namespaceForExtraProp = @namespace;
                        }

                        result.Add(new PropertyInfo(@namespaceForExtraProp, propertyName, mainPath, ElementType.Text));
                    }

                    // The first directory that yields a match ends the whole search, so later
                    // directories and search paths are never checked.
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// This returns the four parts of the file's version resource as strings, taken from either
        /// the file or the product version. Any other VersionType throws. The method is virtual, so
        /// a subclass can supply the parts itself.
        /// </summary>
        protected virtual string[] GetVersionFromFile(string path)
        {
            var version = FileVersionInfo.GetVersionInfo(path);
            switch (VersionType)
            {
                case VersionType.File:
                    return new[] { version.FileMajorPart.ToString(), version.FileMinorPart.ToString(), version.FileBuildPart.ToString(), version.FilePrivatePart.ToString() };

                case VersionType.Product:
                    return new[] { version.ProductMajorPart.ToString(), version.ProductMinorPart.ToString(), version.ProductBuildPart.ToString(), version.ProductPrivatePart.ToString() };

                default:
                    throw new InvalidOperationException($"The version type '{VersionType}' is not supported.");
            }
        }

        /// <summary>
        /// This maps the scheme to name prefixes. Win32 and Managed differ only in their last two
        /// positions: Release then Build, against Build then Revision. A custom format
        /// "Major,,Minor.Patch" yields Major, Minor and Patch, because empty entries are dropped.
        /// An empty custom format throws.
        /// </summary>
        private string[] GetPropertyNamesForScheme()
        {
            switch (Scheme)
            {
                case VersionScheme.Win32:
                    return new[] { "Major", "Minor", "Release", "Build" };

                case VersionScheme.Managed:
                    return new[] { "Major", "Minor", "Build", "Revision" };

                case VersionScheme.Custom:
                    if (string.IsNullOrEmpty(CustomSchemeFormat))
                        throw new InvalidOperationException("The custom scheme format has not been configured.");
                    return CustomSchemeFormat.Split(new[] { '.', ',' }, StringSplitOptions.RemoveEmptyEntries);

                default:
                    throw new InvalidOperationException($"The versioning scheme '{Scheme}' is not supported.");
            }
        }

        public override string Description
        {
            get
            {
                // A null SearchPaths is shown as an empty list instead of failing.
                var searchPaths = string.Join(", ", SearchPaths ?? new string[0]);
                return $"Finds the executable '{Executable}' in any of the following locations '{searchPaths}'.";
            }
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new PathDescriptor(@namespace, this);
        }
    }

    /// <summary>
    /// Descriptor for PathFinderPlugIn. The factory passed to the base class builds descriptors of
    /// the same type for a namespace and plug-in.
    /// </summary>
    public class PathDescriptor : PropertyCollectorDescriptor<PathFinderPlugIn>
    {
        public PathDescriptor(string @namespace, PathFinderPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new PathDescriptor(n, p))
        {
        }
    }
}
