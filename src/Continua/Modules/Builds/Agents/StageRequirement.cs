/*
 * Carries a stage's id, name, position and combined requirement text, plus the project,
 * configuration and variables that go with it. The constructor sets only the first four; Project,
 * Configuration and Variables stay null until assigned.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Agents
{
    public class StageRequirement
    {
        public StageRequirement(Guid id, string name, int stageOrder, string allRequirements)
        {
            Id                  = id;
            Name                = name;
            AllRequirements     = allRequirements;
            StageOrder          = stageOrder;
        }
        
     
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int StageOrder { get; set; }
        public string AllRequirements { get; set; }

        public DescribedEntityDTO Project { get; set; }
        public DescribedEntityDTO Configuration { get; set; }
        public List<StageRequirementVariable> Variables { get; set; }
    }
}
