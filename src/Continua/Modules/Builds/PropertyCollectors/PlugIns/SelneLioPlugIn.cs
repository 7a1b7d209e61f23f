/*
 * Finds a given major version of SelneLio through its Directory registry value and, if FBCMD.exe
 * exists in that folder, reports the executable's path and its product version, both whole and
 * part by part. Nothing is returned when the registry value is absent or empty, or when the
 * executable is not there. A descriptor class ties a namespace to the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Microsoft.Win32;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn( "Applications", "SelneLio" )]
    [PlugInCategoryDescription("Behaviour", "Gets the path and version details of the specified major version of SelneLio.")]
    public class SelneLioPlugIn : PropertyCollectorPlugIn
    {
        /// <summary>
        /// The major version is appended as "N.0", e.g. Version 8 reads the key
        /// ...\SelneLio\8.0.
        /// </summary>
        private const string RegistryKey = @"HKEY_LOCAL_MACHINE\Software\RentaRel\SelneLio\";
        /// <summary>
        /// Used when the process is 64-bit, so the 32-bit registry view is read explicitly; a
        /// 32-bit process reads the plain key, which the registry redirector maps to the same view.
        /// </summary>
        private const string RegistryKey_WoW64 = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\RentaRel\SelneLio\";
        private const string Executable = @"FBCMD.exe";

        /// <summary>
        /// A required whole number; it is formatted with one zero decimal to name the registry
        /// subkey.
        /// </summary>
        [PlugInProperty( "Behaviour", "Version", Type = PlugInPropertyType.Numeric, IsRequired = true )]
        public int Version { get; set; }

        public override IEnumerable<string> GetPropertyNames()
        {
            return new[] { "Version", "MajorVersion", "MinorVersion", "ReleaseVersion", "BuildVersion", "Path" };
        }

        public override IList<PropertyInfo> GetPropertyValues( string @namespace )
        {
            var values = new List<PropertyInfo>();

            // Invariant culture keeps a dot in "8.0" even where the current culture uses a decimal
            // comma.
            var special = Version.ToString( "0.0", CultureInfo.InvariantCulture );

            // Registry.GetValue gives null when the key is absent, and the cast gives null for a
            // non-string value, so both lead to an empty result.
            var directory = Registry.GetValue( ( Environment.Is64BitProcess ? RegistryKey_WoW64 : RegistryKey ) + special, "Directory", null ) as string;

            if ( !string.IsNullOrEmpty( directory ) )
            {
                var path = PathUtilities.Combine( directory, Executable );

                if ( File.Exists( path ) )
                {
                    // Executable Path
                    values.Add( new PropertyInfo( @namespace, "Path", path, ElementType.Text ) );

                    // Retrieve version
                    var versionInfo = FileVersionInfo.GetVersionInfo( path );
                    var versionString = String.Join( ".", versionInfo.ProductMajorPart, versionInfo.ProductMinorPart, versionInfo.ProductBuildPart, versionInfo.ProductPrivatePart );
                    values.Add( new PropertyInfo( @namespace, "Version", versionString, ElementType.Text ) );

                    values.Add( new PropertyInfo( @namespace, "MajorVersion", versionInfo.ProductMajorPart.ToString(), ElementType.Text ) );
                    values.Add( new PropertyInfo( @namespace, "MinorVersion", versionInfo.ProductMinorPart.ToString(), ElementType.Text ) );
                    values.Add( new PropertyInfo( @namespace, "ReleaseVersion", versionInfo.ProductBuildPart.ToString(), ElementType.Text ) );
                    values.Add( new PropertyInfo( @namespace, "BuildVersion", versionInfo.ProductPrivatePart.ToString(), ElementType.Text ) );
                }
            }

            return values;
        }

        public override string Description
        {
            get { return $"Finds the path and version details of SelneLio {Version}."; }
        }

        public override IHierarchicalDescriptor GetDescriptor( string @namespace )
        {
            return new SelneLioDescriptor( @namespace, this );
        }
    }

    /// <summary>
    /// Descriptor for the SelneLio plug-in; the lambda lets the base create further descriptors of
    /// this type from a namespace and a plug-in.
    /// </summary>
    public class SelneLioDescriptor : PropertyCollectorDescriptor<SelneLioPlugIn>
    {
        public SelneLioDescriptor( string @namespace, SelneLioPlugIn plugin ) : base( @namespace, plugin, ( n, p ) => new SelneLioDescriptor( n, p ) )
        {
        }
    }
}
