/*
 * Holds the defaults and options for queuing a build of one configuration: changeset association,
 * forced repository check, change accumulation, per-repository branch and tag data and expanded
 * variables. Its lists start null until assigned.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class QueueConfigurationDetailsDTO
    {
        public BuildChangesetAssociationOptions DefaultChangesetAssociation { get; set; }

        public bool DefaultForceRepositoryCheck { get; set; }

        public bool DefaultAccumulateChanges { get; set; }

        public bool HasQueueConditions { get; set; }

        public IList<RepositoryBranchesAndTagsDTO> RepositoryBranchesAndTags { get; set; }

        public string TabSequence { get; set; }

        public IList<ConfigurationVariableDTO> ExpandedVariables { get; set; }

        public SecurableEntityWithProjectDTO Configuration { get; set; }
    }
}
