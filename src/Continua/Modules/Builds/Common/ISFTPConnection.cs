namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Provides an interface for behaviour relating to remote server file transfer functionality.
    /// </summary>
    public interface ISFTPConnection
    {
        /// <summary>
        /// Gets a value indicating whether the specified hostname is resolvable/reachable via port 22 (SFTP).
        /// </summary>
        /// <param name="server">The hostname.</param>
        /// <param name="port">The port.</param>
        /// <returns><c>true</c> if the target server exists and a connection can be made via SFTP; otherwise, <c>false</c>.</returns>
        bool Exists(string server, int port);
    }
}
