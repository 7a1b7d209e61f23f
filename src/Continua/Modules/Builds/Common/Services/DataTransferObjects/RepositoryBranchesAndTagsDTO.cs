/*
 * Summarizes one repository for queuing: its default branch, counts of branches and tags, the
 * latest tag, revision and comment, and the selected revision and comment. The parameterless
 * constructor sets both counts to zero and leaves the repository and all strings null.
 */
using Continua.Common.Services.DataTransferObjects;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class RepositoryBranchesAndTagsDTO
    {
        public RepositoryBranchesAndTagsDTO()
        {
            BranchCount = 0;
            TagCount = 0;
        }

        /// <summary>
        /// Parameter order differs from member order: tagCount comes last, after selectedComment,
        /// but is stored right after branchCount, so callers must pass the counts in the second and
        /// ninth positions.
        /// </summary>
        public RepositoryBranchesAndTagsDTO(EntityDTO repository, string defaultBranch, int branchCount, string latestTag, string latestRevision, string latestComment, string selectedRevision, string selectedComment, int tagCount)
        {
            Repository = repository;
            DefaultBranch = defaultBranch;
            BranchCount = branchCount;
            TagCount = tagCount;
            LatestTag = latestTag;
            LatestRevision = latestRevision;
            LatestComment = latestComment;
            SelectedRevision = selectedRevision;
            SelectedComment = selectedComment;
        }

        [DataMember(Order = 1)]
        public EntityDTO Repository { get; set; }

        [DataMember(Order = 2)]
        public string DefaultBranch { get; set; }

        [DataMember(Order = 3)]
        public int BranchCount { get; set; }

        [DataMember(Order = 4)]
        public int TagCount { get; set; }

        [DataMember(Order = 5)]
        public string LatestTag { get; set; }

        [DataMember(Order = 6)]
        public string LatestRevision { get; set; }

        [DataMember(Order = 7)]
        public string LatestComment { get; set; }

        [DataMember(Order = 8)]
        public string SelectedRevision { get; set; }

        [DataMember(Order = 9)]
        public string SelectedComment { get; set; }
    }
}
