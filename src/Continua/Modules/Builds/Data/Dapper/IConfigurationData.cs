/*
 * Declares configuration queries: repositories related to a project and a set of configuration
 * ids, statistics for one configuration or batched into a dictionary keyed by configuration id,
 * and the configurations that use given shared resource items.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Data.Dapper
{
    public interface IConfigurationData
    {
        IEnumerable<RepositoryScopeDTO> GetRelatedRepositories(Guid projectId,
            IList<Guid> configurationIds);

        IList<Guid> GetProjectConfigurationIds(Guid projectId);
        ConfigurationStatistics GetConfigurationStatistics(Guid configId);

        Dictionary<Guid, ConfigurationStatistics> GetStatisticsForConfigurations(
            IEnumerable<Guid> configIds);

        List<Continua.Modules.Builds.Configuration> GetConfigurationsUsingSharedResourceItems(List<Guid> sharedResourceItemIds);
    }
}
