/*
 * Supplies the .NET Core runtime plug-in's settings to its base class and, when called for a
 * runtime version folder, adds properties that give the path of the dotnet.exe CLI. Versions whose
 * name starts with "1." or "Default" look for dotnet.exe inside their own version folder and get
 * properties keyed by that version. Every other version shares a single "2_Plus" pair of keys,
 * filled from the first dotnet.exe found under the default install folders. Properties already in
 * the dictionary are never overwritten, so whichever call adds a key first fixes its value.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Compilers", "DotNetCoreRunTime")]
    [PlugInCategoryDescription("Behaviour", "Gets the paths for the specified .NetCore runtime version.")]
    public class DotNetCoreRuntimePlugIn : DotNetCoreBasePlugIn
    {
        private const string _cliExecutableFileName = "dotnet.exe";
        /// <summary>
        /// Case-insensitive match on the start of the version string only, so "1.1.2" and "default"
        /// match while "2.1.0" and "10.0" do not; matching versions keep a separate CLI per version
        /// folder.
        /// </summary>
        private static Regex _versionRegexWithCliAtVersionPath = new Regex( @"^(1\.|Default)", RegexOptions.IgnoreCase | RegexOptions.Compiled );

        public DotNetCoreRuntimePlugIn()
        {
            // "All" is the value that the namespace, path filter and description treat as no
            // version filter.
            Version = "All";
        }

        protected override string PlugInName
        {
            get { return ".NetCore Runtime and CLI PlugIn"; }
        }

        protected override string PackageName
        {
            get { return ".NetCore runtime and CLI"; }
        }

        public override string BaseNamespace
        {
            get { return "NetCore.App"; }
        }

        public override string PackageNamespace
        {
            // Example: Version "3.1" gives "NetCore.App.3.1"; with "All" only the base namespace
            // "NetCore.App" is used.
            get { return Version != "All" ? $"{BaseNamespace}.{Version}" : BaseNamespace; }
        }

        protected override string RootPath
        {
            get { return @"dotnet\shared\Microsoft.NETCore.App"; }
        }

        protected override string ExpectedFileName
        {
            // Empty here, whereas the SDK plug-in names dotnet.dll.
            get { return string.Empty; }
        }

        protected override bool IncludeFile
        {
            get { return true; }
        }

        protected override string[] DefaultPaths
        {
            // Searched in this order under the program files path when looking for the shared
            // 2_Plus CLI, so a dotnet.exe in dotnet\bin wins over one in dotnet.
            get { return new[] { @"dotnet\bin", @"dotnet" }; }
        }

        protected override string PathFilter
        {
            // Empty when Version is "All", otherwise the version text itself, e.g. "3.1".
            get { return Version != "All" ? Version : string.Empty; }
        }

        protected override bool UseLatestMatchingPreview
        {
            get { return true; }
        }

        public override string Description
        {
            get
            {
                if (Version == "All")
                    return $"Finds the paths for all versions of the {PackageName}";
                else if (Version == "Default")
                    return $"Finds the paths for the default version of the {PackageName}";
                else
                    return $"Finds the paths for version {Version} of the {PackageName}";
            }
        }

        /// <summary>
        /// Adds two text properties, one named after the bitness and one named Path, both holding
        /// the same dotnet.exe path. Returns without adding anything when no executable is found.
        /// </summary>
        protected override void AddAdditionalPropertiesForVersion( Dictionary<string, PropertyInfo> propertyDictonary, string programFilesPath, string bitnessPropertyName, string versionString, string versionFolderPath )
        {
            // Add in CLI executable path for this specified version

            string executablePath = string.Empty;
            string versionPropertyName;
            string pathPropertyName;

            // For a matching version, e.g. "1.1.2" with a bitness name B, the keys become
            // "NetCore.App.1.1.2.CLI.B" and "NetCore.App.1.1.2.CLI.Path".
            if ( _versionRegexWithCliAtVersionPath.IsMatch( versionString ) )
            {
                string bitnessVersionFolderPath = Path.Combine( versionFolderPath, _cliExecutableFileName ); //in the 1.0 folder

                if ( !File.Exists( bitnessVersionFolderPath ) )
                {
                    // No dotnet.exe in this version folder means no CLI properties for this
                    // version.
                    return;
                }

                executablePath = bitnessVersionFolderPath;
                versionPropertyName = $"{BaseNamespace}.{versionString}.CLI.{bitnessPropertyName}";
                pathPropertyName = $"{BaseNamespace}.{versionString}.CLI.Path";

                // Both keys present means an earlier call already recorded this version's CLI for
                // this bitness, so the lookup is skipped.
                if ( propertyDictonary.ContainsKey( versionPropertyName ) && propertyDictonary.ContainsKey( pathPropertyName ) )
                {
                    return;
                }
            }
            else
            {
                // Overwriting the parameter makes every non-1.x version share the keys
                // "NetCore.App.2_Plus.CLI.B" and "NetCore.App.2_Plus.CLI.Path", so the default
                // folder search below runs only until one call has filled both.
                versionString = "2_Plus";

                versionPropertyName = $"{BaseNamespace}.{versionString}.CLI.{bitnessPropertyName}";
                pathPropertyName = $"{BaseNamespace}.{versionString}.CLI.Path";

                if ( propertyDictonary.ContainsKey( versionPropertyName ) && propertyDictonary.ContainsKey( pathPropertyName ) )
                {
                    return;
                }
                else
                {
                    foreach ( string defaultPath in DefaultPaths )
                    {
                        if ( !string.IsNullOrWhiteSpace( defaultPath ) )
                        {
                            DirectoryInfo defaultDirectoryInfo = new DirectoryInfo( Path.Combine( programFilesPath, defaultPath ) );
                            
                            // The directory is checked before probing for the file, and the loop
                            // stops at the first folder that holds dotnet.exe.
                            if ( defaultDirectoryInfo.Exists )
                            {
                                string bitnessDefaultPath = defaultDirectoryInfo.FullName;
                                string defaultPathExecutablePath = Path.Combine( bitnessDefaultPath, _cliExecutableFileName );
                                if ( File.Exists( defaultPathExecutablePath ) )
                                {
                                    executablePath = defaultPathExecutablePath;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            
            // An empty path can only reach here on the 2_Plus branch, when none of the default
            // folders held dotnet.exe.
            if ( string.IsNullOrWhiteSpace( executablePath ) )
            {
                return;
            }

            // Example: "Default" is logged as "default", while the shared case is logged as
            // "version 2_Plus".
            string versionName = versionString == "Default" ? "default" : $"version {versionString}";
            Log.Write.Debug( nameof( DotNetCoreBasePlugIn ),
                                          $"[{PlugInName}] Found {PackageName} {versionName} CLI executable file at path '{executablePath}'" );

            // Each key is added only if missing, so a key already present keeps its earlier value
            // even when the other key is added now.
            if ( !propertyDictonary.ContainsKey( versionPropertyName ) )
                propertyDictonary.Add(versionPropertyName,
                                      new PropertyInfo( $"{BaseNamespace}.{versionString}.CLI", bitnessPropertyName, executablePath, ElementType.Text ) );

            if ( !propertyDictonary.ContainsKey( pathPropertyName ) )
                propertyDictonary.Add(pathPropertyName,
                                      new PropertyInfo( $"{BaseNamespace}.{versionString}.CLI", "Path", executablePath, ElementType.Text ) );
        }
    }
}
