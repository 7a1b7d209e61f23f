/*
 * Serves build metrics for one configuration as chart data. Each public method asks the metrics
 * manager for one series (build history, build durations or unit test results), filtered by the
 * given chart options, and converts the returned items to transfer objects through Mapping. Any
 * failure is logged unless it is a ContinuaExpectedException, and is then rethrown as whatever
 * AsFault produces.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Metrics;
using Continua.Projects;
using Continua.Services;
using Continua.Shared;
using Continua.Shared.Logging;


namespace Continua.Modules.Builds.Services
{
    #region Using Directives

    using Continua.Membership;
    using Continua.Shared.Exceptions;
    using System;
    using System.Collections.Generic;

    #endregion

    internal class ConfigurationMetricsService : ServiceBase, IConfigurationMetricsService
    {
        #region Fields

        private readonly IMetricsManager _metricsManager;
        private readonly IProjectManager _projectManager;
        private readonly IConfigurationManager _configManager;
        private readonly ILogger _log;
        #endregion

        #region Constructors

        /// <summary>
        /// Session and authorization manager go to ServiceBase; the other dependencies are kept in
        /// readonly fields for the life of the service.
        /// </summary>
        public ConfigurationMetricsService(Continua.ISession session, IAuthorizationManager authorizationManager, IMetricsManager metricsManager,
            IProjectManager projectManager, IConfigurationManager configurationManager, ILogger log)
            : base(session, authorizationManager)
        {
            _metricsManager = metricsManager;
            _projectManager = projectManager;
            _configManager = configurationManager;
            _log = log;
        }

        #endregion

        #region IConfigurationMetricsService Implementation

        public IList<BuildHistoryItemDTO> GetBuildHistory(Guid configurationId, MetricsChartOptionsDTO options)
        {
            try
            {
                // Mapping converts the whole list in one call, so callers receive
                // BuildHistoryItemDTO objects and never the metrics manager's BuildHistoryItem
                // instances.
                return Mapping<BuildHistoryItem, BuildHistoryItemDTO>.Map(_metricsManager.GetBuildHistory(configurationId, options));
            }
            catch (Exception exception)
            {
                // Because is binds tighter than ==, this reads as "not an expected exception";
                // only those are logged, with the configuration id and the detailed exception
                // text.
                if(exception is ContinuaExpectedException == false)
                    _log.Error("Configuration Metrics Service", "An error occurred while getting the build history for configuration with id '{0}'. Details: {1}", configurationId, exception.ToDetailedString());

                // Expected and unexpected exceptions both reach this throw, so callers get the
                // same AsFault form whether or not the error was logged.
                throw exception.AsFault();
            }
        }

        public IList<BuildDurationItemDTO> GetBuildDuration(Guid configurationId, MetricsChartOptionsDTO options)
        {
            try
            {
                // Same pattern as GetBuildHistory, applied to build duration items.
                return Mapping<BuildDurationItem, BuildDurationItemDTO>.Map(_metricsManager.GetBuildDuration(configurationId, options));
            }

            catch (Exception exception)
            {
                // As above, expected exceptions skip the log but are still rethrown.
                if (exception is ContinuaExpectedException == false)
                    _log.Error("Configuration Metrics Service", "An error occurred while getting the list of build durations for configuration with id '{0}'. Details: {1}", configurationId, exception.ToDetailedString());

                throw exception.AsFault();
            }
        }

        public IList<BuildUnitTestItemDTO> GetBuildUnitTests(Guid configurationId, MetricsChartOptionsDTO options)
        {
            try
            {
                // Same pattern again, mapping unit test result items for the configuration.
                return Mapping<BuildUnitTestItem, BuildUnitTestItemDTO>.Map(_metricsManager.GetBuildUnitTests(configurationId, options));
            }
            catch (Exception exception)
            {
                if (exception is ContinuaExpectedException == false)
                    _log.Error("Configuration Metrics Service", "An error occurred while getting a list of build unit test results for configuration with id '{0}'. Details: {1}", configurationId, exception.ToDetailedString());

                throw exception.AsFault();
            }
        }

        #endregion
    }
}
