/*
 * Reads the file or product version of a file at a user-entered path and splits it into numeric
 * properties, plus one text property holding the whole version. The chosen scheme supplies the
 * property names, in order, for the four version parts. GetPropertyNames, GetPropertyTypes and
 * Description derive names from the scheme alone. GetPropertyValues expands environment variables
 * in the path, reads the parts through GetVersionFromFile and pairs them with those names. Scheme
 * and version type default to Win32 and File.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using Alphaleonis.Win32.Filesystem;

using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Generic", "File Version")]
    [PlugInCategoryDescription("Path", "Gets the file or product version of the specified file.")]
    public class FileVersionPlugIn : PropertyCollectorPlugIn
    {
        /// <summary>
        /// Appended to every scheme part name, and used alone as the name of the full-version
        /// property.
        /// </summary>
        private const string VersionPostfix = "Version";
        public FileVersionPlugIn()
        {
            Scheme = VersionScheme.Win32;
            VersionType = VersionType.File;
        }

        [PlugInProperty("Path", "Path", IsRequired = true,
            HoverInformation = "Note that environment variables e.g. %HOME% can be used and will be expanded.")]
        public string FilePath
        {
            get;
            set;
        }

        [PlugInProperty("Behavior", "Version Type", Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public VersionType VersionType
        {
            get;
            set;
        }

        [PlugInProperty("Naming", "Version Scheme", Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            HoverInformation = "The version will be split is to four parts.\nIf the Win32 version scheme is used these parts will be assigned to the properties MajorVersion, MinorVersion, ReleaseVersion and BuildVersion.\n If the Managed version scheme is used these parts will be assigned to the properties MajorVersion, MinorVersion, BuildVersion and RevisionVersion.\nYou can also define a custom scheme format. This format is a list of version property names separated by dots or commas. Each name will be suffixed with Version.")]
        public VersionScheme Scheme
        {
            get;
            set;
        }

        [PlugInProperty("Naming", "Scheme Format", IsRequired = true, PlaceHolderText = "Major.Minor.Revision.Build",
            DependencyFieldName = "Scheme", DependencyValue = "Custom",
            Description = "Specify the names of the properties you want the version numbers to be extracted to. e.g. \"Major.Minor.Revision.Build\". Each name will be suffixed with " +
                          VersionPostfix + ".")]
        [VisibilityRule("Scheme", PlugInRuleOperator.EqualTo, "Custom")]
        public string CustomSchemeFormat
        {
            get;
            set;
        }

        public override IEnumerable<string> GetPropertyNames()
        {
            // The full-version name comes first, then one name per scheme part; for Win32 that is
            // Version followed by the Pascal-cased major, minor, release and build names, each
            // ending in Version.
            var retVal = new List<string> {VersionPostfix};
            retVal.AddRange(GetPropertyNamesForScheme().Select(n => n.ToPascalCase(true) + VersionPostfix));
            return retVal;
        }

        public override IList<PropertyInfo> GetPropertyTypes()
        {
            var retVal = new List<PropertyInfo>();
            // Names built from scheme parts end in Version and are longer than it, so each of them
            // is Numeric; only the bare Version falls through to Text.
            foreach (var name in GetPropertyNames())
            {
                // the full version is a String
                var type = name.EndsWith(VersionPostfix) && name != VersionPostfix
                               ? ElementType.Numeric
                               : ElementType.Text;
                retVal.Add(new PropertyInfo(name, type));
            }
            return retVal;
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var retVal = new List<PropertyInfo>();
            string expandedPath = null;
            try
            {
                // Expanded before the existence check so %VAR% references in the path resolve;
                // expandedPath stays null if expansion throws, which is why the log falls back to
                // FilePath.
                expandedPath = EnvironmentVariableUtilities.ExpandEnvironmentVariables(FilePath);
                // A missing file is not an error: the method returns an empty list.
                if (File.Exists(expandedPath))
                {
                    var names = GetPropertyNamesForScheme();
                    var versionVals = GetVersionFromFile(expandedPath);
                    var upper = Math.Min(names.Length, versionVals.Length);
                    for (int i = 0; i < upper; i++)
                    {
                        retVal.Add(new PropertyInfo(@namespace, names[i].ToPascalCase(true) + VersionPostfix, versionVals[i],
                                                    ElementType.Numeric, false));
                    }
                    // always return a version element too
                    var fullVersion = string.Join(@".", versionVals);
                    retVal.Add(new PropertyInfo(@namespace, VersionPostfix, fullVersion, ElementType.Text, false));
                }
            }
            catch
            {
                // Any exception in the block, including the missing custom format from
                // GetPropertyNamesForScheme, is logged with the best-known path and rethrown
                // unchanged by the bare throw.
                Log.Write.Warning("Property Collectors",
                                  "Invalid path '{0}' found when getting file version property values for property collector namespace '{1}'",
                                  expandedPath ?? FilePath, @namespace);
                throw;
            }
            return retVal;
        }

        public override string Description
        {
            get
            {
                // GetPropertyNames runs here, so with the Custom scheme and no format this getter
                // throws InvalidOperationException too.
                return string.Format("Extracts the {0:g} version from the file '{1}' into properties: {2}.", VersionType, FilePath,
                                     string.Join(@", ", GetPropertyNames()));
            }
        }

        private string[] GetPropertyNamesForScheme()
        {
            // Each array names the four parts in the order GetVersionFromFile returns them. Win32
            // therefore puts the third part in release and the fourth in build, while Managed puts
            // them in build and revision.
            switch (Scheme)
            {
                case VersionScheme.Win32:
                    return new[] {@"major", @"minor", @"release", @"build"};
                case VersionScheme.Managed:
                    return new[] {@"major", @"minor", @"build", @"revision"};
                case VersionScheme.Custom:
                    {
                        if (string.IsNullOrEmpty(CustomSchemeFormat))
                        {
                            throw new InvalidOperationException("The custom scheme format has not been configured.");
                        }
                        // Dots and commas both separate names and empty entries are dropped, so
                        // "Major..Minor,Build" gives three names; a format made only of separators
                        // passes the check above and yields no names, leaving just Version.
                        return CustomSchemeFormat.Split(new[] {@".", @","}, StringSplitOptions.RemoveEmptyEntries);
                    }
                default:
                    throw new InvalidOperationException(string.Format("The versioning scheme '{0}' is not supported.",
                                                                      Scheme));
            }
        }

        /// <summary>
        /// Returns the four parts as strings in major, minor, build, private order from
        /// FileVersionInfo; being virtual, a subclass can supply the parts without reading a file.
        /// </summary>
        protected virtual string[] GetVersionFromFile(string expandedPath)
        {
            var info = FileVersionInfo.GetVersionInfo(expandedPath);
            switch (VersionType)
            {
                case VersionType.File:
                    return new[]
                    {
                        info.FileMajorPart.ToString(),
                        info.FileMinorPart.ToString(),
                        info.FileBuildPart.ToString(),
                        info.FilePrivatePart.ToString()
                    };
                case VersionType.Product:
                    return new[]
                    {
                        info.ProductMajorPart.ToString(),
                        info.ProductMinorPart.ToString(),
                        info.ProductBuildPart.ToString(),
                        info.ProductPrivatePart.ToString(),
                    };
                default:
                    throw new InvalidOperationException(string.Format("The version type '{0}' is not supported.",
                                                                      VersionType));
            }
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new FileVersionDescriptor(@namespace, this);
        }
    }

    public class FileVersionDescriptor : PropertyCollectorDescriptor<FileVersionPlugIn>
    {
        public FileVersionDescriptor(string @namespace, FileVersionPlugIn plugin) : base(@namespace, plugin, (n, p) => new FileVersionDescriptor(n, p))
        {
        }
    }
}
