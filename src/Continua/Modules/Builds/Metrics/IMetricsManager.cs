/*
 * Declares internal chart queries for one configuration: build history, durations and unit test
 * items, each shaped by the same chart options DTO.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Metrics
{
    internal interface IMetricsManager
    {
        IList<BuildHistoryItem> GetBuildHistory(Guid configId, MetricsChartOptionsDTO options);
        IList<BuildDurationItem> GetBuildDuration(Guid configId, MetricsChartOptionsDTO options);
        IList<BuildUnitTestItem> GetBuildUnitTests(Guid configId, MetricsChartOptionsDTO options);
    }
}
