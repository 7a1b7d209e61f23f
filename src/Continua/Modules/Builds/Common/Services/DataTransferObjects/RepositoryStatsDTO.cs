/*
 * Holds summary counts and the latest changeset details for one repository.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class RepositoryStatsDTO
    {
        public RepositoryStatsDTO()
        {
        }

        /// <summary>
        /// Counts start at -1 here to mark them as not yet filled, distinct from a real zero; the
        /// parameterless constructor leaves them at 0 instead.
        /// </summary>
        public RepositoryStatsDTO(Guid id)
        {
            RepositoryId = id;
            ChangesetCount = -1;
            BranchCount = -1;
            TagCount = -1;
            LatestChangesetCreated = null;
        }

        [DataMember(Order = 1)]
        public Guid RepositoryId { get; set; }

        [DataMember(Order = 2)]
        public int ChangesetCount { get; set; }

        [DataMember(Order = 3)]
        public int BranchCount { get; set; }

        [DataMember(Order = 4)]
        public int TagCount { get; set; }

        /// <summary>
        /// Stays null until a latest changeset date is recorded; the id constructor sets it to null
        /// explicitly.
        /// </summary>
        [DataMember(Order = 5)]
        public DateTime? LatestChangesetCreated { get; set; }

        [DataMember(Order = 6)]
        public string LatestChangesetComment { get; set; }

        [DataMember(Order = 7)]
        public string LatestBranchDisplayName { get; set; }
    }
}
