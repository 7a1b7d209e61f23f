using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Application;
using Continua.Shared.Collections;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Continua.Modules.Builds.Agent
{
	/// <summary>
	/// Implementation of agent build controller for controlling and sending build execution messages to the server.
	/// </summary>
	internal class AgentBuildController : IStoppableSingleton, IAgentBuildController
    {
		private readonly ConcurrentDictionary<Guid, AgentBuildRunner> _executions;
		private static readonly LockList<Guid> _executionLockList = new LockList<Guid>();
		private readonly ConcurrentList<int> _buildsWithWorkspaceCleanupErrors;
		private readonly Dictionary<Guid, List<PropertyDTO>> _collectorPropertyDictionary;
		private readonly Dictionary<Guid, string> _collectorPropertyHashDictionary;
		private readonly HashSet<Guid> _currentCollectors;
		private Guid _currentUpdateId;
		private static readonly object _collectorPropertiesLock = new object();

		private static readonly TaskFactory _taskFactory = new TaskFactory(TaskScheduler.Default);
		private static int _buildRunnerCount = 0;

		private readonly ILogger _log;
		private readonly IAgentCallbackProxy _callbackProxy;
		private readonly IApplicationState _applicationState;
		private readonly IAgentDescriptorCache _agentDescriptorCache;

		/// <summary>
		/// Creates a new agent build controller instance.
		/// </summary>
		/// <param name="applicationState">The application state.</param>
		/// <param name="log">Log.</param>
		/// <param name="callbackProxy">Callback proxy.</param>
		/// <param name="agentDescriptorCache">The agent descriptor cache.</param>
		public AgentBuildController(IApplicationState applicationState, ILogger log, IAgentCallbackProxy callbackProxy, IAgentDescriptorCache agentDescriptorCache)
        {
			_applicationState = applicationState;
            _log = log;
            _callbackProxy = callbackProxy;
            _executions = new ConcurrentDictionary<Guid, AgentBuildRunner>();
			_buildsWithWorkspaceCleanupErrors = new ConcurrentList<int>();
			_collectorPropertyDictionary = new Dictionary<Guid, List<PropertyDTO>>();
			_collectorPropertyHashDictionary = new Dictionary<Guid, string>();
			_currentCollectors = new HashSet<Guid>();
			_currentUpdateId = Guid.Empty;
			_agentDescriptorCache = agentDescriptorCache;
        }

		public void OnApplicationStopping()
		{
			StopAll();
		}

		//Callback Methods
		/// <summary>
		/// Tells the agent to execute a call, and identifies it using the executionID.
		/// </summary>
		/// <param name="executionId">Execution ID.</param>
		/// <param name="actionJson">Action to execute.</param>
		/// <param name="actionContext">Action context.</param>
		public void Execute(Guid executionId, string actionJson, AgentExecutionContextDTO actionContext)
        {
			Continua.Stepping.Common.Action action = ActionSerializer.Deserialize(actionJson);
			ActionSerializer.ReassignIdentifiers(action);

			AgentBuildRunner newRunner = new AgentBuildRunner(_applicationState, _log, executionId, action, actionContext, this, _agentDescriptorCache);

			// The per-id lock serialises adding with Stop, ProcessPending and removal for the same
			// execution, so a runner is never stopped or processed before PrepareToStart has run.
			bool added = false;
			_executionLockList.WithLock(executionId, id =>
			{
				// Ensure a runner for this call is not already entered into the collection ( ex from a quick reconnect )
				if (!_executions.TryAdd(id, newRunner))
				{
					// Dispose new runner since it failed.
					newRunner.Dispose();
				}
				else
				{
					// Perform any logic prior to starting the runner ( or calls to it ) 
					newRunner.PrepareToStart();
					added = true;
				}
			});

			// A duplicate runner that was disposed above is not started.
			if (!added)
			{
				return;
			}

			// Starts the runner that was added to the collection.
			// The long-running option keeps a blocking build off the shared thread pool, and a
			// token cancelled before the task starts means OnExecuteBegin never runs.
			_taskFactory.StartNew(OnExecuteBegin, newRunner, newRunner.CancellationTokenSource.Token, TaskCreationOptions.LongRunning, _taskFactory.Scheduler)
				.ContinueWith(OnExecuteComplete, TaskContinuationOptions.ExecuteSynchronously);
		}

		private void OnExecuteBegin(object state)
		{
			var runner = (AgentBuildRunner)state;

			var runners = Interlocked.Increment(ref _buildRunnerCount);

			_log.Debug("AgentBuildController", "{0} runners active", runners);

			runner.Start();
		}

		/// <summary>
		/// Runs synchronously after OnExecuteBegin, whether it finished, faulted or was cancelled.
		/// The count is decremented only when this call removed the runner, so a duplicate
		/// execution id does not lower the count twice.
		/// </summary>
		private void OnExecuteComplete(Task task)
		{
			var runner = (AgentBuildRunner)task.AsyncState;

			var id = runner.AsyncCallId;

			_executionLockList.WithLock(id, lockedId =>
			{
				// When this call did not remove the runner, the logged count is an unsynchronised
				// read of the shared counter.
				int runners = _buildRunnerCount;
				if (_executions.TryRemove(lockedId, out AgentBuildRunner removedRunner))
				{
					_log.Debug("AgentBuildController", $"Disposing runner for execution id {lockedId} after completing execution");
					removedRunner.Dispose();
					runners = Interlocked.Decrement(ref _buildRunnerCount);
				}
				_log.Debug("AgentBuildController", "OnExecuteComplete - {0} Runners active", runners);
			});
			if (task.IsFaulted || task.Exception != null)
            {
                string errorMessage = $"Execution of workflow has failed: {task.Exception?.ToDetailedString() ?? "Task is faulted."}";
				_log.Error("Workflow Execution", errorMessage);
                _callbackProxy.LogAgentError(errorMessage);
            }
        }

		public bool IsExecutingCall(Guid callId)
		{
			return _executions.ContainsKey(callId);
		}

		public void ProcessPending()
		{
			// The key snapshot lets runners be added or removed during the loop. Each id is looked
			// up again under its lock, because the runner may have finished in the meantime.
			Parallel.ForEach(_executions.Keys.ToList(), executionId =>
			{
				try
				{
					_executionLockList.WithLock(executionId, id =>
					{
						if (_executions.TryGetValue(id, out AgentBuildRunner runner))
						{
							runner.ProcessPending();
						}
					});
				}
				catch (Exception ex)
				{
					_log.Error("AgentBuildController", "An error occurred while processing pending log messages: {0}",
						ex.ToDetailedString());
				}
			});
		}

		/// <summary>
		/// Tells the agent to stop a specific build call (execution) and all its children.
		/// </summary>
		/// <param name="executionId">ID of the build call (execution) which we are stopping.</param>
		public void Stop(Guid executionId)
        {
			_executionLockList.WithLock(executionId, id =>
			{
				if (_executions.TryGetValue(id, out AgentBuildRunner runner))
				{
					runner.Stop(false);
				}
			});
			// if we didn't find the call, just ignore it because it probably already was removed from the _executions collection
			// so it is no longer running 
			_log.Debug("AgentBuildController", "Stop - {0} Runners active", _buildRunnerCount);
		}

		/// <summary>
		/// Stops all currently running builds.
		/// </summary>
		public void StopAll()
        {
			// Stop(true) is used here, unlike Stop(false) in the single-execution Stop, and
			// runners are stopped in parallel so a slow stop does not hold up the rest during
			// shutdown.
			Parallel.ForEach(_executions.Keys.ToList(), executionId =>
			{
				_executionLockList.WithLock(executionId, id =>
				{
					if (_executions.TryGetValue(id, out AgentBuildRunner runner))
					{
						runner.Stop(true);
					}
				});
			});
		}

		public void RecordBuildWorkspaceCleanupError(int buildId)
		{
			// TryAdd keeps a build id from being recorded twice. CheckAndRemove then reports each
			// recorded failure once.
			_buildsWithWorkspaceCleanupErrors.TryAdd(buildId);
		}

		public bool CheckAndRemoveBuildWorkspaceCleanupError(int buildId)
		{
			return _buildsWithWorkspaceCleanupErrors.Remove(buildId);
		}

		public IList<PropertyDTO> PropertyList
		{
			get
			{
				lock (_collectorPropertiesLock)
				{
					// The lock ensures callers get a fresh flattened copy, so later updates never
					// change a list they already hold.
					return _collectorPropertyDictionary.Values.Where(l => l != null)
						.SelectMany(p => p).ToList();
				}
			}
		}

		public static bool PropertiesCollected { get; private set; }

		public bool UpdateCollectorPropertyList(Guid collectorId, List<PropertyDTO> newProperties, Guid updateId)
		{
			// A null property list gives a null hash. Sorting first makes the hash independent of
			// the order in which a collector reports the same properties.
			var newHash = newProperties?.OrderBy(x => x.Key).ThenBy(x => x.DefaultOrCollectedValue)
				.ThenBy(x => x.Value).GetSequenceHashCode();
			lock (_collectorPropertiesLock)
			{
				// A different updateId starts a new polling round, so only collectors reported in
				// this round count toward the purge in PurgeOldCollectorsFromPropertyList.
				if (_currentUpdateId != updateId)
				{
					// When current update Id doesn't match, it means a new collectors are being polled
					// We must start fresh with our tracking
					_currentCollectors.Clear();
					_currentUpdateId = updateId;
				}

				// Always must track our currently executing collector
				if (!_currentCollectors.Contains(collectorId))
				{
					_currentCollectors.Add(collectorId);
				}

				// An unchanged hash returns false without touching the stored list, so callers can
				// skip sending an update that would change nothing.
				if (_collectorPropertyHashDictionary.TryGetValue(collectorId, out var oldHash)
					&& newHash == oldHash)
				{
					return false;
				}

				if (!_collectorPropertyDictionary.TryGetValue(collectorId, out var propertyList))
				{
					propertyList = new List<PropertyDTO>();
				}

				// The existing list object is reused and refilled in place, and a null
				// newProperties leaves the collector with an empty list instead of removing its
				// entry.
				propertyList.Clear();
				if (newProperties != null)
				{
					propertyList.AddRange(newProperties);
				}
				_collectorPropertyDictionary[collectorId] = propertyList;
				_collectorPropertyHashDictionary[collectorId] = newHash;
			}

			return true;
		}

		public void PurgeOldCollectorsFromPropertyList(Guid updateId, int totalCollectors)
		{
			lock (_collectorPropertiesLock)
			{
				// With 3 expected collectors and 2 reported so far, nothing is purged yet, because
				// the third may still be running.
				if (totalCollectors > _currentCollectors.Count)
				{
					// If we don't collect the total number of collectors yet, we just 
					// return, since no need to purge yet and they may still be executing
					return;
				}

				// A round this controller has not seen drops all stored properties and hashes.
				// PropertiesCollected is not set until a later call with the same round.
				if (_currentUpdateId != updateId)
				{
					// If we don't already have the current updateId saved here, clear the current collectors
					// and collected properties, set the current update Id and return.
					_currentCollectors.Clear();
					_collectorPropertyDictionary.Clear();
					_collectorPropertyHashDictionary.Clear();
					_currentUpdateId = updateId;
					return;
				}

				List<Guid> propertiesToRemove = new List<Guid>();
				// The removal ids are gathered first, because removing keys while enumerating the
				// dictionary would throw.
				foreach (var id in _collectorPropertyDictionary.Keys)
				{
					if (!_currentCollectors.Contains(id) && !propertiesToRemove.Contains(id))
					{
						// If we didn't execute this collector for the update, remove all of its properties from the list
						propertiesToRemove.Add(id);
					}
				}

				foreach (var id in _collectorPropertyHashDictionary.Keys)
				{
					if (!_currentCollectors.Contains(id) && !propertiesToRemove.Contains(id))
					{
						// If we didn't execute this collector for the update, remove all of its properties from the list
						propertiesToRemove.Add(id);
					}
				}

				// Removing both entries keeps the hash and property dictionaries in step, so a
				// collector that comes back later is not skipped by a stale hash match.
				foreach (var id in propertiesToRemove)
				{
					_collectorPropertyHashDictionary.Remove(id);
					_collectorPropertyDictionary.Remove(id);
				}

				PropertiesCollected = true;
			}
		}
    }
}
