/*
 * Caches the list of viewable configurations in the process-wide MemoryCache under one key. The
 * list is loaded from the database on first read and removed whenever a configuration change or a
 * configuration or project entity change message arrives. OnApplicationStarting must run to
 * subscribe to those messages; without it the list is dropped only when its sliding expiry lapses.
 * Reloads and removals share one static lock, so a removal cannot interleave with a reload.
 */
using System;
using System.Runtime.Caching;
using System.Collections.Generic;
using Continua.DTO;
using Continua.Shared.Application;
using Continua.Shared.Messaging;
using Continua.Shared.Data;
using Continua.Stepping.Common;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Modules.Configurations;
using Newtonsoft.Json;
using Continua.Shared.Logging;
using Continua.API.Notifications;

namespace Continua.Modules.Builds.Configurations.Cache
{
	public class ViewableConfigurationCache : IStartableSingleton, IConsumerOf<NHibernateEntityChangedMessage<Configuration>>, IViewableConfigurationCache, IConsumerOf<ConfigurationChangedMessage>, IConsumerOf<NHibernateEntityChangedMessage<Continua.Core.Entities.Project>>
	{
		private readonly IDatabaseFactory _databaseFactory;
		private readonly IMessageBroker _messaging;
		private readonly ILogger _log;

		private static CacheItemPolicy ViewableConfigsCIP()
		{
			// Sliding expiry: each read restarts the 20 minutes, so a list read at least that
			// often stays cached until a change message removes it.
			return new CacheItemPolicy() {SlidingExpiration = TimeSpan.FromMinutes(20.0) };
		}

		private static readonly object _viewableConfigsLock = new object();
		private string _cacheKey = "ViewableConfigs";

		public ViewableConfigurationCache(IDatabaseFactory databaseFactory, IMessageBroker messaging, ILogger log)
		{
			_databaseFactory = databaseFactory;
			_messaging = messaging;
			_log = log;
		}

		public void OnApplicationStarting()
		{
			_messaging.Subscribe<NHibernateEntityChangedMessage<Configuration>>(this);
			_messaging.Subscribe<ConfigurationChangedMessage>(this);
			_messaging.Subscribe<NHibernateEntityChangedMessage<Continua.Core.Entities.Project>>(this);
		}

		public IList<ViewableConfig> GetViewableConfigurations()
		{
			var viewable = (IList<ViewableConfig>) MemoryCache.Default.Get(_cacheKey, null);

			if (viewable == null)
			{
				lock (_viewableConfigsLock)
				{
					// Checked again inside the lock so threads that waited while another thread
					// loaded the list reuse it instead of querying again.
					viewable = (IList<ViewableConfig>)MemoryCache.Default.Get(_cacheKey, null);
					if (viewable == null)
					{
						ConfigurationData configData = new ConfigurationData(_databaseFactory);
						viewable = configData.GetAllViewableConfigurations();
						MemoryCache.Default.Set(_cacheKey, viewable, ViewableConfigsCIP());
					}
				}
			}

			return viewable;
		}

		private void InvalidateCache()
		{
			lock (_viewableConfigsLock)
			{
				MemoryCache.Default.Remove(_cacheKey);
			}
		}

		public void Consume(ConfigurationChangedMessage message)
		{
			InvalidateCache();
		}

		public void Consume(NHibernateEntityChangedMessage<Configuration> message)
		{
			InvalidateCache();
		}

		public void Consume(NHibernateEntityChangedMessage<Continua.Core.Entities.Project> message)
		{
			InvalidateCache();
		}
	}
}
