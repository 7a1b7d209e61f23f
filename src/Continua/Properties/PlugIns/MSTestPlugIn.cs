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
using Continua.API.PlugIns;
using Microsoft.Win32;
using Continua.Shared.Exceptions;

#endregion Using Directives

namespace Continua.Properties.PlugIns
{
    /// <summary>
    /// Plug-in to find the path to an MSTest executable.
    /// </summary>
    [Serializable]
    [PlugIn( "Compilers", "MSTest" )]
    public class MSTestPlugIn : PropertyCollectorPlugIn
    {
        /// <summary>
        /// Define the possible search keys
        /// </summary>
        private readonly string[] keyNames = new[] { "VB", "VC", "VC#", "F#" };

        #region Properties

		/// <summary>
		/// The version of MSTest to find.
		/// </summary>
		[DataMember( Order = 1 )]
		[PlugInProperty( "Options", "Version", Default = "VS2010", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof( EnumPlugInPropertyValueOptionsGetter ) )]
		public MSTestVersion Version { get; set; }

		/// <summary>
        /// The base registry path x86
        /// </summary>
        private const string baseRegPathx86 = @"SOFTWARE\Microsoft\VisualStudio\";

        /// <summary>
        /// The base registry path x64
        /// </summary>
        private const string baseRegPathx64 = @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\";

		#endregion Properties

        #region PropertyCollectorPlugIn Members

        /// <summary>
        /// Gets the possible property names of this <see cref="PropertyCollectorPlugIn"/>
        /// </summary>
        /// <returns>An enumeration of all possible property names</returns>
        public override IEnumerable<string> GetPropertyNames()
        {
            // The value is added under the key "path" in lower case, while this list says "Path".
            // Lookups depend on how names are compared.
            return new[] { "Path" };
        }

        /// <summary>
        /// Gets the property values
        /// </summary>
        /// <param name="namespace">The namespace</param>
        /// <returns>The property values</returns>
        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            List<PropertyInfo> properties = new List<PropertyInfo>();

            // Returns null for versions not in the switch or when no Visual Studio language
            // workload is registered. Nothing is published in either case.
            string msTestPath = GetInstallPath(Version);
            if (!String.IsNullOrEmpty(msTestPath))
            {
                // Path.Combine throws on invalid path characters in the registry value. That error
                // is wrapped so the message names the bad path.
                try
                {
                    //add the mstest.exe file itself, if the path is valid.
                    msTestPath = Path.Combine(msTestPath, "mstest.exe");
                }
                catch (Exception e)
                {
                    throw new PlugInExecutionException(String.Format("The path to the MSTest executable '{0}' is invalid. {1}", msTestPath, e.Message));
                }
                properties.Add(new PropertyInfo(@namespace, "path", msTestPath));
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
            get { return "Path to " + Version + "'s mstest.exe"; }
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Returns the install path for the MSTest base folder.
        /// </summary>
        /// <param name="version">the version of MSTest being reference</param>
        /// <returns>the install path</returns>
        private string GetInstallPath(MSTestVersion version)
        {
            // Stays empty for any version not mapped below, and that ends the lookup with null.
            string versionString = "";
            string baseRegPath = "";
            string installPath;

            //validates the version
            switch (version)
            {
                case MSTestVersion.VS2005:
                    versionString = "8.0";
                    break;
                case MSTestVersion.VS2008:
                    versionString = "9.0";
                    break;
                case MSTestVersion.VS2010:
                    versionString = "10.0";
                    break;
                case MSTestVersion.VS2012:
                    versionString = "11.0";
                    break;
            }
            // Checked before any registry access, so versions not in the switch never touch the
            // registry.
            if (String.IsNullOrEmpty(versionString)) return null;

            //validates OS using actual runtime, not registry
            baseRegPath = Environment.Is64BitProcess ? baseRegPathx64 : baseRegPathx86;

            // For example, VS2010 on a 64-bit process gives
            // SOFTWARE\Wow6432Node\Microsoft\VisualStudio\10.0.
            baseRegPath += versionString;

            // VS2005 requires additional verification to ensure it's installed
            if (version >= MSTestVersion.VS2005)
            {
                // Every mapped version meets the condition above, so this Setup check always runs
                // and the else branch is never reached.
                RegistryKey localMachineRegKey = Registry.LocalMachine;
                RegistryKey key = localMachineRegKey.OpenSubKey(baseRegPath + @"\Setup");
                if (key != null)
                {
                    String[] subKeyNames = key.GetSubKeyNames();
                    // The subkey names are copied into an array before the key is closed, so the
                    // loop does not need the open key.
                    key.Close();
                    foreach (string keyName in subKeyNames)
                    {
                        // The install is accepted only if a VB, VC, VC# or F# setup subkey exists.
                        // The first match returns, and it may still return null if InstallDir is
                        // missing.
                        if (keyNames.Contains(keyName))
                        {
                            baseRegPath = Environment.Is64BitProcess ? baseRegPathx64 : baseRegPathx86;
                            baseRegPath += versionString;
                            installPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + baseRegPath, "InstallDir", null) as string;
                            return installPath;
                        }
                    }
                }
                // Closing Registry.LocalMachine only happens on this path. The matched-key return
                // above skips it.
                localMachineRegKey.Close();
                return null;
            }
            else
            {
                installPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + baseRegPath, "InstallDir", null) as string;
            }

            return installPath;
        }
		#endregion 

		/// <summary>
		/// The descriptor wraps this instance for queries and display.
		/// </summary>
		public override IHierarchicalDescriptor GetDescriptor( string @namespace )
		{
			return new MSTestDescriptor( @namespace, this );
		}
	}

	/// <summary>
	/// Represents an MSTestPlugIn in a form suitable for use in queries and for presentation to the user.
	/// </summary>
	/// <seealso cref="MSTestPlugIn" />
	public class MSTestDescriptor : PropertyCollectorDescriptor<MSTestPlugIn>
	{
		/// <summary>
		/// Instantiates a new MSTestDescriptor
		/// </summary>
		/// <param name="namespace">The namespace of comming properties</param>
		/// <param name="plugin">The plugin to hold</param>
		public MSTestDescriptor( string @namespace, MSTestPlugIn plugin ) : base( @namespace, plugin, ( n, p ) => new MSTestDescriptor( n, p ) )
		{
		}
	}
}
