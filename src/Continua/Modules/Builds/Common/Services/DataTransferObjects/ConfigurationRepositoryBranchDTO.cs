/*
 * Wraps a RepositoryBranchDTO and adds a HasMappings flag.
 */
namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class ConfigurationRepositoryBranchDTO : RepositoryBranchDTO
    {
        /// <summary>
        /// Copies only DisplayName, Id, Path and RepositoryId from the source, so any other
        /// inherited members keep their defaults. A null source throws NullReferenceException.
        /// </summary>
        public ConfigurationRepositoryBranchDTO(RepositoryBranchDTO repositoryBranchDTO, bool hasMappings = false)
        {
            DisplayName = repositoryBranchDTO.DisplayName;
            Id = repositoryBranchDTO.Id;
            Path = repositoryBranchDTO.Path;
            RepositoryId = repositoryBranchDTO.RepositoryId;
            HasMappings = hasMappings;
        }

        public bool HasMappings { get; set; }
    }
}
