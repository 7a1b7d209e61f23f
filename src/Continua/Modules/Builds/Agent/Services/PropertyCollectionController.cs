/*
 * Runs agent-side property collection as a small state machine whose state, change time and
 * cancellation source are static, so every instance of the controller shares them. A server call
 * delivers collector batches into the cache, and once the cache exposes a collector list,
 * collection starts on a background task and the call returns at once. The background task runs
 * every collector plug-in in parallel and keeps only the results the build controller reports as
 * changed. It then sends them to the server in batches of collectors and asks the server to
 * confirm completion. A separate timeout check cancels the work and forces the state back to Idle
 * when any non-Idle state has lasted too long.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.WCF.Client;
using PropertyInfo = Continua.Shared.PropertyCollectors.PlugIns.PropertyInfo;

namespace Continua.Modules.Builds.Agent.Services
{
    /// <summary>
    /// Controls the lifecycle of property collection on the agent. Receives batched collectors from the server, collects properties
    /// on initiation, and sends them back.
    /// </summary>
    internal class PropertyCollectionController : IPropertyCollectionController
    {
        #region Fields

        /// <summary>
        /// Holds the collector definitions across batch calls and caches plug-in instances by
        /// collector id, so later collections can reuse them.
        /// </summary>
        private readonly IPropertyCollectorCache _propertyCollectorCache;
        private readonly IAgentBuildController _buildController;
        private readonly IAgentCallbackProxy _callbackProxy;
        private readonly ILogger _log;
        /// <summary>
        /// Static and assigned only by the first constructor call, because the static state setter
        /// below stamps change times with it. At least one instance must exist before any state
        /// change.
        /// </summary>
        private static ITimeProvider _timeProvider;

        // Track current collection state and cancellation
        private static AgentPropertyCollectionState _collectionState = AgentPropertyCollectionState.Idle;
        /// <summary>
        /// Created anew for each collection that starts and cleared on error or timeout. It is only
        /// swapped, cancelled or disposed while holding the state lock.
        /// </summary>
        private static CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// One lock guards the state, its change time and the cancellation source, so readers see a
        /// state and timestamp that belong together.
        /// </summary>
        private static readonly object _collectionStateLock = new object();
        /// <summary>
        /// Keeps its default value until the first state change. That is harmless, because the
        /// timeout check returns early while the state is still the initial Idle.
        /// </summary>
        private static DateTimeOffset _stateChangedAt = default(DateTimeOffset);

        #endregion

        #region Properties

        /// <summary>
        /// Gets the current collection state (thread-safe)
        /// </summary>
        public static AgentPropertyCollectionState CurrentCollectionState
        {
            // Reads under the lock so a caller never sees a state mid-update from another thread.
            get
            {
                lock (_collectionStateLock)
                {
                    return _collectionState;
                }
            }
            // Private, so only this class moves the state machine.
            private set
            {
                lock (_collectionStateLock)
                {
                    _collectionState = value;
                    // Every assignment restarts the clock, even when the value is unchanged. The
                    // timeout check measures from this moment.
                    _stateChangedAt = _timeProvider.UtcNow;
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Every instance shares the static state. A time provider passed to a later instance is
        /// ignored once the first one is stored.
        /// </summary>
        public PropertyCollectionController(IPropertyCollectorCache propertyCollectorCache, IAgentBuildController buildController,
            IAgentCallbackProxy callbackProxy, ILogger log, ITimeProvider timeProvider)
        {
            _propertyCollectorCache = propertyCollectorCache;
            _buildController = buildController;
            _callbackProxy = callbackProxy;
            _log = log;

            // Only set the time provider once (first instance)
            if (_timeProvider == null)
            {
                _timeProvider = timeProvider;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Receives a batch of collectors, caches them, and initiates async property collection
        /// </summary>
        public void BatchUpdateCollectorsAndInitiateCollection(Guid agentId, Guid collectionId, List<Shared.PropertyCollectors.DTO.PropertyCollectorDTO> collectors, int totalCollectors, string propertyCollectorsHash)
        {
            // Check if we're ready to accept new collectors
            var currentState = CurrentCollectionState;
            // Batches are accepted only while idle or still receiving. A request that arrives
            // while collecting, sending or awaiting confirmation is dropped silently, without an
            // error.
            if (currentState.NotIn(AgentPropertyCollectionState.Idle, AgentPropertyCollectionState.ReceivingCollectors))
            {
                // The caller gets no signal that the request was skipped. The server has to retry
                // or rely on the collection already in progress.
                _log.Debug("PropertyCollectionController", "Skipping property collection request - agent is in state {0}", currentState);
                return;
            }

            // Transition from Idle to ReceivingCollectors on first batch
            if (currentState == AgentPropertyCollectionState.Idle)
            {
                // The state is left alone when already ReceivingCollectors, which keeps the timer
                // running from the first batch. Five minutes after that batch, the timeout check
                // can reset it.
                CurrentCollectionState = AgentPropertyCollectionState.ReceivingCollectors;
            }

            // Any failure here resets the state to Idle below, so a bad batch cannot leave the
            // agent stuck in ReceivingCollectors.
            try
            {
                // We won't always have a list of collectors, sometimes we just want to kick off a new property collection
                if (totalCollectors != 0 && collectors != null)
                {
                    // Cache the batch
                    _propertyCollectorCache.AddCollector(collectionId, collectors, propertyCollectorsHash, totalCollectors);
                    // Collectors on the cache may still be null after adding a partial batch, so
                    // the count falls back to 0 in the message.
                    _log.Debug("PropertyCollectionController", "Cached {0} collectors for property collection. Collection id: '{1}'. Have {2}/{3} total.",
                        collectors.Count, collectionId, _propertyCollectorCache.Collectors?.Count ?? 0, totalCollectors);
                }
                else
                {
                    // Reached when totalCollectors is 0 or the list is null. Collection then
                    // proceeds with whatever the cache already holds, which may be nothing.
                    _log.Debug("PropertyCollectionController", "Will use cached collectors for property collection. Collection id: '{0}'", collectionId);
                }

                // Still missing collectors? Wait for more batches
                if (_propertyCollectorCache.Collectors != null)
                {
                    // Invalidate any assemblies that may have changed between collection requests
                    _propertyCollectorCache.InvalidateChangedPlugIns(_propertyCollectorCache.Collectors);

                    // Must be set before the task starts, because the task aborts unless it finds
                    // CollectingProperties.
                    CurrentCollectionState = AgentPropertyCollectionState.CollectingProperties;

                    // Start async property collection in a task
                    lock (_collectionStateLock)
                    {
                        // The previous source is disposed before being replaced, so each
                        // collection gets a fresh token. A cancelled earlier run cannot cancel
                        // this one.
                        _cancellationTokenSource?.Dispose();
                        _cancellationTokenSource = new CancellationTokenSource();
                    }

                    // Fire and forget. Each failure inside the task is caught there and turns into
                    // a reset to Idle, not an exception for this caller.
                    Task.Run(() => CollectAndSendProperties(agentId, collectionId));

                    _log.Debug("PropertyCollectionController", "Started async property collection. Collection id: '{0}'. Returning immediately.", collectionId);
                }
                else
                {
                    // A null collector list in the cache is treated as an incomplete set, so the
                    // state stays ReceivingCollectors until a later batch completes it.
                    _log.Debug("PropertyCollectionController", "Waiting for more collector batches before starting collection. Collection id: '{0}'", collectionId);
                }
            }
            catch (Exception ex)
            {
                // Only failures before the task is started land here, such as an error while
                // caching or invalidating plug-ins.
                _log.Error("PropertyCollectionController", "Error in BatchUpdateCollectorsAndInitiateCollection for collection {0}: {1}",
                    collectionId, ex.ToDetailedString());

                // Cancel and reset state on error
                lock (_collectionStateLock)
                {
                    // Cancel or Dispose could throw on an already-disposed source. Those errors
                    // are swallowed so the reset to Idle below still happens.
                    try
                    {
                        _cancellationTokenSource?.Cancel();
                        _cancellationTokenSource?.Dispose();
                        _cancellationTokenSource = null;
                    }
                    catch { }
                }

                // Returns to Idle, so the next request is accepted again.
                CurrentCollectionState = AgentPropertyCollectionState.Idle;
            }
        }

        /// <summary>
        /// Checks for timed-out property collection state when no heartbeat is being received.
        /// Cancels operations and resets to Idle if a state has exceeded its timeout threshold.
        /// </summary>
        public void CheckForStateTimeout()
        {
            // Both values are copied out under the lock, so the duration is measured against the
            // change time of this exact state.
            AgentPropertyCollectionState currentState;
            DateTimeOffset stateChangedAt;

            // Read state atomically
            lock (_collectionStateLock)
            {
                currentState = _collectionState;
                stateChangedAt = _stateChangedAt;
            }

            // Only check timeout if actually in a collection state (not Idle)
            if (currentState == AgentPropertyCollectionState.Idle)
            {
                // Idle has no time limit, and its timestamp may still be the default value.
                return;
            }

            // The shared provider is used so that the elapsed time uses the same clock that
            // stamped the state change.
            var now = _timeProvider.UtcNow;
            var timeInState = now - stateChangedAt;

            // Check for timeout - each state has different expected duration
            int maxDurationMinutes;
            // Worked example: a run in CollectingProperties for 20.0 minutes is kept, because the
            // test is strictly greater than. At 20.5 minutes it exceeds its limit of 20 and is
            // reset. WaitingForConfirmation gets 2 minutes.
            switch (currentState)
            {
                case AgentPropertyCollectionState.ReceivingCollectors:
                    maxDurationMinutes = 5; // Should clear within seconds
                    break;
                case AgentPropertyCollectionState.CollectingProperties:
                    maxDurationMinutes = 20; // Allow longer for large collections
                    break;
                case AgentPropertyCollectionState.SendingToServer:
                    maxDurationMinutes = 5; // Network operation
                    break;
                case AgentPropertyCollectionState.WaitingForConfirmation:
                    maxDurationMinutes = 2; // Already completed, just waiting for confirmation
                    break;
                default:
                    maxDurationMinutes = 20;
                    break;
            }

            // TotalMinutes is fractional, so a ReceivingCollectors state that has lasted 5 minutes
            // and 30 seconds gives 5.5, which exceeds the limit of 5.
            if (timeInState.TotalMinutes > maxDurationMinutes)
            {
                _log.Error("PropertyCollectionController", 
                    "Property collection state '{0}' timed out after {1:F1} minutes (limit: {2} minutes). Cancelling and resetting to Idle.",
                    currentState, timeInState.TotalMinutes, maxDurationMinutes);

                // Cancel any in-progress operations
                lock (_collectionStateLock)
                {
                    try
                    {
                        // Cancelling makes the background task throw at its next cancellation
                        // check or inside the parallel loop. Its own handler then sets Idle as
                        // well.
                        _cancellationTokenSource?.Cancel();
                        _cancellationTokenSource?.Dispose();
                        _cancellationTokenSource = null;
                    }
                    catch (Exception e)
                    {
                        // A failure here is only logged, so the forced reset below still runs.
                        _log.Warning("PropertyCollectionController", "Error cancelling operation during timeout: {0}", e.Message);
                    }
                }

                // Force reset to Idle to unblock the agent
                CurrentCollectionState = AgentPropertyCollectionState.Idle;
            }
        }

        /// <summary>
        /// Collects properties from all cached collectors with parallel execution
        /// </summary>
        private ConcurrentDictionary<Guid, List<PropertyDTO>> CollectProperties(Guid collectionId, CancellationToken cancellationToken)
        {
            // Concurrent because the parallel loop body writes to it from several threads. It only
            // receives collectors whose properties changed.
            var changedCollectorProperties = new ConcurrentDictionary<Guid, List<PropertyDTO>>();
            // A new manager per collection. It is used only to describe and create plug-ins that
            // are not already cached.
            var taskPlugInManager = new PlugInManager<PropertyCollectorPlugIn>();

            var collectors = _propertyCollectorCache.Collectors;
            var totalCollectors = _propertyCollectorCache.TotalCollectors;

            // With no collector list, an empty result goes on to be sent, and the purge step is
            // skipped.
            if (collectors == null)
            {
                _log.Debug("PropertyCollectionController", "Not getting properties because collectors list is null. Collection id: '{0}'. Total collectors: {1}", collectionId, totalCollectors);
                return changedCollectorProperties;
            }

            try
            {
                // The list count and TotalCollectors can differ. The purge below uses
                // TotalCollectors.
                _log.Debug("PropertyCollectionController", "Getting properties from {0} collectors. Collection id: '{1}'. Total collectors: {2}", collectors.Count, collectionId, totalCollectors);

                // Use parallel loop with cancellation support for high performance
                Parallel.ForEach(collectors, new ParallelOptions { CancellationToken = cancellationToken }, (propertyCollector) =>
                {
                    // Null entries in the cached list are skipped rather than failing the whole
                    // loop.
                    if (propertyCollector == null) 
                        return;

                    var propertyCollectorNamespace = propertyCollector.Namespace;
                    var collectorId = propertyCollector.Id;

                    // Each collector fails alone. An exception is logged locally and reported to
                    // the server, and the other collectors continue.
                    try
                    {
                        // Touching PlugIn here means a collector without a plug-in definition
                        // fails inside this try and is reported like any other failure.
                        var plugInName = propertyCollector.PlugIn.Name;
                        _log.Debug("PropertyCollectionController", "Collecting properties from property collector '{0}' with plugin '{1}'. Collection id: '{2}'", propertyCollectorNamespace, plugInName, collectionId);

                        _log.Debug("PropertyCollectionController", "Getting list of properties from plugin '{0}' for property collector '{1}'. Collection id: '{2}'", plugInName, propertyCollectorNamespace, collectionId);

                        // First see if we have already cached an instance of the task for this collector
                        PropertyCollectorPlugIn taskInstance;
                        // Filled only when a new instance is created. When a cached instance is
                        // reused it stays empty, so the parameter count logged below is then 0.
                        var plugInParameters = new Dictionary<string, string>();

                        // A cached instance is reused. A missing entry, or one stored as null,
                        // leads to creating and caching a fresh instance.
                        if (!_propertyCollectorCache.TryGetPlugIn(collectorId, out taskInstance) || taskInstance == null)
                        {
                            // No instance cached, create a new one
                            var plugInDescription = taskPlugInManager.GetPlugInDescription(plugInName, true);

                            foreach (var propertyCollectorPlugInParameter in propertyCollector.PlugIn.Properties)
                            {
                                // Dictionary.Add throws on a repeated parameter name. The catch
                                // for this collector reports that as a failure for this collector
                                // only.
                                plugInParameters.Add(propertyCollectorPlugInParameter.Name, propertyCollectorPlugInParameter.Value);
                            }

                            _log.Debug("PropertyCollectionController", "Creating instance of plugin '{0}' for property collector '{1}' with {2} properties. Collection id: '{3}'", plugInName, propertyCollectorNamespace, plugInParameters.Count, collectionId);
                            taskInstance = taskPlugInManager.CreateInstance(plugInDescription, plugInParameters);
                            // Caching the instance with its plug-in definition lets later
                            // collections skip creation, until the cache invalidates changed
                            // plug-ins.
                            _propertyCollectorCache.AddPlugIn(collectorId, taskInstance, propertyCollector.PlugIn);
                        }

                        _log.Debug("PropertyCollectionController", "Collecting property values from plugin '{0}' for property collector '{1}' with {2} properties and namespace '{3}'. Collection id: '{4}'", plugInName, propertyCollectorNamespace, plugInParameters.Count, propertyCollectorNamespace, collectionId);
                        // A null result from the plug-in counts as no properties. Each value is
                        // tagged with collectorId so the server can trace it to its source.
                        var properties = (taskInstance.GetPropertyValues(propertyCollectorNamespace) ?? new List<PropertyInfo>())
                            .Select(x => new PropertyDTO(x.Namespace, x.Name, x.Value, x.Type, x.ReadOnly, collectorId))
                            .ToList();

                        _log.Debug("PropertyCollectionController", "Collected {0} property values from property collector '{1}'. Collection id: '{2}'", properties.Count, propertyCollectorNamespace, collectionId);

                        // Track what changed
                        _log.Debug("PropertyCollectionController", "Updating property list for {0} properties property collector '{1}'. Collection id: '{2}'", properties.Count, propertyCollectorNamespace, collectionId);
                        // Only lists that the build controller reports as changed are kept.
                        // Unchanged collectors are left out of what is sent.
                        if (_buildController.UpdateCollectorPropertyList(collectorId, properties, collectionId))
                        {
                            changedCollectorProperties[collectorId] = properties;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The same text goes to the local log and to the server as an agent error.
                        var message = $"Could not get properties for property collector '{propertyCollectorNamespace}'. {ex.ToDetailedString()}.";
                        _log.Error("Property Collector", message);
                        _callbackProxy.LogAgentError(message);
                    }
                });

                _log.Debug("PropertyCollectionController", "Purging property list for collection id: '{0}'. Total collectors: {1}", collectionId, totalCollectors);
                // Runs once all collectors have finished, and is skipped when the loop is
                // cancelled or throws.
                _buildController.PurgeOldCollectorsFromPropertyList(collectionId, totalCollectors);
                _log.Debug("PropertyCollectionController", "Purged property list for collection id: '{0}'. Total collectors: {1}", collectionId, totalCollectors);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the caller's cancellation handler resets the state. This is not
                // treated as an ordinary error.
                _log.Debug("PropertyCollectionController", "Property collection {0} was cancelled during collector processing", collectionId);
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are logged and reported, and the results gathered so far are
                // still returned and sent.
                var message = $"An error occurred while updating property list from property collectors: {ex.ToDetailedString()}";
                _log.Error("Property Collector", message);
                // Reporting to the server can itself fail. That failure is only logged locally, so
                // this method still returns.
                try
                {
                    _callbackProxy.LogAgentError(message);
                }
                catch (Exception ex2)
                {
                    message = $"An error occurred while logging agent errors to server: {ex2.ToDetailedString()}";
                    _log.Error("Property Collector", message);
                }
            }

            // It may be empty when nothing changed. An empty result still goes through the send
            // and confirmation steps.
            return changedCollectorProperties;
        }

        /// <summary>
        /// Collects properties from all cached collectors and sends back to server
        /// </summary>
        private void CollectAndSendProperties(Guid agentId, Guid collectionId)
        {
            // State should already be set to CollectingProperties by caller
            if (CurrentCollectionState != AgentPropertyCollectionState.CollectingProperties)
            {
                // Reached when the state moved on before the task ran, for example after a timeout
                // reset. The collection is abandoned without touching the state.
                _log.Warning("PropertyCollectionController", "CollectAndSendProperties called but state is {0}, expected CollectingProperties. Aborting collection {1}.",
                    CurrentCollectionState, collectionId);
                return;
            }

            // Capture cancellation token
            CancellationToken cancellationToken;
            lock (_collectionStateLock)
            {
                // The token is captured once under the lock. If the source has already been
                // cleared, CancellationToken.None is used, and that token can never be cancelled.
                cancellationToken = _cancellationTokenSource?.Token ?? CancellationToken.None;
            }

            try
            {
                // A cancellation issued between starting the task and reaching this point stops
                // the run before any plug-in is called.
                cancellationToken.ThrowIfCancellationRequested();

                // Collect properties from all collectors in parallel
                _log.Debug("PropertyCollectionController", "Collecting properties for collection {0}", collectionId);
                // Cancellation can surface from inside here through the parallel loop. Other
                // errors are absorbed there and give a partial result.
                var propertyCollection = CollectProperties(collectionId, cancellationToken);
                _log.Information("PropertyCollectionController", "Completed property collection {0} - {1} collectors with properties", 
                    collectionId, propertyCollection.Count);

                // Checked again so a timeout during collection does not go on to contact the
                // server.
                cancellationToken.ThrowIfCancellationRequested();

                // Send to server (will set state to WaitingForConfirmation)
                SendPropertiesToServer(agentId, collectionId, propertyCollection, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Both cancellation handlers return to Idle, so a cancelled run never leaves the
                // agent blocked.
                _log.Warning("PropertyCollectionController", "Property collection {0} was cancelled", collectionId);
                CurrentCollectionState = AgentPropertyCollectionState.Idle;
            }
            catch (Exception ex)
            {
                _log.Error("PropertyCollectionController", "Error collecting properties: {0}", ex.ToDetailedString());
                // Only the exception message goes to the server. The detailed text stays in the
                // local log.
                _callbackProxy.LogAgentError($"Property collection failed: {ex.Message}");
                CurrentCollectionState = AgentPropertyCollectionState.Idle;
            }
        }

        /// <summary>
        /// Sends collected properties back to server in batches, then requests completion confirmation
        /// </summary>
        private void SendPropertiesToServer(Guid agentId, Guid collectionId, ConcurrentDictionary<Guid, List<PropertyDTO>> propertyList, CancellationToken cancellationToken)
        {
            // State should still be CollectingProperties from caller
            if (CurrentCollectionState != AgentPropertyCollectionState.CollectingProperties)
            {
                // Guards against the state having changed since the caller checked it. The send is
                // abandoned without resetting the state.
                _log.Warning("PropertyCollectionController", "SendPropertiesToServer called but state is {0}, expected CollectingProperties. Aborting send for collection {1}.",
                    CurrentCollectionState, collectionId);
                return;
            }
            
            // From here the five-minute send limit applies to the whole send and confirmation
            // sequence, until the state changes again.
            CurrentCollectionState = AgentPropertyCollectionState.SendingToServer;
            // Declared outside the try so the finally block can dispose whatever client was
            // created.
            IServiceClient<IAgentRegistrationService> serviceClient = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                _log.Debug("PropertyCollectionController", "Sending {0} collected properties to server for collection {1}", propertyList.Count, collectionId);

                // Endpoints are read from configuration on every send, so a changed server address
                // applies to the next collection.
                var hostName = Shared.Configuration.AppConfig.Current.Endpoints.ServerHostName;
                var serverPort = Shared.Configuration.AppConfig.Current.Endpoints.ServerPort;

                // If the server is on the local machine, use Named Pipe communication
                // Otherwise use the more typical cross-machine TCP/IP communication
                if (string.Equals(hostName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(hostName, "localhost", StringComparison.OrdinalIgnoreCase))
                {
                    // The host name is compared with the machine name and localhost, ignoring
                    // case, to pick this local client.
                    serviceClient = ServiceClientFactory<IAgentRegistrationService>.CreateClientWithCachedFactory(new AgentSystemIdentity(), hostName);
                }
                else
                {
                    serviceClient = ServiceClientFactory<IAgentRegistrationService>.CreateIPClientWithCachedFactory(new AgentSystemIdentity(), hostName, serverPort);
                }

                // Send properties in batches (group by collector maintaining structure)
                const int PropertiesPerBatch = 20;
                
                // When nothing changed, no batch is sent, but completion is still requested below.
                if (propertyList.Count > 0)
                {
                    int totalCollectors = propertyList.Count;
                    // The batch size counts collectors, not individual properties. For example, 45
                    // changed collectors give 3 batches of 20, 20 and 5 collectors.
                    int totalBatches = (int)Math.Ceiling(totalCollectors / (double)PropertiesPerBatch);

                    for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
                    {
                        // Checked before each batch, so a timeout stops the send between calls but
                        // not in the middle of one.
                        cancellationToken.ThrowIfCancellationRequested();

                        var batchCollectors = propertyList
                            .Skip(batchIndex * PropertiesPerBatch)
                            .Take(PropertiesPerBatch)
                            .ToDictionary(x => x.Key, x => x.Value);

                        _log.Debug("PropertyCollectionController", "Sending property batch {0}/{1} for collection {2}", batchIndex + 1, totalBatches, collectionId);
                        // Batch numbers sent to the server are 1-based, alongside the total, so
                        // the server can tell when it has every part.
                        serviceClient.Proxy.SendCollectedPropertiesBatch(agentId, collectionId, batchCollectors, batchIndex + 1, totalBatches);
                    }
                }

                // A last check, so a cancelled run does not ask the server to confirm completion.
                cancellationToken.ThrowIfCancellationRequested();

                // Transition to waiting for confirmation
                CurrentCollectionState = AgentPropertyCollectionState.WaitingForConfirmation;

                // Get agent version for verification
                var agentVersion = Assembly.GetEntryAssembly().GetAssemblyVersion();

                // Request completion confirmation
                _log.Debug("PropertyCollectionController", "Requesting completion confirmation for collection {0}", collectionId);
                // The agent's entry assembly version travels with the completion request. The
                // request is made even when no batches were sent.
                var confirmation = serviceClient.Proxy.CompletePropertyCollection(agentId, collectionId, agentVersion.ToString());

                // Both outcomes return to Idle. A refusal from the server is only logged, and the
                // agent waits for the server to start a new collection.
                if (confirmation.Success)
                {
                    _log.Information("PropertyCollectionController", "Property collection {0} confirmed by server", collectionId);
                    CurrentCollectionState = AgentPropertyCollectionState.Idle;
                }
                else
                {
                    _log.Warning("PropertyCollectionController", "Property collection {0} not confirmed: {1}", collectionId, confirmation.Message);
                    CurrentCollectionState = AgentPropertyCollectionState.Idle;
                }
            }
            catch (OperationCanceledException)
            {
                _log.Warning("PropertyCollectionController", "Property collection {0} was cancelled during send to server", collectionId);
                // Batches already delivered before the cancellation are not withdrawn. The server
                // is simply never asked to confirm.
                CurrentCollectionState = AgentPropertyCollectionState.Idle;
            }
            catch (Exception ex)
            {
                _log.Error("PropertyCollectionController", "Error sending properties to server: {0}", ex.ToDetailedString());
                _callbackProxy.LogAgentError($"Failed to send properties to server: {ex.Message}");
                // Failures in creating the client, sending a batch or confirming all return the
                // agent to Idle, so it can accept the next request.
                CurrentCollectionState = AgentPropertyCollectionState.Idle;
            }
            finally
            {
                // Always cleanup the WCF client channel to prevent Named Pipe proxy reuse issues
                serviceClient?.Dispose();
            }
        }

        #endregion
    }
}
