using Continua.Shared.Descriptors;

namespace Continua.Modules.Builds.Agent.FileSync
{
    /// <summary>
    /// Represents the current connection status of an ITransportSftp
    /// </summary>
	public enum ConnectionStatus
	{
        /// <summary>
        /// The sftp transport is going through the process of connecting
        /// </summary>
		Connecting = 0,
        /// <summary>
        /// The connection is successful and the transport is connected
        /// </summary>
		Connected = 1,
        /// <summary>
        /// The authentication failed and a connection cannot be established
        /// </summary>
		AuthFailed = 2,
        /// <summary>
        /// The transport is disconnected (either by choice or due to an error)
        /// </summary>
        Disconnected = 3,
        /// <summary>
        /// The connection failed due to an unavailable sftp server
        /// </summary>
        ServerUnavailable = 4,
        /// <summary>
        /// Unknown connection state for the transport
        /// </summary>
        Unknown = 5
	}
}
