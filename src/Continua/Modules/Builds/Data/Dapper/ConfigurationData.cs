/*
 * Reads build configuration data with Dapper. Each method opens its own connection from the
 * database factory, runs one or two SQL queries and maps the rows to DTOs or entities. Archived
 * records are filtered out by passing archived=false as a parameter, except in
 * GetMinimalConfigurations, which reports archived state as a column instead. Id lists are inlined
 * into IN clauses as quoted GUID strings. An empty list returns an empty result before any
 * connection is opened, and in GetRelatedRepositories this happens only when the project id is
 * also empty. The multi-mapped queries rely on Dapper splitting each row at its Id columns, with
 * callbacks stitching the related objects together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Configurations;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Dapper;

namespace Continua.Modules.Builds.Data.Dapper
{
    public class ConfigurationData : DapperData, IConfigurationData
    {
        public ConfigurationData(IDatabaseFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Returns the ids of the project's non-archived configurations, or an empty list when it
        /// has none. ToList runs inside the using block, so the ids are materialized before the
        /// connection is disposed.
        /// </summary>
        public IList<Guid> GetProjectConfigurationIds(Guid projectId)
        {
            IList<Guid> ids;
            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                ids = dbConnection.Connection.Query<Guid>("SELECT id FROM builds_configuration WHERE projectid = @p1 AND archived=@p2", new
                {
                    p1 = projectId,
                    p2 = false
                }).ToList();
            }

            return ids;
        }

        /// <summary>
        /// Used to fill in configuration switchers, includes data from configuration and project entities, stripped down for less data handling
        /// </summary>
        /// <returns>ViewableConfig used to fill in configuration switchers</returns>
        public IList<ViewableConfig> GetAllViewableConfigurations()
        {
            // The single @archived parameter filters both the configuration and its project. Rows
            // are ordered by project sort code and then configuration sort code, so switchers list
            // configurations grouped under their projects. The column aliases match ViewableConfig
            // property names, because Dapper maps by name.
            var sql = @"SELECT c.Id, c.Name as ConfigurationName, c.NameSortCode as ConfigurationSortCode, c.Enabled, p.Id as ProjectId, p.Name as ProjectName, p.NameSortCode as ProjectSortCode, p.Slug as SlugName
							FROM builds_configuration c
							INNER JOIN core_project p ON c.ProjectId = p.Id
							WHERE c.archived = @archived AND p.archived = @archived
							ORDER BY p.namesortcode, c.namesortcode";

            IEnumerable<ViewableConfig> viewableConfigs;

            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                viewableConfigs =
                    dbConnection.Connection.Query<ViewableConfig>(sql,
                                                new { archived = false });
            }
            // Dapper buffers rows by default, so the sequence is already materialized when the
            // connection closes; ToList only converts it.
            return viewableConfigs.ToList();
        }

        /// <summary>
        /// Gets the statistics for the specified configuration
        /// </summary>
        public ConfigurationStatistics GetConfigurationStatistics(Guid configId)
        {
            ConfigurationStatistics statistics;

            // The statistics row is reached through the configuration's StatisticsId. The result
            // is null when the configuration does not exist, is archived or has no statistics row.
            var sql = @"SELECT * FROM builds_configurationstatistics cs 
				INNER JOIN builds_configuration c ON cs.Id = c.statisticsId 
				WHERE c.Id = @configId AND archived = @archived";

            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                statistics =
                    dbConnection.Connection.Query<ConfigurationStatistics>(sql,
                                                new { configId, archived = false })
                        .FirstOrDefault();
            }

            return statistics;
        }

        /// <summary>
        /// Gets the statistics for all configuration ids specified, return all as a dictionary with Key as configId and value as ConfigurationStatistics
        /// </summary>
        public Dictionary<Guid, ConfigurationStatistics> GetStatisticsForConfigurations(IEnumerable<Guid> configIds)
        {
            // Each id becomes a quoted literal, so two ids give "'id1','id2'". An empty input
            // gives an empty string, which is caught on the next line so that no query with "IN
            // ()" is sent.
            var configIdAsStrings = string.Join(",", configIds.Select(x => $"'{x}'"));
            if (configIdAsStrings.Length == 0) return new Dictionary<Guid, ConfigurationStatistics>();

            // c.Id is aliased as ConfigId ahead of the * columns, so the private subclass receives
            // the configuration id while the remaining columns fill the statistics properties.
            var sql = @"SELECT c.Id as ConfigId, * FROM builds_configurationstatistics cs 
				INNER JOIN builds_configuration c ON cs.Id = c.statisticsId 
				WHERE c.Id IN (" + configIdAsStrings + ") AND archived = @archived";

            Dictionary<Guid, ConfigurationStatistics> configIdToStatisticsDictionary;

            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                // Configurations without a statistics row are absent from the dictionary, so
                // callers must allow for missing keys. ToDictionary throws if the same ConfigId is
                // returned twice. The cast only changes the static type; each stored value is
                // still the subclass instance.
                configIdToStatisticsDictionary = dbConnection.Connection.Query<ConfigurationStatisticsWithConfigId>(sql, new { archived = false })
                    .ToDictionary(x => x.ConfigId, x => (ConfigurationStatistics)x);
            }

            return configIdToStatisticsDictionary;
        }

        /// <summary>
        /// Gets the configurations related to a shared resource in various ways 
        /// </summary>
        public List<Configuration> GetConfigurationsUsingSharedResourceItems(List<Guid> sharedResourceItemIds)
        {
            // Configurations are matched through two kinds of lock: locks on configuration
            // conditions (sqlSingle), and locks on the stage definitions of the configuration's
            // latest version only (sqlMagic).
            var idsString = string.Join(",", sharedResourceItemIds.Select(x => $"'{x}'"));
            if (idsString.Length == 0) return new List<Configuration>();

            //Get all the configurations that are using the sharedResourceItemIds in some way
            var sqlSingle = @"SELECT c.*, p.* FROM builds_configurationconditionsharedresourcelock l
				INNER JOIN builds_configurationcondition cc
				ON l.configurationconditionid = cc.id 
				INNER JOIN builds_configuration c
				ON cc.configurationid = c.id 
				INNER JOIN core_project p
				ON c.projectid = p.id 
				WHERE l.SharedResourceItemId IN (" + idsString + ") AND c.archived = @archived";

            //Get all the configurations that are using the sharedResourceItemIds in some way
            var sqlMagic = @"SELECT c.*, p.* FROM builds_stagedefinitionsharedresourcelock l
				INNER JOIN builds_stagedefinition sd
				ON l.stagedefinitionid = sd.id 
				INNER JOIN builds_configurationversion cv
				ON sd.configurationversionid = cv.id 
				INNER JOIN builds_configuration c
				ON cv.configurationid = c.id AND cv.id = c.latestconfigurationversionid 
				INNER JOIN core_project p
				ON c.projectid = p.id 
				WHERE l.SharedResourceItemId IN (" + idsString + ") AND c.archived = @archived";

            List<Configuration> configurations;
            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                // Dapper splits each row at the next Id column, so c.* fills the Configuration and
                // the columns from the project's Id onward fill the Project. The callback then
                // attaches the project to its configuration.
                configurations = dbConnection.Connection.Query<Configuration, Project, Configuration>(sqlSingle, (c, p) =>
                   {
                       c.Project = p;
                       return c;
                   }, new { archived = false }).ToList();

                // Both queries run one after the other on the same open connection.
                var configurations2 = dbConnection.Connection.Query<Configuration, Project, Configuration>(sqlMagic, (c, p) =>
                {
                    c.Project = p;
                    return c;
                }, new { archived = false });

                configurations.AddRange(configurations2);
            }

            // A configuration matched by both queries, or by several locks, is added more than
            // once. Whether Distinct removes these repeats depends on how Configuration defines
            // equality.
            configurations = configurations.Distinct().ToList();

            return configurations;
        }

        /// <summary>
        /// Gets the minimal entities for configuration given specific criteria. If projectId or configurationId are not specified then instead get all configs for the site
        /// </summary>
        public IList<MinimalConfiguration> GetMinimalConfigurations(Guid? projectId, Guid? configurationId)
        {
            // HasBuilds is computed in each database's own syntax: PostgreSQL's EXISTS yields a
            // boolean, while the SQL Server form wraps EXISTS in CASE to produce 1 or 0.
            var hasBuildsSql = this.DatabaseFactory.DbType.IsPostgreSQL()
                ? ", EXISTS (SELECT 1 FROM builds_build WHERE configurationid=c.Id LIMIT 1) AS HasBuilds"
                : ", CASE WHEN EXISTS (SELECT TOP 1 1 FROM builds_build WHERE configurationid=c.Id) THEN 1 ELSE 0 END AS HasBuilds";

            // Archived is true when either the configuration or its project is archived, so an
            // active configuration inside an archived project reports Archived = true. Passing
            // @truthy and @falsey as parameters lets each database receive its own boolean form.
            var sql = @"SELECT c.Id, c.Name, CASE WHEN c.Archived = @truthy THEN @truthy WHEN p.Archived = @truthy THEN @truthy ELSE @falsey END AS Archived, p.Id AS ProjectId, c.StatisticsId" +
                        hasBuildsSql + @" FROM builds_configuration c
						INNER JOIN core_project p ON c.ProjectId = p.Id";

            // With both ids, both conditions are ANDed; with only a configuration id, only that id
            // filters. With neither, every configuration is returned, archived ones included.
            if (projectId != null)
            {
                sql += " WHERE c.ProjectId = @projectId";
                if (configurationId != null) sql += " AND c.Id = @configurationId";
            }
            else if (configurationId != null)
            {
                sql += " WHERE c.Id = @configurationId";
            }

            IEnumerable<MinimalConfiguration> configs;

            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                configs =
                    dbConnection.Connection.Query<MinimalConfiguration>(sql,
                                                new
                                                {
                                                    truthy = true,
                                                    falsey = false,
                                                    projectId = projectId,
                                                    configurationId = configurationId
                                                });
            }

            return configs.ToList();
        }

        /// <summary>
        /// Adds the ConfigId column used as the dictionary key in GetStatisticsForConfigurations.
        /// </summary>
        private class ConfigurationStatisticsWithConfigId : ConfigurationStatistics
        {
            public Guid ConfigId { get; set; }
        }

        /// <summary>
        /// Returns repositories linked to the given configurations, plus project-scoped
        /// repositories linked to any configuration of the project. Rows are folded into one DTO
        /// per repository.
        /// </summary>
        public IEnumerable<RepositoryScopeDTO> GetRelatedRepositories(Guid projectId, IList<Guid> configurationIds)
        {
            // Configurations
            var configsCondition = string.Empty;
            if (configurationIds.Any())
            {
                var configIds = string.Join(",", configurationIds.Select(x => $"'{x}'"));
                configsCondition = $"cr.configurationid IN ({configIds})";
            }

            // Project
            var projectCondition = projectId == Guid.Empty ? string.Empty :
                $"(c.projectid = '{projectId}' AND r.projectid IS NOT NULL AND r.configurationid IS NULL)";

            // An empty id list together with an empty project id leaves nothing to filter on, so
            // no query runs.
            if (string.IsNullOrEmpty(configsCondition) && string.IsNullOrEmpty(projectCondition))
            {
                return Enumerable.Empty<RepositoryScopeDTO>();
            }

            // Only a non-empty condition is used; when both are present they are ORed, giving
            // "(cr.configurationid IN (...) OR (c.projectid = ...))".
            var or = string.IsNullOrEmpty(configsCondition) ? projectCondition
                : string.IsNullOrEmpty(projectCondition) ? configsCondition
                : $"({configsCondition} OR {projectCondition})";

            // Scope is labelled Global when the repository has neither a project nor a
            // configuration, Project when it has only a project, and Configuration otherwise.
            // Dapper splits at the second Id, so c.Id and c.name fill a NamedEntityDTO.
            var sql = $@"SELECT r.id, r.name, CASE WHEN r.projectId IS NULL AND r.configurationId IS NULL THEN 'Global' WHEN r.configurationId IS NULL THEN 'Project' ELSE 'Configuration' END AS Scope, c.Id, c.name
				FROM builds_repository r
				INNER JOIN {BuildConstants.Database.TableNames.ConfigurationRepository} cr
				ON cr.repositoryid = r.Id
				INNER JOIN builds_configuration c
				ON cr.configurationid = c.Id
				WHERE r.archived = @archived AND {or}";

            // Maps each repository id to a single DTO, so every row for the same repository
            // updates the same object.
            var lookup = new Dictionary<Guid, RepositoryScopeDTO>();
            IEnumerable<RepositoryScopeDTO> repos;
            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                repos = dbConnection.Connection.Query<RepositoryScopeDTO, NamedEntityDTO, RepositoryScopeDTO>(sql,
                     (r, c) =>
                     {
                         if (!lookup.TryGetValue(r.Id, out RepositoryScopeDTO repositoryItem))
                         {
                             lookup.Add(r.Id, r);
                             repositoryItem = r;
                         }

                         // A configuration from the requested list is added once to the
                         // repository's Configurations. Any other configuration can only have
                         // matched through the project condition, so the repository is marked as
                         // related to the project instead.
                         if (configurationIds.Contains(c.Id))
                         {
                             if (!repositoryItem.Configurations.Contains(c))
                             {
                                 repositoryItem.Configurations.Add(c);
                             }
                         }
                         else
                         {
                             repositoryItem.IsRelatedToProject = true;
                         }

                         // Every row for the same repository returns the same shared instance, and
                         // Distinct collapses these repeats.
                         return repositoryItem;
                     }, new { archived = false }).Distinct();
            }

            return repos;
        }
    }
}
