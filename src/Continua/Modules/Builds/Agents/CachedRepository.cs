/*
 * Links a repository id to a source checkout location, and SourceCheckoutLocation is marked as
 * required.
 */
using Continua.Core.Entities;
using Continua.Modules.Builds.Common;
using System;
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds.Agents
{
    /// <summary>
    ///     Entity class which stores the source checkout location of a cached repository.
    /// </summary>
    public class CachedRepository
    {
        public CachedRepository()
        { }

        public CachedRepository(Guid repositoryId, SourceCheckoutLocation sourceCheckoutLocation)
        {
            RepositoryId = repositoryId;
            SourceCheckoutLocation = sourceCheckoutLocation;
        }

        #region Properties

        public virtual Guid Id { get; protected set; }

        public virtual Guid RepositoryId { get; set; }

        [Required]
        public virtual SourceCheckoutLocation SourceCheckoutLocation { get; set; }
        #endregion

        /// <summary>
        /// The copy has the same RepositoryId and SourceCheckoutLocation value, but its Id is left
        /// at its default.
        /// </summary>
        public virtual CachedRepository Copy()
        {
            return new CachedRepository(RepositoryId, SourceCheckoutLocation);
        }
    }
}
