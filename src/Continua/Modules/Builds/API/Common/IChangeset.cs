/*
 * Mutable changeset record holding the comment, branch, revision, tags and files, plus flags and
 * counts for caching and build triggering. Files are exposed only as an IReadOnlyList, so callers
 * add them through AddFile or AddFiles. Tags are read through GetTags and written through
 * AddOrUpdateTag rather than through a list property.
 */
using Continua.Modules.Builds.Enums;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.API.Common
{
    public interface IChangeset
    {
        IList<ITagInfo> GetTags();
        void AddOrUpdateTag(ITagInfo tagInfo);

        IRepositoryBranch Branch { get; set; }
        Dictionary<string, string> ChangesetState { get; }
        string Comment { get; set; }
        DateTime Created { get; set; }
        int OrderNumber { get; set; }
        IReadOnlyList<IChangesetFile> ChangesetFiles { get; }
        bool HasFileCommits { get; set; }
        IList<string> ModifiedFolders { get; }
        IList<string> DeletedFolders { get; }
        string RepositoryUserName { get; set; }
        ITagInfo TagChangeInfo { get; set; }
        TagInfoType TagInformationType { get; set; }
        string ToDetailedString();
        bool TriggerBuild { get; set; }
        string VCSRevision { get; set; }

        bool IsInExternalChangesetsCache { get; set; }
        bool IsBranchDeletion { get; set; }
        string CacheRevision { get; set; }
        void AddFile(IChangesetFile file);
        void AddFiles(IEnumerable<IChangesetFile> files);
        string ErrorMessage { get; set; }

        int FileCount { get; set; }
        int IssueCount { get; set; }
        int TagCount { get; set; }

        /// <summary>
        /// Returns the copy typed as IChangeset, so a caller can change the copy without depending
        /// on a concrete class.
        /// </summary>
        IChangeset Clone();
    }
}
