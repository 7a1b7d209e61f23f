/*
 * Loads stage requirements for matching stages to agents. Each one is a stage definition from the
 * latest version of an enabled, non-archived configuration, together with its configuration,
 * project and variables. Three public entry points narrow the same private query by project, by
 * configuration or not at all. The query returns one row per stage-and-variable pair, and a Dapper
 * multi-map callback folds those rows into one StageRequirement per stage id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Agents;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Dapper;

namespace Continua.Modules.Builds.Data.Dapper
{
    public class StageData : DapperData
    {
        public StageData(IDatabaseFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Gets the "StageRequirements" data which is then used for matching stages to agents. Requires the knowledge of the project and/or configuration and will return stage
        /// requirements for the latest version of the configurations. If neither are specified then get all stage requirements for all enabled and non-archived stages.
        /// </summary>
        public List<StageRequirement> GetProjectStageRequirements(Guid? projectId)
        {
            // A null projectId adds no filter, so this call then returns the same stages as
            // GetAllStageRequirements.
            return GetStageRequirements(projectId);
        }

        public List<StageRequirement> GetConfigurationStageRequirements(Guid configurationId)
        {
            return GetStageRequirements(configurationId: configurationId);
        }

        public List<StageRequirement> GetAllStageRequirements()
        {
            return GetStageRequirements();
        }

        private List<StageRequirement> GetStageRequirements(Guid? projectId = null, Guid? configurationId = null)
        {
            List<StageRequirement> stageRequirements;

            // Variables come from the configuration's namespace and from its parent namespace.
            // IsProjectVariable is true when a variable belongs to the parent namespace. Dapper
            // splits each row at every Id column: sd columns fill the StageRequirement, c the
            // configuration, p the project and v the variable.
            var sql = @"SELECT sd.Id, sd.Name, sd.StageOrder, sd.AllRequirements, c.Id, c.Name, c.NameSortCode as SortCode, c.Description, 
							p.Id, p.Name, p.NameSortCode as SortCode, p.slug, p.Description, v.Id, v.Name, v.Value, v.ElementType, v.Description, 
							CASE WHEN v.variablenamespaceid = vn.parentnamespaceid THEN @trueValue ELSE @falseValue END as IsProjectVariable
						FROM builds_stagedefinition sd 
						INNER JOIN builds_configurationversion cv ON sd.configurationversionid = cv.id 
						INNER JOIN builds_configuration c ON cv.configurationid = c.id AND cv.id = c.latestconfigurationversionid 
						INNER JOIN core_project p ON c.projectid = p.id
						LEFT JOIN core_variablenamespace vn ON c.variablenamespaceid = vn.id
						LEFT JOIN core_variable v ON vn.id = v.variablenamespaceid OR vn.parentnamespaceid = v.variablenamespaceid 
						WHERE c.enabled = @enabled AND c.archived = @archived
			";

            // The two filters are ANDed when both are given, although each public wrapper passes
            // at most one.
            if (configurationId != null) sql += " AND c.id= @configurationId";
            if (projectId != null) sql += " AND p.id= @projectId";

            var parameters = new
            {
                archived = false,
                enabled = true,
                trueValue = true,
                falseValue = false,
                configurationId = configurationId,
                projectId = projectId
            };

            using (var dbConnection = this.DatabaseFactory.NewConnection())
            {
                // Keyed by stage definition id, so the repeated rows of one stage merge into a
                // single StageRequirement.
                var stepLookup = new Dictionary<Guid, StageRequirement>();
                dbConnection.Connection.Query<StageRequirement, DescribedEntityDTO, DescribedEntityDTO, StageRequirementVariable, StageRequirement>(sql,
                    (sr, c, p, v) =>
                    {
                        if (!stepLookup.TryGetValue(sr.Id, out StageRequirement target))
                        {
                            target = sr;
                            stepLookup.Add(sr.Id, target);
                        }

                        // Every row of a stage carries the same configuration and project, so
                        // reassigning them on each row does not change the result.
                        target.Project = p;
                        target.Configuration = c;

                        if (target.Variables == null)
                        {
                            target.Variables = new List<StageRequirementVariable>();
                        }

                        // A stage with no variables still yields a row through the LEFT JOIN.
                        // Skipping the empty or nameless variable leaves that stage with an empty
                        // Variables list.
                        if (v != null && v.Name != null)
                        {
                            target.Variables.Add(v);
                        }

                        // The callback's return value is not used. Dapper buffers by default, so
                        // the callback runs for every row during Query, and the result is read
                        // from stepLookup instead.
                        return sr;
                    }, parameters).AsQueryable();

                stageRequirements = stepLookup.Values.ToList();
            }

            return stageRequirements;
        }
    }
}
