using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    /// <summary>
    /// Main service contract for configuration metrics history.
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IConfigurationMetricsService
    {
        /// <summary>
        /// Returns data for building the Build History Metrics Chart.
        /// </summary>
        /// <param name="configurationId">the id of the configuration to get builds for</param>
        /// <param name="options">an object containing options to customize the response</param>
        /// <returns>A list of BuildHistoryItemDTO items</returns>
        [OperationContract]
        IList<BuildHistoryItemDTO> GetBuildHistory(Guid configurationId, MetricsChartOptionsDTO options);

        /// <summary>
        /// Returns data for building the Build Duration Metrics Chart.
        /// </summary>
        /// <param name="configurationId">the id of the configuration to get builds for</param>
        /// <param name="options">an object containing options to customize the response</param>
        /// <returns>A list of BuildDurationItemDTO items to use for building the chart</returns>
        [OperationContract]
        IList<BuildDurationItemDTO> GetBuildDuration(Guid configurationId, MetricsChartOptionsDTO options);

        /// <summary>
        /// Returns number of total, passed, failed and skipped tests for  the Unit Test Metrics Chart.
        /// </summary>
        /// <param name="configurationId">the id of the configuration to get builds for</param>
        /// <param name="options">an object containing options to customize the response</param>
        /// <returns>A list of BuildUnitTestItemDTO items to use for building the chart</returns>
        [OperationContract]
        IList<BuildUnitTestItemDTO> GetBuildUnitTests(Guid configurationId, MetricsChartOptionsDTO options);
    }
}
