using System;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class RepositoryBranchDTO
    {
        /// <summary>
        /// All members are plain properties; LastCommitDate is null when no commit date is known.
        /// </summary>
        public RepositoryBranchDTO() { }

        /// <summary>
        /// Branch ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Repository ID
        /// </summary>
        public Guid RepositoryId { get; set; }

        /// <summary>
        /// Branch path
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Branch display name
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Last commit date
        /// </summary>
        public DateTime? LastCommitDate { get; set; }
    }
}
