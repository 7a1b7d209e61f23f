/*
 * Answers the server's calls to the agent: repository cache sync and deletion, workspace cleanup
 * and its status, environment variables, liveness and key updates. Cache and workspace work is
 * delegated to AgentRepositoryHelper and DirectoryHelper, with workspaces found under
 * WorkspaceBasePath by build id. Failures are not thrown back to the caller; they are logged
 * locally and also sent to the server through the callback proxy. Batch workspace cleanup records
 * or clears a per-build error in the build controller, and GetWorkspaceCleanupStatus later reads
 * and removes it.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.Agent;
using Continua.API.PlugIns;
using Continua.Common;
using Continua.Common.Expressions;
using Continua.DTO;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Descriptors;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Plugins.DTO;
using Continua.Server.Utils;
using Continua.Shared;
using Continua.Shared.Application;
using Continua.Shared.Configuration;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.IoC;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.SSH;
using Continua.Shared.Utils;
using Continua.Variables.Common.DataTransferObjects;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using Continua.Shared.Variables;

namespace Continua.Modules.Builds.Agent.Services
{
    internal class AgentService : IAgentService
    {
        private readonly IApplicationState _applicationState;
        private readonly IAgentBuildController _buildController;
        private readonly IAgentCallbackProxy _callbackProxy;
        private readonly ILogger _log;
        private readonly IPropertyCollectorCache _propertyCollectorCache;
        private readonly IPropertyCollectionController _propertyCollectionController;
        private readonly string _assemblyVersion;
        private static readonly LockList<string> _collectorPlugInLockList = new LockList<string>();

        public AgentService(IApplicationState applicationState,
            IAgentBuildController buildController,
            IAgentCallbackProxy callbackProxy,
            ILogger log,
            IPropertyCollectorCache propertyCollectorCache,
            IPropertyCollectionController propertyCollectionController)
        {
            _applicationState = applicationState;
            _buildController = buildController;
            _callbackProxy = callbackProxy;
            _log = log;
            _propertyCollectorCache = propertyCollectorCache;
            // The entry assembly's version is read once here and returned by Ping and
            // CheckRunningState.
            _assemblyVersion = Assembly.GetEntryAssembly().GetAssemblyVersion().ToString();
            _propertyCollectionController = propertyCollectionController;
        }

        public void BatchUpdateCollectorsAndInitiateCollection(Guid agentId,Guid collectionId, List<PropertyCollectorDTO> collectors, int totalCollectors, string propertyCollectorsHash)
        {
            _propertyCollectionController.BatchUpdateCollectorsAndInitiateCollection(agentId,collectionId, collectors, totalCollectors, propertyCollectorsHash);
        }

        /// <summary>
        /// Runs synchronously, so the server call waits for the clone or pull to finish, and errors
        /// are reported rather than rethrown.
        /// </summary>
        public void UpdateRepositoryCache(string repositoryShortId, TransportContextDTO source)
        {
            try
            {
                AgentRepositoryHelper.SyncCache(_log, repositoryShortId, source, _applicationState, null);
            }
            catch (Exception ex)
            {
                var message = string.Format("Updating repository cache failed: {0}", ex);
                _log.Error("RepositoryCache", message);
                _callbackProxy.LogAgentError(message);
            }
        }

        public void DeleteRepositoryCache(string repositoryShortId)
        {
            // Deletion runs on the thread pool and the call returns at once; a failure reaches the
            // server only through LogAgentError.
            Task.Run(() =>
            {
                try
                {
                    AgentRepositoryHelper.DeleteCache(_log, repositoryShortId, _applicationState, null);
                }
                catch (Exception ex)
                {
                    var message = string.Format("Deleting repository cache failed: {0}", ex.ToDetailedString());
                    _log.Error("RepositoryCache", message);
                    _callbackProxy.LogAgentError(message);
                }
            });
        }

        public void DeleteWorkspace(int buildId, bool waitForCompletion = false)
        {
            string wsPath = string.Empty;
            try
            {
                wsPath = Path.Combine(Constants.WorkspaceBasePath, buildId.ToString());

                // A missing workspace needs no cleanup. If the existence check itself throws, the
                // error is reported but the method does not return, so cleanup is still attempted.
                if (!Directory.Exists(wsPath))
                    return;
            }
            catch (Exception ex)
            {
                var message = "An error occurred while accessing workspace at path '" + wsPath + "'.\r\n" + ex.ToDetailedString();
                _log.Error("Cleanup", message);
                _callbackProxy.LogAgentError(message);
            }
            
            //if wait for completion is false then call cleanup async
            if (waitForCompletion)
            {
                CleanAndDeleteTree(wsPath);
            }
            else
            {
                Task.Run(() => CleanAndDeleteTree(wsPath));
            }
        }

        private void CleanAndDeleteTree(string wsPath)
        {
            try
            {
                // The folder's contents are cleaned first and the tree deleted afterwards; an
                // exception from either step stops the sequence and is reported.
                DirectoryHelper.CleanFolder(wsPath, null, null, true, 2000);
                DirectoryHelper.DeleteTree(wsPath, true, 2000);
            }
            catch (Exception ex)
            {
                var message = "Couldn't delete workspace at path '" + wsPath + "'.\r\n" + ex.ToDetailedString();
                _log.Error("Cleanup", message);
                _callbackProxy.LogAgentError(message);
            }
        }

        public void DeleteWorkspaces(List<int> buildIds)
        {
            // The whole batch runs in the background, with builds handled in parallel. Each build
            // ends with its cleanup error either recorded or cleared in the build controller, and
            // GetWorkspaceCleanupStatus reads that state later.
            Task.Run(() => Parallel.ForEach(buildIds, buildId =>
            {
                var wsPath = string.Empty;
                try
                {
                    wsPath = Path.Combine(Constants.WorkspaceBasePath, buildId.ToString());

                    if (!Directory.Exists(wsPath))
                    {
                        _log.Debug("Cleanup", $"Agent workspace already cleaned up for build {buildId}");
                        // An already missing workspace clears any error left from an earlier
                        // failed attempt, so the status reads as clean.
                        _buildController.CheckAndRemoveBuildWorkspaceCleanupError(buildId);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // A failed existence check records an error but still falls through to the
                    // deletion attempt. A successful deletion then removes the error again.
                    _buildController.RecordBuildWorkspaceCleanupError(buildId);
                    var message = "An error occurred while accessing workspace at path '" + wsPath + "'.\r\n" + ex.ToDetailedString();
                    _log.Error("Cleanup", message);
                    _callbackProxy.LogAgentError(message);
                }

                try
                {
                    var timer = Stopwatch.StartNew();
                    _log.Debug("Cleanup", $"Cleaning agent workspace for build {buildId}");
                    DirectoryHelper.CleanFolder(wsPath, null, null, true, 2000);
                    DirectoryHelper.DeleteTree(wsPath, true, 2000);
                    _buildController.CheckAndRemoveBuildWorkspaceCleanupError(buildId);
                    _log.Debug("Cleanup", $"time taken to clean up agent workspace for build {buildId} is {timer.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    _buildController.RecordBuildWorkspaceCleanupError(buildId);
                    var message = "Couldn't delete workspace at path '" + wsPath + "'.\r\n" + ex.ToDetailedString();
                    _log.Error("Cleanup", message);
                    _callbackProxy.LogAgentError(message);
                }
            }));
        }

        /// <summary>
        /// Cleaned when the folder is gone; otherwise Errored only if a cleanup error was recorded,
        /// else NotCleaned. Reading the error also removes it, so a second call after Errored reports
        /// NotCleaned.
        /// </summary>
        public AgentWorkspaceCleanupStatus GetWorkspaceCleanupStatus(int buildId)
        {
            if (!Directory.Exists(Path.Combine(Constants.WorkspaceBasePath, buildId.ToString())))
                return AgentWorkspaceCleanupStatus.Cleaned;

            if (!_buildController.CheckAndRemoveBuildWorkspaceCleanupError(buildId))
                return AgentWorkspaceCleanupStatus.NotCleaned;

            return AgentWorkspaceCleanupStatus.Errored;
        }

        /// <summary>
        /// Builds the environment-variable namespace and maps each variable to a DTO for the
        /// server.
        /// </summary>
        public List<VariableDTO> GetEnvironmentVariables()
        {
            var nameSpace = VariableUtilities.CreateEnvironmentNamespace();
            return Mapping<Variable, VariableDTO>.Map(nameSpace.Variables).ToList();
        }

        public (string version, bool agentOnline, bool callCompleted) CheckRunningState(Guid callId)
        {
            // Guid.Empty means there is no call to ask about, so callCompleted stays true; any
            // other id is completed only when the build controller is no longer executing it.
            var callCompleted = true;
            if (callId != Guid.Empty)
                callCompleted = !_buildController.IsExecutingCall(callId);

            return (_assemblyVersion, AgentBuildController.PropertiesCollected, callCompleted);
        }

        public string Ping()
        {
            // Until property collection has finished, the reply is the version string with
            // ".Initialising" appended, which lets the server tell a starting agent from a ready
            // one.
            if (!AgentBuildController.PropertiesCollected)
            {
                return _assemblyVersion + ".Initialising";
            }

            return _assemblyVersion;
        }

        public bool UpdateAgentKeys(string keysJson)
        {
            string privKey;
            string pubKey;
            string pubVer;
            try
            {
                // The JSON properties k, h and v are read as the private key, public key and key
                // version. A parse failure is reported and returns false without touching the
                // loaded keys.
                dynamic jsonObject = JsonConvert.DeserializeObject(keysJson);
                privKey = jsonObject.k;
                pubKey = jsonObject.h;
                pubVer = jsonObject.v;
            }
            catch (Exception ex)
            {
                var message = "Invalid keys received from server. " + ex.Message;
                _log.Error("Keys", message);
                _callbackProxy.LogAgentError(message);
                return false;
            }
            // This runs outside the try, so an exception from Load reaches the caller instead of
            // being reported.
            EncryptionKeys.Load(pubKey, privKey, pubVer);
            return true;
        }
    }
}
