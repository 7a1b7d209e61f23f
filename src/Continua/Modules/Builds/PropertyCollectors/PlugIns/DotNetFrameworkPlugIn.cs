/*
 * Reports whether a chosen .NET Framework version is installed on the local machine by reading the
 * NDP setup keys under HKEY_LOCAL_MACHINE. If it is installed, the code emits the service pack, a
 * full-or-client flag, the release number and the existing framework folders as text properties.
 * GetPropertyValues calls CheckVersionInstalled, which maps the selected version to a registry
 * subkey and, for 4.x versions, defers to CheckNdpKey to compare the Release value with the
 * selected version. Only after that succeeds are folder paths built by GetFrameworkPath and
 * checked on disk. A descriptor class ties a namespace to the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.PlugIns;
using Microsoft.Win32;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Compilers", "DotNetFramework")]
    [PlugInCategoryDescription("Behaviour", "Gets the paths and installation details for the specified .Net Framework version.")]
    public class DotNetFrameworkPlugIn : PropertyCollectorPlugIn
    {
        /// <summary>
        /// Selected from the enum's names and defaults to DotNet472; a value outside the members
        /// listed in CheckVersionInstalled makes the plug-in report nothing.
        /// </summary>
        [PlugInProperty("Behaviour", "Framework Version", Default = "DotNet472", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [DataMember(Order = 1)]
        public FrameworkVersion FrameworkVersion { get; set; }

        public override IEnumerable<string> GetPropertyNames()
        {
            // These are all the names GetPropertyValues can emit; each of the three path pairs
            // appears only when its folder exists.
            return new[] { "FrameworkPath", "FrameworkPathX86", "FrameworkPathX64", "Path", "PathX86", "PathX64", "Installed", "SP", "IsFull", "Release" };
        }

        /// <summary>
        /// Returns true when the selected version is installed, with servicePack, isFull and
        /// release filled in. On false the out values may hold their starting values or those left
        /// by a failed check, and GetPropertyValues ignores them.
        /// </summary>
        protected bool CheckVersionInstalled( out int servicePack, out bool isFull, out int release )
        {
            // The defaults are service pack 0, full install and release 0; the 2.0 and 3.5 branch
            // never changes isFull or release.
            servicePack = 0;
            isFull = true;
            release = 0;

            var productVersion = string.Empty;
            switch ( FrameworkVersion )
            {
                case FrameworkVersion.DotNet20:
                    productVersion = "v2.0.50727";
                    break;
                case FrameworkVersion.DotNet35:
                    productVersion = "v3.5";
                    break;
                case FrameworkVersion.DotNet40:
                case FrameworkVersion.DotNet45:
                case FrameworkVersion.DotNet451:
                case FrameworkVersion.DotNet452:
                case FrameworkVersion.DotNet46:
                case FrameworkVersion.DotNet461:
                case FrameworkVersion.DotNet462:
                case FrameworkVersion.DotNet47:
                case FrameworkVersion.DotNet471:
                case FrameworkVersion.DotNet472:
                case FrameworkVersion.DotNet48:
                    // All 4.x selections share the v4 subkey and are told apart later by the
                    // Release value.
                    productVersion = "v4";
                    break;
            }

            // A version outside the switch leaves productVersion empty and is reported as not
            // installed before any registry access.
            if (string.IsNullOrEmpty(productVersion))
                return false;

            // An empty machine name opens the local machine's HKEY_LOCAL_MACHINE.
            var localKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, string.Empty);
            var ndpKeyString = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";
            using ( var ndpRootKey = localKey.OpenSubKey( ndpKeyString, false ) )
            {
                if ( ndpRootKey == null )
                    return false;

                switch ( FrameworkVersion )
                {
                    case FrameworkVersion.DotNet20:
                    case FrameworkVersion.DotNet35:
                        {
                            using ( var ndpKey = ndpRootKey.OpenSubKey( productVersion, false ) )
                            {
                                if ( ndpKey == null )
                                    return false;

                                // A missing Install value reads as the default 0 and counts as not
                                // installed.
                                if ( (int?)ndpKey.GetValue( "Install", 0 ) == 0 )
                                    return false;

                                // SP defaults to 0 when it is absent.
                                servicePack = (int?)ndpKey.GetValue( "SP", 0 ) ?? 0;
                                return true;
                            }
                        }
                    case FrameworkVersion.DotNet40:
                    case FrameworkVersion.DotNet45:
                    case FrameworkVersion.DotNet451:
                    case FrameworkVersion.DotNet452:
                    case FrameworkVersion.DotNet46:
                    case FrameworkVersion.DotNet461:
                    case FrameworkVersion.DotNet462:
                    case FrameworkVersion.DotNet47:
                    case FrameworkVersion.DotNet471:
                    case FrameworkVersion.DotNet472:
                    case FrameworkVersion.DotNet48:
                        {
                            // See http://msdn.microsoft.com/en-us/library/hh925570.aspx for more info
                            // Check Full
                            var ndpFullKey = productVersion + @"\Full";
                            // The Full subkey is tried first. If it is missing, not installed, or
                            // its release does not fit the selected version, the Client subkey is
                            // tried and isFull becomes false.
                            if ( CheckNdpKey( ndpRootKey, ndpFullKey, out release ) )
                                return true;

                            isFull = false;

                            // Check Client

                            var ndpClientKey = productVersion + @"\Client";
                            // release is overwritten by this second check, so on success it holds
                            // the Client key's value.
                            if ( CheckNdpKey( ndpRootKey, ndpClientKey, out release ) )
                                return true;

                            return false;
                        }
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Opens fullKey below ndpKey and returns true when its Install value is non-zero and its
        /// Release value is consistent with FrameworkVersion. release is set whenever the subkey
        /// exists with Install non-zero, even if the result is false.
        /// </summary>
        private bool CheckNdpKey( RegistryKey ndpKey, string fullKey, out int release )
        {
            release = 0;
            using ( var key = ndpKey.OpenSubKey( fullKey, false ) )
            {
                if ( key == null )
                    return false;

                if ( (int) key.GetValue( "Install", 0 ) == 0 )
                    return false;

                release = (int) key.GetValue( "Release", 0 );

                // 4.0 is accepted with any release, including 0 when the Release value is absent.
                if ( FrameworkVersion == FrameworkVersion.DotNet40 )
                    return true;

                // Unlisted release numbers below 4.8's return false for every version except 4.0.
                switch ( release )
                {
                    // Each case accepts selections from DotNet45 up to an upper bound, compared by
                    // the enum's underlying values. For example, release 461808 accepts DotNet45
                    // through DotNet472 but gives false for DotNet48. This first case accepts only
                    // DotNet45, so DotNet451 with release 378389 ends in false.
                    case 378389:
                        if ( FrameworkVersion == FrameworkVersion.DotNet45 )
                            return true;
                        break;
                    case 378675:
                    case 378758:
                        if ( FrameworkVersion == FrameworkVersion.DotNet45 || FrameworkVersion == FrameworkVersion.DotNet451 )
                            return true;
                        // Returns directly instead of breaking, with the same false result as the
                        // final return.
                        return false;
                    case 379893:
                        if ( FrameworkVersion >= FrameworkVersion.DotNet45 && FrameworkVersion <= FrameworkVersion.DotNet452 )
                            return true;
                        break;
                    case 381029:
                    case 393295:
                    case 393297:
                        if ( FrameworkVersion >= FrameworkVersion.DotNet45 && FrameworkVersion <= FrameworkVersion.DotNet46 )
                            return true;
                        break;
                    case 394254:
                    case 394271:
                        if ( FrameworkVersion >= FrameworkVersion.DotNet45 && FrameworkVersion <= FrameworkVersion.DotNet461 )
                            return true;
                        break;
                    case 394802:
                    case 394806:
                        if ( FrameworkVersion >= FrameworkVersion.DotNet45 && FrameworkVersion <= FrameworkVersion.DotNet462 )
                            return true;
                        break;
                    case 460798:
                    case 460805:
                        if ( FrameworkVersion >= FrameworkVersion.DotNet45 && FrameworkVersion <= FrameworkVersion.DotNet47 )
                            return true;
                        break;
                    case 461308:
                    case 461310:
                        if ( FrameworkVersion >= FrameworkVersion.DotNet45 && FrameworkVersion <= FrameworkVersion.DotNet471 )
                            return true;
                        break;
                    case 461808:
                    case 461814:
                        if ( FrameworkVersion >= FrameworkVersion.DotNet45 && FrameworkVersion <= FrameworkVersion.DotNet472 )
                            return true;
                        break;
                    case 528040:
                    case 528049:
                        // .Net Framework 4.8
                        if ( FrameworkVersion >= FrameworkVersion.DotNet45 && FrameworkVersion <= FrameworkVersion.DotNet48 )
                            return true;
                        break;
                    default:
                        // Unlisted releases from 4.8's onwards are 4.8 or a later 4.x.
                        if ( release >= 528040 && FrameworkVersion >= FrameworkVersion.DotNet45 && FrameworkVersion <= FrameworkVersion.DotNet48 )
                            return true;
                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns an empty list when the version is not installed, so callers see no Installed
        /// property rather than a false one.
        /// </summary>
        public override IList<PropertyInfo> GetPropertyValues( string @namespace )
        {
            var values = new List<PropertyInfo>();

            int servicePack;
            bool isFull;
            int release;

            if ( !CheckVersionInstalled( out servicePack, out isFull, out release ) )
                return values;

            values.Add( new PropertyInfo( @namespace, "Installed", "true", ElementType.Text ) );
            values.Add( new PropertyInfo( @namespace, "SP", servicePack.ToString(), ElementType.Text ) );
            // Lower-cased so the value reads "true" or "false".
            values.Add( new PropertyInfo( @namespace, "IsFull", isFull.ToString().ToLower(), ElementType.Text ) );
            values.Add( new PropertyInfo( @namespace, "Release", release.ToString(), ElementType.Text ) );
            
            // Also, check native (default)
            var defaultPath = GetFrameworkPath( FrameworkVersion, MSBuildBitness.Default );

            // On a 64-bit OS the default folder is Framework64, so FrameworkPath and Path equal
            // the X64 values; each bitness adds its two names with the same path.
            if ( Directory.Exists( defaultPath ) )
            {
                values.Add( new PropertyInfo( @namespace, "FrameworkPath", defaultPath, ElementType.Text ) );
                values.Add( new PropertyInfo( @namespace, "Path", defaultPath, ElementType.Text ) );
            }

            // GetFrameworkPath cannot throw here, because CheckVersionInstalled has already
            // rejected any version outside its switch, which lists the same members as
            // GetFrameworkPath's switch.
            var x86Path = GetFrameworkPath( FrameworkVersion, MSBuildBitness.X86 );

            if ( Directory.Exists( x86Path ) )
            {
                values.Add( new PropertyInfo( @namespace, "FrameworkPathX86", x86Path, ElementType.Text ) );
                values.Add( new PropertyInfo( @namespace, "PathX86", x86Path, ElementType.Text ) );
            }

                var x64Path = GetFrameworkPath( FrameworkVersion, MSBuildBitness.X64 );

            if ( Directory.Exists( x64Path ) )
            {
                values.Add( new PropertyInfo( @namespace, "FrameworkPathX64", x64Path, ElementType.Text ) );
                values.Add( new PropertyInfo( @namespace, "PathX64", x64Path, ElementType.Text ) );
            }

            return values;
        }

        public override string Description
        {
            get { return $"Finds the tools and framework paths, and installation details for {FrameworkVersion}"; }
        }

        /// <summary>
        /// Builds the path without checking that it exists. The bitness picks Framework or
        /// Framework64 under the Windows folder's Microsoft.NET, and the version picks the
        /// subfolder. Example: DotNet461 with X86 gives
        /// &lt;Windows&gt;\Microsoft.NET\Framework\v4.0.30319; every 4.x selection lands in that
        /// same v4.0.30319 folder.
        /// </summary>
        public static string GetFrameworkPath( FrameworkVersion version, MSBuildBitness platform )
        {
            var baseFolder = string.Empty;

            switch ( platform )
            {
                case MSBuildBitness.X86:
                    baseFolder = "Framework";
                    break;
                case MSBuildBitness.X64:
                    baseFolder = "Framework64";
                    break;
                default:
                    // Default follows the operating system's bitness, not the process's.
                    baseFolder = Environment.Is64BitOperatingSystem ? "Framework64" : "Framework";
                    break;
            }

            var windowsPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Windows ), "Microsoft.NET", baseFolder );

            switch ( version )
            {
                case FrameworkVersion.DotNet20:
                    return Path.Combine( windowsPath, "v2.0.50727" );
                case FrameworkVersion.DotNet35:
                    return Path.Combine( windowsPath, "v3.5" );
                case FrameworkVersion.DotNet40:
                case FrameworkVersion.DotNet45:
                case FrameworkVersion.DotNet451:
                case FrameworkVersion.DotNet452:
                case FrameworkVersion.DotNet46:
                case FrameworkVersion.DotNet461:
                case FrameworkVersion.DotNet462:
                case FrameworkVersion.DotNet47:
                case FrameworkVersion.DotNet471:
                case FrameworkVersion.DotNet472:
                case FrameworkVersion.DotNet48:
                    return Path.Combine( windowsPath, "v4.0.30319" );
                default:
                    // Thrown for any enum value the switch does not list.
                    throw new NotSupportedException( $"The framework version '{version}' is not supported." );
            }
        }

        public override IHierarchicalDescriptor GetDescriptor( string @namespace )
        {
            return new DotNetFrameworkDescriptor( @namespace, this );
        }
    }

    /// <summary>
    /// Descriptor for the framework plug-in; the lambda lets the base build further descriptors of
    /// this same type from a namespace and a plug-in.
    /// </summary>
    public class DotNetFrameworkDescriptor : PropertyCollectorDescriptor<DotNetFrameworkPlugIn>
    {
        public DotNetFrameworkDescriptor( string @namespace, DotNetFrameworkPlugIn plugin ) : base( @namespace, plugin, ( n, p ) => new DotNetFrameworkDescriptor( n, p ) )
        {
        }
    }
}
