using System;
using System.Collections.Generic;
using Continua.Common.Expressions.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The conditions an agent must meet to run a stage, as the conditions dialog edits them.
    /// </summary>
    public class AgentConditionsModel
    {
        public AgentConditionsModel()
        {
            Conditions = new List<ExpressionDTO>();
        }

        public AgentConditionsModel(Guid agentId, List<ExpressionDTO> conditions, bool conditionsEnabled)
        {
            AgentId = agentId;
            Conditions = conditions;
            ConditionsEnabled = conditionsEnabled;
        }

        public Guid AgentId { get; set; }

        public List<ExpressionDTO> Conditions { get; set; }

        public bool ConditionsEnabled { get; set; }
    }
}
