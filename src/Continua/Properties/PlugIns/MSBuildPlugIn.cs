#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Common;
using Continua.Properties.PlugIns.Generated;
using Continua.Querying;
using Continua.Querying.Descriptors;
using Continua.Shared.Exceptions;
using Continua.API.PlugIns;
using Microsoft.Win32;

#endregion Using Directives

namespace Continua.Properties.PlugIns
{
    /// <summary>
    /// Plug-in to find the MSBuild binary
    /// </summary>
    [Serializable]
    [PlugIn("Compilers", "MSBuild")]
    public class MSBuildPlugIn : PropertyCollectorPlugIn
    {
        #region Properties

        /// <summary>
        /// The MSBuild registry key
        /// </summary>
        private const string RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MSBuild\";

        /// <summary>
        /// The MSBuild registry key for 64-bit machines using the WOW64 sub-system
        /// </summary>
        private const string RegistryKey_WoW64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\MSBuild\";

        /// <summary>
        /// Specifies the version of MSBuild
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Behaviour", "MSBuild Version", Default = "MSBuild40", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public MSBuildVersion Version { get; set; }

        #endregion

        #region PropertyCollectorPlugIn Members

        /// <summary>
        /// Gets the property names available from this <see cref="PropertyCollectorPlugIn"/>
        /// </summary>
        /// <returns>All of the possible properties names from this plug-in</returns>
        public override IEnumerable<string> GetPropertyNames()
        {
            // These names must match the ones added in GetPropertyValues. A name is only published
            // if its folder was found.
            return new[] { "Path", "PathX86", "PathX64" };
        }

        /// <summary>
        /// Gets the property values
        /// </summary>
        /// <param name="namespace">The namespace</param>
        /// <returns>The found property values</returns>
        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            // An empty list means no MSBuild was found for the chosen version.
            List<PropertyInfo> properties = new List<PropertyInfo>();

            // if 2.0 or 3.5, then we'll find the .NET version (2.0, 3.0, or 3.5).
            // if 4.0 we need to check the explicit registry setting because there
            // are extra msbuild assemblies that may be required that we can't get 
            // to from the .NET folder.
            if (Version <= MSBuildVersion.MSBuild35)
            {
                // Only MSBuild20 and MSBuild35 reach this branch, so the MSBuild40 case and the
                // DotNet40 starting value are never used here.
                FrameworkVersion version = FrameworkVersion.DotNet40;
                switch (Version)
                {
                    case MSBuildVersion.MSBuild20:
                        version = FrameworkVersion.DotNet20;
                        break;
                    case MSBuildVersion.MSBuild35:
                        version = FrameworkVersion.DotNet35;
                        break;
                    case MSBuildVersion.MSBuild40:
                        version = FrameworkVersion.DotNet40;
                        break;
                }

                // For these versions MSBuild lives in the framework folder. Each platform is added
                // only if that directory exists.
                string dotNetMSBuildPath = DotNetFrameworkPlugIn.GetFrameworkPath(version, Platform.Default);
                if (Directory.Exists(dotNetMSBuildPath))
                    properties.Add(new PropertyInfo(@namespace, "Path", dotNetMSBuildPath));

                dotNetMSBuildPath = DotNetFrameworkPlugIn.GetFrameworkPath(version, Platform.X86);
                if (Directory.Exists(dotNetMSBuildPath))
                    properties.Add(new PropertyInfo(@namespace, "PathX86", dotNetMSBuildPath));

                dotNetMSBuildPath = DotNetFrameworkPlugIn.GetFrameworkPath(version, Platform.X64);
                if (Directory.Exists(dotNetMSBuildPath))
                    properties.Add(new PropertyInfo(@namespace, "PathX64", dotNetMSBuildPath));
            }
            else
            {
                // Versions above 3.5 use the registry instead. Any version not in the switch falls
                // back to "4.0".
                string msBuildVersion = VersionToRegString(Version);

                // A 64-bit process reads the Wow6432Node key, so the 32-bit MSBuild registration
                // is read. For example, "4.0" becomes ...\Wow6432Node\Microsoft\MSBuild\4.0.
                string baseRegPath = (Environment.Is64BitProcess ? RegistryKey_WoW64 : RegistryKey) + msBuildVersion;

                // get MSBuild install folder
                string targetsFolder = Registry.GetValue(baseRegPath, "MSBuildOverrideTasksPath", null) as string;
                // A missing value comes back as null, and Directory.Exists(null) is false, so
                // nothing is published.
                if (Directory.Exists(targetsFolder))
                {
                    // The trailing backslash makes the x64 value end in a separator, for example
                    // C:\x\amd64\.
                    var x64Folder = Path.Combine(targetsFolder, @"amd64\");

                    // Path is platform dependant
                    var platformTargetsFolder = Environment.Is64BitProcess ? x64Folder : targetsFolder;
                    // "Path" follows the bitness of the running process, not of the OS.
                    properties.Add(new PropertyInfo(@namespace, "Path", platformTargetsFolder));
                    properties.Add(new PropertyInfo(@namespace, "PathX86", targetsFolder));
                    properties.Add(new PropertyInfo(@namespace, "PathX64", x64Folder));
                }
            }

            return properties;
        }

        #endregion

        #region PlugIn Members

        /// <summary>
        /// The description of this <see cref="PropertyCollectorPlugIn">PropertyCollector's</see> function
        /// </summary>
        public override string Description
        {
            // Uses the enum name, for example "Find the MSBuild MSBuild40".
            get { return "Find the MSBuild " + Version; }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Converts the version to the registry value string
        /// </summary>
        /// <param name="version">The version to convert</param>
        /// <returns>The string as used in the registry</returns>
        private string VersionToRegString(MSBuildVersion version)
        {
            // Maps the enum to the registry subkey name. Any value not listed falls back to "4.0".
            switch (version)
            {
                case MSBuildVersion.MSBuild20:
                    return "2.0";
                case MSBuildVersion.MSBuild35:
                    return "3.5";
                case MSBuildVersion.MSBuild40:
                    return "4.0";
                case MSBuildVersion.MSBuild12:
                    return "12.0";
                default:
                    return "4.0";
            }
        }

		public override IHierarchicalDescriptor GetDescriptor(string @namespace)
		{
			return new MSBuildDescriptor(@namespace, this);
		}

        #endregion
    }

	/// <summary>
	/// Represents an MSBuildPlugIn in a form suitable for use in queries and for presentation to the user.
	/// </summary>
	/// <seealso cref="MSBuildPlugIn" />
	public class MSBuildDescriptor : PropertyCollectorDescriptor<MSBuildPlugIn>
	{
		/// <summary>
		/// Instantiates a new MSBuildDescriptor
		/// </summary>
		/// <param name="namespace">The namespace of comming properties</param>
		/// <param name="plugin">The plugin to hold</param>
		public MSBuildDescriptor( string @namespace, MSBuildPlugIn plugin ) : base( @namespace, plugin, ( n, p ) => new MSBuildDescriptor( n, p ) )
		{
		}
	}
}
