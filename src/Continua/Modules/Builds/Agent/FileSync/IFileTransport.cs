using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Agent.FileSync
{
    /// <summary>
    /// Defines actions which are expected to be implemented by an agent side sftp communicator.
    /// </summary>
    public interface IFileTransport : IDisposable
    {
        /// <summary>
        /// Processes the provided list of workspace rules in order to determine which files to download from the server, to create a copy on the agent locally.
        /// </summary>
        /// <param name="rules">List of workspace rules which specify file locations of files which should be downloaded.</param>
        /// <param name="destination">The path to the local folder to which files should be copied.</param>
        void CopyFilesFromServerToAgent(IEnumerable<WorkspaceRuleDTO> rules, string destination);

        /// <summary>
        /// Processes the provided list of workspace rules in order to determine which files to upload from the agent, to create a copy on the server.
        /// </summary>
        /// <param name="source">The path to the local folder from which files should be copied.</param>
        /// <param name="rules">List of workspace rules which specify file locations of files which should be uploaded.</param>
        void CopyFilesFromAgentToServer(string source, IEnumerable<WorkspaceRuleDTO> rules);
    }
}
