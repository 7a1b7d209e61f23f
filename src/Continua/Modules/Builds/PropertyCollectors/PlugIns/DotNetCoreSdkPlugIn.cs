/*
 * Configures the .NET Core SDK plug-in by supplying its names, search root, expected file and
 * release version type to its base class, which does the collecting. Version starts as "All",
 * which the namespace, path filter and description treat as no version filter.
 */
using System;
using Continua.API.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Compilers", "DotNetCoreSdk")]
    [PlugInCategoryDescription("Behaviour", "Gets the paths for all versions of the Microsoft .NetCore SDK.")]
    public class DotNetCoreSdkPlugIn : DotNetCoreBasePlugIn
    {
        private const string _plugInName = ".NetCore SDK PlugIn";

        public DotNetCoreSdkPlugIn()
        {
            Version = "All";
        }

        protected override string PlugInName
        {
            get { return _plugInName; }
        }

        protected override string PackageName
        {
            get { return "DotNetCore SDK"; }
        }

        public override string BaseNamespace
        {
            get { return "DotNetCore.SDK"; }
        }

        public override string PackageNamespace
        {
            // Example: Version "2.1.500" gives "DotNetCore.SDK.2.1.500"; "All" gives just
            // "DotNetCore.SDK".
            get { return Version != "All" ? $"{BaseNamespace}.{Version}" : BaseNamespace; }
        }

        protected override string RootPath
        {
            get { return @"dotnet\sdk"; }
        }

        protected override string ExpectedFileName
        {
            // The runtime plug-in leaves this empty; the SDK plug-in names dotnet.dll.
            get { return "dotnet.dll"; }
        }

        protected override string PathFilter
        {
            get { return Version != "All" ? Version : string.Empty; }
        }

        protected override DotNetReleaseVersionReader.VersionType ReleaseVersionType
        {
            // The runtime plug-in does not override this; only the SDK plug-in asks for the sdk
            // version type.
            get { return DotNetReleaseVersionReader.VersionType.sdk; }
        }

        public override string Description
        {
            get
            {
                // There are three wordings, for "All", for "Default", and for any other value,
                // which is quoted as the version.
                if (Version == "All")
                    return $"Finds the paths for all versions of the {PackageName}";
                else if (Version == "Default")
                    return $"Finds the paths for the default version of the {PackageName}";
                else
                    return $"Finds the paths for version {Version} of the {PackageName}";
            }
        }
    }
}
