/*
 * Keeps per-configuration build display data and an available-agent count in static fields, so
 * every instance shares one process-wide cache. GetConfig and GetConfigs return Clone() copies of
 * cached items. On a miss they load the configuration, its builds and its statistics from the
 * database and store the new item before returning a copy. The message handlers, registered in
 * OnApplicationStarting, patch cached items in place for tags, pins and statistics, and call
 * RecordUpdate on every item when permissions change. They evict an item when its configuration
 * changes, so the next read reloads it.
 */
using Continua.Core.Entities;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Configurations;
using Continua.Shared;
using Continua.Shared.Application;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.BuildUI.Cache
{
	public class BuildUIDataCache : IStartableSingleton, 
		IConsumerOf<NHibernateEntityChangedMessage<Configuration>>,
		IConsumerOf<BuildTaggedMessage>, IConsumerOf<BuildPinnedUnPinnedMessage>,
		IConsumerOf<ConfigurationStatisticsUpdatedMessage>, IConsumerOf<AgentUpdatedMessage>,
		IConsumerOf<ConfigurationChangedMessage>, IConsumerOf<PermissionsChangedMessage>,
		IBuildUIDataCache
	{
		private readonly ISessionFactory _sessionFactory;
		private readonly IMessageBroker _messaging;
		private readonly ILogger _log;

		/// <summary>
		/// Every read and write of _configCacheData in this class runs inside a WithLock call on
		/// this list, keyed by configuration id. Any new access to the dictionary should follow the
		/// same pattern.
		/// </summary>
		private static readonly LockList<Guid> _configCacheLockList = new LockList<Guid>();
		private static readonly Dictionary<Guid, ConfigCacheItem> _configCacheData = new Dictionary<Guid, ConfigCacheItem>();

		#region available agent count
		private static readonly object _agentCountLock = new object();
		private static int _availableAgentCount = 0;
		/// <summary>
		/// Starting at the minimum date makes the first NumberOfAvailableAgents call see an age far
		/// above 60 seconds, so it loads the count before returning it.
		/// </summary>
		private static DateTime _availableAgentCountLastUpdated = Constants.MinDateTimeLocal;
		#endregion

		public BuildUIDataCache(ISessionFactory sessionFactory, IMessageBroker messaging, ILogger log)
		{
			_sessionFactory = sessionFactory;
			_messaging = messaging;
			_log = log;
		}

		/// <summary>
		/// Until these subscriptions are made, cached items receive no patches or evictions and can
		/// go stale.
		/// </summary>
		public void OnApplicationStarting()
		{
			_messaging.Subscribe<ConfigurationStatisticsUpdatedMessage>(this);
			_messaging.Subscribe<BuildTaggedMessage>(this);
			_messaging.Subscribe<BuildPinnedUnPinnedMessage>(this);
			_messaging.Subscribe<NHibernateEntityChangedMessage<Configuration>>(this);
			_messaging.Subscribe<AgentUpdatedMessage>(this);
			_messaging.Subscribe<ConfigurationChangedMessage>(this);
			_messaging.Subscribe<PermissionsChangedMessage>(this);
		}

		/// <summary>
		/// Only configurations already in the cache are patched. A configuration that is not cached
		/// gets current tag data when it is first loaded.
		/// </summary>
		public void Consume(BuildTaggedMessage message)
		{
			_configCacheLockList.WithLock(message.ConfiguationId, (id) =>
			{
				if (_configCacheData.TryGetValue(id, out var cacheItem))
				{
					cacheItem.BuildTagged(message.BuildId, message.FirstTag, message.TagCount);
				}
			});
		}

		public void Consume(BuildPinnedUnPinnedMessage message)
		{
			_configCacheLockList.WithLock(message.ConfiguationId, (id) =>
			{
				if (_configCacheData.TryGetValue(id, out var cacheItem))
				{
					cacheItem.BuildPinnedUnPinned(message.BuildId, message.Pinned, message.UserId, message.FirstName, message.LastName, message.Comment, message.Username, message.Email);
				}
			});
		}

		public void Consume(AgentUpdatedMessage message)
		{
			UpdateAvailableAgentCount();
		}

		/// <summary>
		/// The agent count is queried from the database while _agentCountLock is held, so
		/// concurrent readers wait for the refresh. NumberOfAvailableAgents calls this while
		/// already holding the same lock, which works because C# lock is re-entrant on the same
		/// thread.
		/// </summary>
		private void UpdateAvailableAgentCount()
		{
			lock (_agentCountLock)
			{
				using (var session = _sessionFactory.CreateSessionAsSystem())
				{
					var agentM = session.Resolve<IServerAgentManager>();
					_availableAgentCount = agentM.GetRegisteredAvailableAgentCount();
					_availableAgentCountLastUpdated = DateTime.Now;
				}
			}
		}

		public int NumberOfAvailableAgents()
		{
			lock (_agentCountLock)
			{
				var lastUpdatedTimeDiff = (DateTime.Now - _availableAgentCountLastUpdated);

				// Example: updated 61 seconds ago gives TotalSeconds 61, so the count is
				// refreshed. At exactly 60 seconds the cached value is returned.
				if (lastUpdatedTimeDiff.TotalSeconds > 60) UpdateAvailableAgentCount();

				return _availableAgentCount;
			}
		}

		/// <summary>
		/// Reloads one build's summary into a cached configuration and does nothing for uncached
		/// ones. Any exception is logged and swallowed, so callers never see a failure here.
		/// </summary>
		public void UpdateBuild(Guid configId, int buildId)
		{
			_configCacheLockList.WithLock(configId, (id) =>
			{
				try
				{
					if (_configCacheData.TryGetValue(id, out var cacheItem))
					{
						using (var session = _sessionFactory.CreateSessionAsSystem())
						{
							var buildM = session.Resolve<IBuildSummaryManager>();
							var summary = buildM.GetBuildSummary(buildId);

							// A missing summary is treated as a deleted build. The build is
							// dropped from the item, and LastFinishedBuild is refilled from the
							// database only if the removal cleared it.
							if (summary == null)
							{
								// may have been pruned, remove from cache
								cacheItem.RemoveBuild(buildId);

								if (cacheItem.LastFinishedBuild != null) return;

								var lastBuild = buildM.GetLastFinishedBuildSummaryForConfiguration(id);

								if (lastBuild != null)
								{
									cacheItem.LastFinishedBuild = lastBuild;

									if (cacheItem.LastBuild == null) cacheItem.LastBuild = lastBuild;
								}
							}
							else cacheItem.UpdateBuild(summary);
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error("Build Data Cache", "An exception occurred while updating build cache: {0}", ex.ToDetailedString());
				}
			});
		}

		/// <summary>
		/// Unlike UpdateBuild, a failure here is captured inside the lock and rethrown only after
		/// WithLock returns, so the caller sees the exception.
		/// </summary>
		public void RemoveBuild(Guid id, int buildId)
		{
			Exception thrownException = null;

			_configCacheLockList.WithLock(id, (configId) =>
			{
				try
				{
					if (!_configCacheData.TryGetValue(configId, out var cacheItem)) return;

					cacheItem.RecordHit();

					cacheItem.RemoveBuild(buildId);

					if (cacheItem.LastFinishedBuild != null) return;

					using (var session = _sessionFactory.CreateSessionAsSystem())
					{
						var buildM = session.Resolve<IBuildSummaryManager>();
						var lastBuild = buildM.GetLastFinishedBuildSummaryForConfiguration(id);

						// The build being removed is excluded because the database may still
						// return it as the latest finished build.
						if (lastBuild != null && lastBuild.Id != buildId)
						{
							cacheItem.LastFinishedBuild = lastBuild;
							if (cacheItem.LastBuild == null) cacheItem.LastBuild = lastBuild;
						}
					}
				}
				catch (Exception ex)
				{
					thrownException = ex;
				}
			});

			if (thrownException != null) throw thrownException;
		}

		/// <summary>
		/// Runs a first pass that copies cached items under each id's lock and collects the misses.
		/// All misses are then loaded together in one batch. An empty input returns an empty
		/// dictionary without opening a session.
		/// </summary>
		public Dictionary<Guid, ConfigCacheItem> GetConfigs(IEnumerable<Continua.Modules.Configurations.ViewableConfig> viewableConfigs)
		{
			var configCacheItemDict = new Dictionary<Guid, ConfigCacheItem>();
			var nonCachedViewableConfigs = new List<Continua.Modules.Configurations.ViewableConfig>();

			foreach (var vConfig in viewableConfigs)
			{
				var configId = vConfig.Id;
				ConfigCacheItem cacheItem = null;

				_configCacheLockList.WithLock(configId, (id) =>
				{
					if (_configCacheData.TryGetValue(id, out var foundCacheItem))
					{
						foundCacheItem.RecordHit();

						cacheItem = foundCacheItem.Clone();
					}
				});

				if (cacheItem == null) nonCachedViewableConfigs.Add(vConfig);
				else configCacheItemDict.Add(configId, cacheItem);
			}

			if (nonCachedViewableConfigs.Any()) GetNonCachedConfigs(configCacheItemDict, nonCachedViewableConfigs);

			return configCacheItemDict;

		}

		/// <summary>
		/// Builds, statistics and configurations for all misses are fetched in one session before
		/// any locks are taken. Each id must appear in the GetConfigurationsByIds results, because
		/// the indexer throws if it does not.
		/// </summary>
		private void GetNonCachedConfigs(Dictionary<Guid, ConfigCacheItem> configCacheItemDict, List<Continua.Modules.Configurations.ViewableConfig> nonCachedViewableConfigs)
		{
			using (var session = _sessionFactory.CreateSessionAsSystem())
			{
				var buildM = session.Resolve<IBuildSummaryManager>();
				var configIds = nonCachedViewableConfigs.Select(c => c.Id).Distinct();
				var allBuilds = buildM.GetSummaryBuildsForConfigurationList(configIds, true);
				var buildsDictionary = allBuilds.GroupBy(x => x.ConfigurationId, (x) => (x)).ToDictionary(x => x.Key, x => x.ToList());

				var configM = session.Resolve<IConfigurationManager>();
				var configStatsDictionary = configM.GetStatisticsForConfigurations(configIds);
				var configDictionary = configM.GetConfigurationsByIds(configIds).ToDictionary(x => x.Id);

				foreach (var vConfig in nonCachedViewableConfigs)
				{
					var configId = vConfig.Id;
					ConfigCacheItem cacheItem = null;

					var config = configDictionary[configId];
					_configCacheLockList.WithLock(configId, (id) =>
					{
						// This second check is needed because another thread may have cached this
						// id between the first pass in GetConfigs and now. In that case the
						// existing item is reused rather than replaced.
						if (_configCacheData.TryGetValue(id, out var foundCacheItem))
						{
							foundCacheItem.RecordHit();

							cacheItem = foundCacheItem.Clone();
							return;
						}

						cacheItem = new ConfigCacheItem(configId, config.Name);

						cacheItem.EnableQueueBuildButton = config.EnableQueueBuildButton;
						cacheItem.EnableQuickStartBuildButton = config.EnableQuickStartBuildButton;
						cacheItem.ProjectId = config.Project.Id;

						// The item is stored before its builds and statistics are filled. This is
						// safe only because the per-id lock is held until filling finishes.
						_configCacheData[configId] = cacheItem;

						List<BuildSummary> builds = null;
						if (buildsDictionary.ContainsKey(configId)) builds = buildsDictionary[configId];

						if (builds != null && builds.Count > 0)
						{
							cacheItem.UpdateBuilds(builds);
							// Picks the finished build with the latest Finished time; a null
							// Finished counts as MinSqlDateTimeUtc and so sorts last. Example:
							// finished builds at 10:00, 12:00 and null give the 12:00 build.
							var lastFinished = builds.Where(b => b.SummaryState == Common.BuildSummaryState.Finished).OrderByDescending(b => b.Finished ?? Constants.MinSqlDateTimeUtc).FirstOrDefault();
							cacheItem.LastFinishedBuild = lastFinished;

							// LastBuild falls back to the last finished build only when
							// UpdateBuilds left it null.
							if (cacheItem.LastBuild == null) cacheItem.LastBuild = lastFinished;
						}
						if (configStatsDictionary.ContainsKey(configId))
						{
							var statsDto = configStatsDictionary[configId];
							if (statsDto != null) cacheItem.UpdateStatistics(Mapping<ConfigurationStatistics, ConfigurationStatisticsDTO>.Map(statsDto));
						}

						cacheItem.RecordHit();

						cacheItem = cacheItem.Clone();
					});

					if (cacheItem != null) configCacheItemDict.Add(configId, cacheItem);
				}
			}
		}

		/// <summary>
		/// Returns null when the configuration does not exist in the database, and in that case
		/// nothing is cached. Database queries run while this id's lock is held, so other readers
		/// of the same id wait.
		/// </summary>
		public ConfigCacheItem GetConfig(Guid id)
		{
			ConfigCacheItem cacheItem = null;

			_configCacheLockList.WithLock(id, (configId) =>
			{
				if (_configCacheData.TryGetValue(configId, out var foundCacheItem))
				{
					foundCacheItem.RecordHit();

					cacheItem = foundCacheItem.Clone();
					return;
				}

				using (var session = _sessionFactory.CreateSessionAsSystem())
				{
					var configMgr = session.Resolve<IConfigurationManager>();

					var config = configMgr.GetConfigurationById(configId);
					if (config == null) return;

					cacheItem = new ConfigCacheItem(configId, config.Name);

					cacheItem.EnableQueueBuildButton = config.EnableQueueBuildButton;
					cacheItem.EnableQuickStartBuildButton = config.EnableQuickStartBuildButton;
					cacheItem.ProjectId = config.Project.Id;

					_configCacheData[configId] = cacheItem;

					var buildM = session.Resolve<IBuildSummaryManager>();
					// This uses the outer id; it is the same value as configId.
					var builds = buildM.GetSummaryBuildsForConfiguration(id, true);

					cacheItem.UpdateBuilds(builds);

					if (cacheItem.LastFinishedBuild == null)
					{
						// see if there are still more recent builds in the archive table.
						var lastFinishedBuild = buildM.GetLastFinishedBuildSummaryForConfiguration(id);

						if (lastFinishedBuild != null)
						{
							cacheItem.LastFinishedBuild = lastFinishedBuild;

							if (cacheItem.LastBuild == null) cacheItem.LastBuild = lastFinishedBuild;
						}
					}

					var configM = session.Resolve<IConfigurationManager>();
					var stats = configM.GetConfigurationStatistics(configId);
					cacheItem.UpdateStatistics(Mapping<ConfigurationStatistics, ConfigurationStatisticsDTO>.Map(stats));

					cacheItem.RecordHit();

					cacheItem = cacheItem.Clone();
				}
			});

			return cacheItem;
		}

		/// <summary>
		/// Uses the keyless WithLock overload because it walks every entry in the dictionary rather
		/// than a single id.
		/// </summary>
		public void Consume(PermissionsChangedMessage message)
		{
			_configCacheLockList.WithLock(() =>
			{
				foreach (var cachePair in _configCacheData)
				{
					if (cachePair.Value != null) cachePair.Value.RecordUpdate();
				}
			});
		}

		public void Consume(ConfigurationStatisticsUpdatedMessage message)
		{
			// Fresh statistics are applied only to cached items. Uncached configurations fetch
			// statistics when they are first loaded.
			_configCacheLockList.WithLock(message.ConfigurationId, (id) =>
			{
				if (_configCacheData.TryGetValue(id, out var cacheItem))
				{
					cacheItem.UpdateStatistics(message.Statistics);
				}
			});
		}

		public void Consume(ConfigurationChangedMessage message)
		{
			if (message.Change == ChangeType.Created) return;	// no point adding if inital add, as won't have been cached.

			// Eviction, not patching: the next GetConfig or GetConfigs call rebuilds the item from
			// the database with the changed settings.
			_configCacheLockList.WithLock(message.Id, (id) =>
			{
				if (_configCacheData.ContainsKey(id)) _configCacheData.Remove(id);
			});
		}

		public void Consume(NHibernateEntityChangedMessage<Configuration> message)
		{
			if (message.Change == ChangeType.Created) return; // no point adding if inital add, as won't have been cached.

			// Follows the same eviction rule as ConfigurationChangedMessage, so either message is
			// enough to drop a stale configuration.
			_configCacheLockList.WithLock(message.Id, (id) =>
			{
				if (_configCacheData.ContainsKey(id)) _configCacheData.Remove(id);
			});
		}
	}
}
