/*
 * WCF contract that feeds the build user interface: project tile, detail, list and builds views,
 * build summaries, unit tests and metrics, statistics and CCTray data. The four view methods share
 * one shape: a paged slug query with a 3000 ms default timeout, an optional updatedSince time and
 * a previousHashCode that defaults to -1.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Continua.Common.Enums;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Metrics;

namespace Continua.Modules.Builds.Common.Services
{
    /// <summary>
    /// Defines a build user interface service contract.
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IBuildUIService {
        [OperationContract]
        StageRequeueDetailsDTO GetStageRequeueDetails(Guid stageId);

        [OperationContract]
        bool BuildHasNewFailedUnitTests(int buildId);

        [OperationContract]
        int GetPageSizeFromServerProperty(string key);

        /// <summary>
        /// fetchType is the SummaryFetchType flags enum, so options combine, e.g. WithSummaryBuilds
        /// | WithHistoryBuilds = 1 | 2 = 3; paging is optional.
        /// </summary>
        [OperationContract]
        GlobalSummaryDTO GetConfigurationSummary(string slug, string configName, SummaryFetchType fetchType, Paging paging = null);

        [OperationContract]
        PageableEnumeration<ProjectTileViewDTO> GetTileViewData(string slug, Paging paging, int timeoutInMilliseconds = 3000, DateTime? updatedSince = null, int previousHashCode = -1);

        [OperationContract]
        PageableEnumeration<ProjectDetailViewDTO> GetDetailViewData(string slug, Paging paging, int timeoutInMilliseconds = 3000, DateTime? updatedSince = null, int previousHashCode = -1);

        [OperationContract]
        PageableEnumeration<ProjectListViewDTO> GetListViewData(string slug, Paging paging, int timeoutInMilliseconds = 3000, DateTime? updatedSince = null, int previousHashCode = -1);

        /// <summary>
        /// Adds a CompletedBuildsFilter that defaults to Latest.
        /// </summary>
        [OperationContract]
        PageableEnumeration<ProjectBuildsViewDTO> GetBuildsViewData(string slug, Paging paging, int timeoutInMilliseconds = 3000, DateTime? updatedSince = null, int previousHashCode = -1, CompletedBuildsFilter completedBuildsFilter = CompletedBuildsFilter.Latest);

        /// <summary>
        /// changesetPaging is optional and defaults to null.
        /// </summary>
        [OperationContract]
        BuildDTO GetBuildSummaryById(int id, BuildSummaryFetchOptions fetchOptions, Paging changesetPaging = null);

        /// <summary>
        /// Both unit test queries take the same UnitTestSearchCriteria and Paging; one returns
        /// tests, the other summaries.
        /// </summary>
        [OperationContract]
        PageableEnumeration<UnitTestDTO> GetUnitTestsForBuild(int buildId, UnitTestSearchCriteria searchCriteria, Paging paging);

        [OperationContract]
        PageableEnumeration<UnitTestSummaryDTO> GetUnitTestsSummaryForBuildPaged(int buildId, UnitTestSearchCriteria searchCriteria, Paging paging);

        [OperationContract]
        IEnumerable<MetricTotalDTO> GetUnitTestMetrics(int buildId);

        [OperationContract]
        string GetExpandedReportFilePath(int buildId, string reportName);

        [OperationContract]
        ConfigurationStatisticsDTO GetConfigStatistics(string slug, string configName);

        [OperationContract]
        IEnumerable<CCTrayProjectDTO> GetCCTrayData(string slug);

        /// <summary>
        /// showDisabledConfigs has no default, so every caller must pass it.
        /// </summary>
        [OperationContract]
        BuildStatisticsDTO GetBuildStatisticsData(bool showDisabledConfigs);
    }
}
