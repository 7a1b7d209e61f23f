namespace Continua.Common.Enums {

    /// <summary>
    /// Which server-side repository scripts (such as a post-checkout script) the server may run.
    /// </summary>
    public enum RepositoryServerSideScriptExecutionOption {

        /// <summary>
        /// No server-side script runs; the value when the app setting is absent.
        /// </summary>
        Never,

        /// <summary>
        /// Scripts run unless they lie in the repository cache folders.
        /// </summary>
        NeverInRepositoryCacheFolders,

        /// <summary>
        /// Scripts in the cache folders run only from this repository's own cache folder.
        /// </summary>
        AlwaysExceptRepositoryCacheFolders
    }
}
