using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Shared.Data;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Metrics
{
    class MetricsManager: IMetricsManager
    {
        readonly IDatabaseFactory _databaseFactory;
        private readonly ILogger _log;

        public MetricsManager(IDatabaseFactory databaseFactory, ILogger log)
        {
            _databaseFactory = databaseFactory;
            _log = log;
        }

        /// <summary>
        /// Chart window for build history. endDate is now shifted by the caller's offset, so its
        /// date parts follow the caller's local calendar while Kind stays Utc. The two methods
        /// below repeat these window rules, so keep all three aligned for the charts to cover the
        /// same range.
        /// </summary>
        public IList<BuildHistoryItem> GetBuildHistory(Guid configId, MetricsChartOptionsDTO options)
        {
            // Current date
            var endDate = DateTime.UtcNow.Add(options.CurrentTimeZoneOffset);
            // A period not handled in the switch leaves startDate equal to endDate, which gives an
            // empty window.
            var startDate = endDate;            
            switch (options.Period)
            {
                case ConfigMetricsPeriod.Today:
                    // Start and end date based on today
                    startDate = new DateTime(endDate.Year, endDate.Month, endDate.Day, 0, 0, 0, 0, DateTimeKind.Utc);
                    // ToDay ends at 23:59:59.999 of the local day, so the window includes hours
                    // not yet reached. Example: 22:00 UTC at offset +03:00 is 01:00 local, so the
                    // window covers that next local day from 00:00.
                    endDate = new DateTime(endDate.Year, endDate.Month, endDate.Day, 23, 59, 59, 999, DateTimeKind.Utc);
                    break;
                case ConfigMetricsPeriod.LastWeek:
                    // Start date based on last week
                    startDate = endDate.AddDays(-7);
                    break;
                case ConfigMetricsPeriod.LastMonth:
                    // Start date based on last month
                    startDate = endDate.AddMonths(-1);
                    break;
                // AddMonths clamps to the month's length, so going one month back from the 31st
                // lands on the last day of a shorter month.
                case ConfigMetricsPeriod.LastQuarter:
                    // Start date based on last three months
                    startDate = endDate.AddMonths(-3);
                    break;
                case ConfigMetricsPeriod.LastYear:
                    // Start date based on last year
                    startDate = endDate.AddYears(-1);
                    break;
                case ConfigMetricsPeriod.All:
                    //start date based on sql min date
                    startDate = Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
                    break;
            }

            var dal = new BuildData(_databaseFactory, _log);
            // BuildData takes endDate before startDate, so keep that argument order.
            return dal.GetHistoryItems(configId, endDate, startDate);
        }

        /// <summary>
        /// Uses the same window rules as GetBuildHistory, including the local-day ToDay range.
        /// </summary>
        public IList<BuildDurationItem> GetBuildDuration(Guid configId, MetricsChartOptionsDTO options)
        {
            // Current date
            var endDate = DateTime.UtcNow.Add(options.CurrentTimeZoneOffset);
            var startDate = endDate;
            switch (options.Period)
            {
                case ConfigMetricsPeriod.Today:
                    // Start and end date based on today
                    startDate = new DateTime(endDate.Year, endDate.Month, endDate.Day, 0, 0, 0, 0, DateTimeKind.Utc);
                    endDate = new DateTime(endDate.Year, endDate.Month, endDate.Day, 23, 59, 59, 999, DateTimeKind.Utc);
                    break;
                case ConfigMetricsPeriod.LastWeek:
                    // Start date based on last week
                    startDate = endDate.AddDays(-7);
                    break;
                case ConfigMetricsPeriod.LastMonth:
                    // Start date based on last month
                    startDate = endDate.AddMonths(-1);
                    break;
                case ConfigMetricsPeriod.LastQuarter:
                    // Start date based on last three months
                    startDate = endDate.AddMonths(-3);
                    break;
                case ConfigMetricsPeriod.LastYear:
                    // Start date based on last year
                    startDate = endDate.AddYears(-1);
                    break;
                case ConfigMetricsPeriod.All:
                    //start date based on sql min date
                    startDate = Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
                    break;
            }
            var dal = new BuildData(_databaseFactory, _log);
            return dal.GetDurationsForConfiguration(configId, endDate, startDate);
        }

        /// <summary>
        /// Uses the same window rules as GetBuildHistory, so the unit-test chart lines up with the
        /// history chart.
        /// </summary>
        public IList<BuildUnitTestItem> GetBuildUnitTests(Guid configId, MetricsChartOptionsDTO options)
        {
            // Current date
            var endDate = DateTime.UtcNow.Add(options.CurrentTimeZoneOffset);
            var startDate = endDate;
            switch (options.Period)
            {
                case ConfigMetricsPeriod.Today:
                    // Start and end date based on today
                    startDate = new DateTime(endDate.Year, endDate.Month, endDate.Day, 0, 0, 0, 0, DateTimeKind.Utc);
                    endDate = new DateTime(endDate.Year, endDate.Month, endDate.Day, 23, 59, 59, 999, DateTimeKind.Utc);
                    break;
                case ConfigMetricsPeriod.LastWeek:
                    // Start date based on last week
                    startDate = endDate.AddDays(-7);
                    break; 
                case ConfigMetricsPeriod.LastMonth:
                    // Start date based on last month
                    startDate = endDate.AddMonths(-1);
                    break;
                case ConfigMetricsPeriod.LastQuarter:
                    // Start date based on last three months
                    startDate = endDate.AddMonths(-3);
                    break;
                case ConfigMetricsPeriod.LastYear:
                    // Start date based on last year
                    startDate = endDate.AddYears(-1);
                    break;
                case ConfigMetricsPeriod.All:
                    //start date based on sql min date
                    startDate = Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
                    break;
            }
            var dal = new BuildData(_databaseFactory, _log);
            return dal.GetUnitTestsForConfiguration(configId, endDate, startDate);
        }
    }
}
