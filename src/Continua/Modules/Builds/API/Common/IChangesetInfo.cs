/*
 * Read-only view of one changeset for display, covering repository, author, comment, branch,
 * files, issues and tags. Each list is paired with its own count. The author appears both as a
 * repository user name and as a user id with a first and last name.
 */
using Continua.Modules.Builds.Enums;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.API.Common
{
    public interface IChangesetInfo
    {
        Guid Id { get; }
        string RepositoryName { get; }
        Guid RepositoryId { get; }
        DateTime Created { get; }
        int OrderNumber { get; }
        string RepositoryUserName { get; }
        string RepositoryChangeId { get; }
        string Comment { get; }
        /// <summary>
        /// Files, Issues and Tags use the read-only info types, and each of those types carries a
        /// ChangesetId field.
        /// </summary>
        IList<IChangesetFileInfo> Files { get; }
        int FileCount { get; }
        IList<IIssueInfo> Issues { get; }
        string Branch { get; }
        string BranchDisplayName { get; }
        string Parents { get; }
        bool TriggeredBuild { get; }
        bool Triggering { get; }
        bool SupportsListingAllChangesetFiles { get; }
        string UserName { get; }
        Guid UserId { get; }
        string FirstName { get; }
        string LastName { get; }
        int IssueCount { get; }
        IList<IChangesetTagInfo> Tags { get; }
        int TagCount { get; }
        string FirstTagName { get; }
        bool IsTagChange { get; }
        bool HasFileCommits { get; }

        string ChangedTagName { get; }
        ChangesetTagChangeType TagChangeType { get; }

        string ErrorMessage { get; }


        string FullName { get; }
    }
}
