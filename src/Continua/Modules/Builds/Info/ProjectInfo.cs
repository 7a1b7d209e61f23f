using System;
using Continua.Modules.Builds.API.Common;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IProjectInfo"/>.
    /// </summary>
    public class ProjectInfo
        : IProjectInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectInfo"/> class.
        /// </summary>
        public ProjectInfo(EntityDTO dto)
        {
            // Copied once at construction; a null dto throws here.
            Id = dto.Id;
            Name = dto.Name;
            Slug = dto.Slug;
        }
        #region IProjectInfo Members
        public Guid Id { get; }

        public string Name { get; }

        public string Slug { get; }
        #endregion
    }
}
