using Alphaleonis.Win32.Filesystem;
using Continua.Shared.Configuration;

#pragma warning disable IDE0076

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// Constants that are specific for the agent module
    /// </summary>
    /// <remarks>When making changes here make sure you check that they also apply to the server
    /// in the Constants.cs for server.</remarks>
    internal class Constants : Shared.Constants.Constants
    {
        #region Registration

        /// <summary>
        /// Number of seconds between registration of this agent
        /// </summary>
        public const int SecondsBetweenRegistrationOfAgent = 30;
        #endregion

        #region File paths
        /// <summary>
        /// The workspace root comes from the Continua.Builds.AgentWorkspacePath app setting,
        /// defaulting to ApplicationDataPath\Agent. Repos and Ws live beneath it.
        /// </summary>
        public static string FileStorageBasePath = ConfigurationUtilities.GetAppSettingValueOrDefault("Continua.Builds.AgentWorkspacePath", Path.Combine(ApplicationDataPath, "Agent"));
        public static string RepositoryCacheBasePath = Path.Combine(FileStorageBasePath, "Repos");
        public static string WorkspaceBasePath = Path.Combine(FileStorageBasePath, "Ws");
        #endregion
    }
}
