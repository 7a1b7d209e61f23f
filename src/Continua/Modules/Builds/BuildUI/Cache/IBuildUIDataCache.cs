/*
 * Declares a cache of build UI data per configuration, keyed by configuration Guid. Builds are
 * updated and removed by configuration id plus integer build id, and the cache also reports an
 * available agent count.
 */
using System;
using Continua.Modules.Configurations;
using System.Collections.Generic;

namespace Continua.Modules.Builds.BuildUI.Cache
{
    public interface IBuildUIDataCache
    {
        void UpdateBuild(Guid configId, int buildId);
        ConfigCacheItem GetConfig(Guid id);
        Dictionary<Guid, ConfigCacheItem> GetConfigs(IEnumerable<Continua.Modules.Configurations.ViewableConfig> viewableConfigs);
        void RemoveBuild(Guid id, int buildId);
        int NumberOfAvailableAgents();
    }
}
