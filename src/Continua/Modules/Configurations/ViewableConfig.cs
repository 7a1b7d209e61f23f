/*
 * Carries a configuration's id, name, sort code and enabled flag together with its project's id,
 * name, sort code and slug, all copied straight from the constructor arguments with no checks. The
 * sort codes travel beside the names so callers can order by them; the parameterless constructor
 * leaves every property at its default.
 */
using System;

namespace Continua.Modules.Configurations
{
    /// <summary>
    /// Represents a minimal view of a configuration with project and 
    /// allows ordering/sorting for configurations.
    /// </summary>
    public class ViewableConfig
    {
        public ViewableConfig()
        {
        }

        /// <summary>
        /// projectSlug is stored in SlugName, and enabled comes last in the argument list but is
        /// set first.
        /// </summary>
        public ViewableConfig(Guid configId, string configName, string configSortCode, Guid projectId, string projectName, string projectSortCode, string projectSlug, bool enabled)
        {
            Id = configId;
            Enabled = enabled;
            ConfigurationName = configName;
            ConfigurationSortCode = configSortCode;

            ProjectId = projectId;
            ProjectName = projectName;
            ProjectSortCode = projectSortCode;
            SlugName = projectSlug;
        }

        public Guid Id { get; set; }
        public string ConfigurationName { get; set; }
        public string ConfigurationSortCode { get; set; }
        public bool Enabled { get; set; }

        public Guid ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectSortCode { get; set; }
        public string SlugName { get; set; }
    }
}
