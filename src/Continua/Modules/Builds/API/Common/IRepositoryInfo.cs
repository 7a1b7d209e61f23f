/*
 * Read-only description of a repository and its current branch or tag, giving both the raw and the
 * normalised repository URL.
 */
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.API.Common
{
    public interface IRepositoryInfo
    {
        Guid Id { get; }
        string Name { get; }
        string Description { get; }
        string IssueTrackerName { get; }
        string Branch { get; }
        string BranchDisplayName { get; }
        string TagName { get; }
        string RepositoryUrl { get; }
        string NormalisedRepositoryUrl { get; }
        string RepositoryType { get; }

        /// <summary>
        /// One form takes a single repository name and the other a list of names, and both return a
        /// bool.
        /// </summary>
        bool HasMatchingNameAndValidRemoteUrl(string repoName);
        bool HasMatchingNameInListAndValidRemoteUrl(IList<string> listOfRepoNames);

    }
}
