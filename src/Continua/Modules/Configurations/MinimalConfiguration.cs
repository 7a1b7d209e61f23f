using System;

namespace Continua.Modules.Configurations
{
    /// <summary>
    /// Represents a minimal view of a configuration containing only the data that is 
    /// quickly accessible without any fetching joins or ordering.
    /// </summary>
    public class MinimalConfiguration
    {
        public MinimalConfiguration()
        {
        }

        /// <summary>
        /// Parameter order differs from property order: the name comes second here, so positional
        /// callers must pass the id, then the name, then the project id.
        /// </summary>
        public MinimalConfiguration(Guid configId, string configName, Guid projectId, Guid statisticsId, bool archived, bool hasBuilds)
        {
            Id = configId;
            Archived = archived;
            Name = configName;
            ProjectId = projectId;
            StatisticsId = statisticsId;
            HasBuilds = hasBuilds;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Archived { get; set; }
        public Guid ProjectId { get; set; }
        public Guid StatisticsId { get; set; }
        public bool HasBuilds { get; set; }
    }
}
