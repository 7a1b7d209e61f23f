/*
 * Holds the branch settings for one configuration and one repository: a default branch path and
 * expression, an auto-match flag, and three lists of linkages and branch-aware repository details.
 */
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Data Transfer object that represents the mappings between branches in repositories.
    /// </summary>
    public class ConfigurationRepositoryBranchMappingsDTO
    {
        /// <summary>
        /// Only RepositoryBranchMappings starts as an empty list. BranchAwareRepositoryDetails and
        /// NewRepositoryBranchMappings stay null until they are assigned.
        /// </summary>
        public ConfigurationRepositoryBranchMappingsDTO()
        {
            RepositoryBranchMappings = new List<RepositoryBranchLinkageDTO>();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the mapping list exists first. The
        /// configuration id comes before the repository id in the parameters.
        /// </summary>
        public ConfigurationRepositoryBranchMappingsDTO(Guid configurationId, Guid repositoryId) : this()
        {
            RepositoryId = repositoryId;
            ConfigurationId = configurationId;
        }

        public Guid RepositoryId { get; set; }

        public Guid ConfigurationId { get; set; }

        public string DefaultBranchPath { get; set; }

        public string DefaultBranchExpression { get; set; }

        public bool AutoMatchBranchesToTriggeringBranch { get; set; }

        public IList<RepositoryBranchLinkageDTO> RepositoryBranchMappings { get; set; }

        public IList<BranchAwareRepositoryDTO> BranchAwareRepositoryDetails { get; set; }

        public IList<NewRepositoryBranchLinkageDTO> NewRepositoryBranchMappings { get; set; }
    }
}
