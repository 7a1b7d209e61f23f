/*
 * Reports the path of the installed SelneLio command-line executable and its product version, for
 * the major version held in Version. GetPropertyValues reads the install directory from the
 * registry and checks that the executable exists there. It then returns the path and version parts
 * as text properties under the given namespace. GetPropertyNames lists the same properties with
 * capitalised names, and GetDescriptor wraps the plug-in in a SelneLioDescriptor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Continua.Common.Expressions;
using Continua.Querying.Descriptors;
using Continua.API.PlugIns;
using Continua.Shared.Utils;
using Microsoft.Win32;

namespace Continua.Properties.PlugIns
{
    /// <summary>
    ///  SelneLio installed PlugIn
    /// </summary>
    [Serializable]

    [PlugIn(Category = "Applications", Name = "SelneLio")]
    public class SelneLioPlugIn : PropertyCollectorPlugIn
    {
        /// <summary>
        /// The version string is appended to these keys, which is why both end with a backslash.
        /// </summary>
        private const string RegistryKey = @"HKEY_LOCAL_MACHINE\Software\RentaRel\SelneLio\";
        private const string RegistryKey_WoW64 = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\RentaRel\SelneLio\";
        private const string Executable = "FBCMD.exe";

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        [PlugInProperty("Behavior", "Version", Type = PlugInPropertyType.Integer, IsRequired = true)]
        public int Version { get; set; }

        /// <summary>
        /// Gets the descriptive names exposed by a property collector.
        /// </summary>
        public override IEnumerable<string> GetPropertyNames()
        {
            return new[] { "Version", "MajorVersion", "MinorVersion", "ReleaseVersion", "BuildVersion", "Path" };
        }

        /// <summary>
        /// Gets a list of namespaced property information from the specified namespace.
        /// </summary>
        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            List<PropertyInfo> properties = new List<PropertyInfo>();

            // Formatting an integer with "0.0" adds one decimal place, so Version 5 gives "5.0"
            // and the key ends in SelneLio\5.0. The invariant culture keeps the separator a dot.
            string version = Version.ToString("0.0", CultureInfo.InvariantCulture);
            // A 64-bit process looks under the Wow6432Node branch, which Windows uses for 32-bit
            // registrations. A 32-bit process reads the plain key.
            string registryName = Environment.Is64BitProcess ? RegistryKey_WoW64 + version : RegistryKey + version;
            // Registry.GetValue returns null when the key is missing and the given default when
            // the value is missing. The as cast turns a non-string value into null, so each of
            // these cases ends with an empty list.
            string directoryPath = Registry.GetValue(registryName, "Directory", null) as string;

            if (!string.IsNullOrEmpty(directoryPath))
            {
                string executablePath = PathUtilities.Combine(directoryPath, new[] { Executable });
                if (File.Exists(executablePath))
                {
                    properties.Add(new PropertyInfo(@namespace, "path", executablePath, ElementType.Text));

                    var versionInfo = FileVersionInfo.GetVersionInfo(executablePath);

                    string productVersion = String.Join(".",
                        versionInfo.ProductMajorPart.ToString(),
                        versionInfo.ProductMinorPart.ToString(),
                        versionInfo.ProductBuildPart.ToString(),
                        versionInfo.ProductPrivatePart.ToString());

                    // These names are lower case, unlike the capitalised ones from
                    // GetPropertyNames.
                    properties.Add(new PropertyInfo(@namespace, "version", productVersion, ElementType.Text));
                    properties.Add(new PropertyInfo(@namespace, "majorversion", versionInfo.ProductMajorPart.ToString(), ElementType.Text));
                    properties.Add(new PropertyInfo(@namespace, "minorversion", versionInfo.ProductMinorPart.ToString(), ElementType.Text));
                    properties.Add(new PropertyInfo(@namespace, "releaseversion", versionInfo.ProductBuildPart.ToString(), ElementType.Text));
                    properties.Add(new PropertyInfo(@namespace, "buildversion", versionInfo.ProductPrivatePart.ToString(), ElementType.Text));
                }
            }

            // The list is empty when the directory or the executable is not found. Otherwise it
            // holds the path and all five version entries.
            return properties;
        }

        /// <summary>
        /// Gets the plug-in description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public override string Description
        {
            get { return string.Format("Find the version of the path to SelneLio {0}.", Version); }
        }

        /// <summary>
        /// Get the <see cref="Descriptor"/> factory method.
        /// </summary>
        /// <param name="namespace">The namespace.</param>
        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new SelneLioDescriptor(@namespace, this);
        }        
    }

    /// <summary>
    /// Passes the base class a factory that builds another SelneLioDescriptor from a namespace and
    /// a plug-in.
    /// </summary>
    public class SelneLioDescriptor
        : PropertyCollectorDescriptor<SelneLioPlugIn>
    {
        public SelneLioDescriptor(string @namespace, SelneLioPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new SelneLioDescriptor(n, p))
        { }
    }
}
