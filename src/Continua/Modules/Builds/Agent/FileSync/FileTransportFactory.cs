/*
 * Chooses how the agent fetches workspace files from the server: SFTP when the transport context
 * is in SSH mode, otherwise a UNC share.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Configuration;

namespace Continua.Modules.Builds.Agent.FileSync
{
    internal static class FileTransportFactory
    {
        internal static IFileTransport CreateTransport(TransportContextDTO context,AgentWorkspaceSyncContext workspaceCtx, bool logFiles)
        {
            // Host and port come from the agent's endpoint configuration, and the user and
            // password come from the context's credentials.
            if(context.UseSSH)
                return new SFTPTransport(AppConfig.Current.Endpoints.ServerHostName, AppConfig.Current.Endpoints.ServerSSHPort, context.Credentials.Id, context.Credentials.Password, workspaceCtx, logFiles, 30);
            return new UNCTransport(context.UncPath, workspaceCtx, logFiles);
        }
    }
}
