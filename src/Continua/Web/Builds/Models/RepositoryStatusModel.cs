using System;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// Repository data transfer object with additional information for the Home Page that requested Repositories
    /// </summary>
    public class RepositoryStatusModel : DTO.DataTransferObject
    {
        /// <summary>
        /// Hyper reference allowing the Age of the repository information to be updated.
        /// </summary>
        public string CheckHref { get; set; }

        /// <summary>
        /// Last updated since Epoch
        /// </summary>
        public string LastCheckedString { get; set; }

        /// <summary>
        /// Last updated in human-friendly format
        /// </summary>
        public string LastCheckedHumanised { get; set; }

        /// <summary>
        /// Last updated in ticks since Epoch
        /// </summary>
        public long LastCheckedTicks { get; set; }

        /// <summary>
        /// Human-friendly text for the repository status
        /// </summary>
        public string StatusText { get; set; }

        /// <summary>
        /// System of icon used (used to identify in script how to handle)
        /// </summary>
        public string IconType { get; set; }

        /// <summary>
        /// URL for Continua logo icon
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Repository identifier
        /// </summary>
        public Guid Id { get; set; }
    }
}
