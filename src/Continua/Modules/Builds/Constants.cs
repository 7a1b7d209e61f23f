namespace Continua.Modules.Builds
{
    /// <summary>
    /// Constants that are specific for the server's builds module; the shared ones are inherited.
    /// </summary>
    internal class Constants : Continua.Shared.Constants.Constants
    {
        /// <summary>
        /// The name the builds module logs under.
        /// </summary>
        public const string ModuleName = "Builds";
    }
}
