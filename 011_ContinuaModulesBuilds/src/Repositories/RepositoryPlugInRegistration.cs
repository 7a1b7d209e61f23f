using Continua.Modules.Builds.API.Repositories;
using Continua.Shared.Extensibility;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// Lists every repository plug-in type that type discovery can resolve for builds.
    /// </summary>
    public static class RepositoryPlugInRegistration
    {
        public static void Register()
        {
            TypeDiscovery<RepositoryPlugIn>.Register<AccurevRepositoryPlugIn>();
            TypeDiscovery<RepositoryPlugIn>.Register<BazaarRepositoryPlugIn>();
            TypeDiscovery<RepositoryPlugIn>.Register<FileSystemRepositoryPlugIn>();
            TypeDiscovery<RepositoryPlugIn>.Register<GitRepositoryPlugIn>();
            TypeDiscovery<RepositoryPlugIn>.Register<MercurialRepositoryPlugIn>();
            TypeDiscovery<RepositoryPlugIn>.Register<PlasticSCMRepositoryPlugin>();
            TypeDiscovery<RepositoryPlugIn>.Register<PerforceRepositoryPlugIn>();
            // Stored repositories that still name the old type
            // "BranchAwareSubversionRepositoryPlugIn" resolve to the Subversion plug-in, so this
            // substitute mapping covers a name no registered type carries.
            TypeDiscovery<RepositoryPlugIn>.RegisterTypeSubstitute<SubversionRepositoryPlugIn>("BranchAwareSubversionRepositoryPlugIn");
            TypeDiscovery<RepositoryPlugIn>.Register<SubversionRepositoryPlugIn>();
            TypeDiscovery<RepositoryPlugIn>.Register<SurroundRepositoryPlugIn>();
            TypeDiscovery<RepositoryPlugIn>.Register<TFSRepositoryPlugIn>();
            TypeDiscovery<RepositoryPlugIn>.Register<VaultRepositoryPlugIn>();
        }
    }
}
