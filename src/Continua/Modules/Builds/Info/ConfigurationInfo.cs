using System;
using Continua.Modules.Builds.API.Common;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IConfigurationInfo"/>.
    /// </summary>
    public class ConfigurationInfo
        : IConfigurationInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationInfo"/> class.
        /// </summary>
        public ConfigurationInfo(EntityDTO dto)
        {
            // Values are copied once; a null dto throws here.
            Id = dto.Id;
            Name = dto.Name;
            Slug = dto.Slug;
        }

        #region IConfigurationInfo Members
        public Guid Id { get; }
        /// <summary>
        /// Name of the configuration.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Slug of the configuration.
        /// </summary>
        public string Slug { get; }
        #endregion
    }
}
