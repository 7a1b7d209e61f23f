/*
 * Registers the concrete repository plug-in types with the generic TypeRegistry for
 * RepositoryPlugIn, one Register call per type. It also adds one substitute entry that is keyed by
 * a type-name string rather than by a type.
 */
using Continua.Modules.Builds.API.Repositories;
using Continua.Shared.Extensibility;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// Lists every repository plug-in type that the plug-in manager and the stored settings can resolve for builds.
    /// </summary>
    public static class RepositoryPlugInRegistration
    {
        /// <summary>
        /// Has no guard against repeat calls, so a second call repeats every registration and meets
        /// whatever TypeRegistry does with duplicates.
        /// </summary>
        public static void Register()
        {
            TypeRegistry<RepositoryPlugIn>.Register<AccurevRepositoryPlugIn>();
            TypeRegistry<RepositoryPlugIn>.Register<BazaarRepositoryPlugIn>();
            TypeRegistry<RepositoryPlugIn>.Register<FileSystemRepositoryPlugIn>();
            TypeRegistry<RepositoryPlugIn>.Register<GitRepositoryPlugIn>();
            TypeRegistry<RepositoryPlugIn>.Register<MercurialRepositoryPlugIn>();
            TypeRegistry<RepositoryPlugIn>.Register<PlasticSCMRepositoryPlugin>();
            TypeRegistry<RepositoryPlugIn>.Register<PerforceRepositoryPlugIn>();
            // Maps the name BranchAwareSubversionRepositoryPlugIn onto SubversionRepositoryPlugIn,
            // so entries stored under that name resolve to the Subversion plug-in. The Subversion
            // type itself is still registered on the next line.
            TypeRegistry<RepositoryPlugIn>.RegisterTypeSubstitute<SubversionRepositoryPlugIn>("BranchAwareSubversionRepositoryPlugIn");
            TypeRegistry<RepositoryPlugIn>.Register<SubversionRepositoryPlugIn>();
            TypeRegistry<RepositoryPlugIn>.Register<SurroundRepositoryPlugIn>();
            TypeRegistry<RepositoryPlugIn>.Register<TFSRepositoryPlugIn>();
            TypeRegistry<RepositoryPlugIn>.Register<VaultRepositoryPlugIn>();
        }
    }
}
