/*
 * Read-only issue reference tied to a changeset by ChangesetId. UserId is nullable, so an issue
 * may carry no user id.
 */
using System;

namespace Continua.Modules.Builds.API.Common
{
    public interface IIssueInfo
    {
        string IssueURL { get; }
        string Name { get; }
        string Params { get; }
        string RepositoryUserName { get; }
        string RepositoryName { get; }
        string RepositoryChangeId { get; }
        Guid ChangesetId { get; }
        Guid? UserId { get; }
        string FullName { get; }
    }
}
