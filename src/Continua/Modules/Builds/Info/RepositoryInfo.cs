using System;
using System.Linq;
using System.Collections.Generic;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IRepositoryInfo"/>.
    /// </summary>
    public class RepositoryInfo
        : IRepositoryInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryInfo"/> class.
        /// </summary>
        public RepositoryInfo(BuildRepositoryDTO dto)
        {
            Branch = dto.Branch;
            BranchDisplayName = dto.BranchDisplayName;
            Id = dto.Id;
            IssueTrackerName = dto.IssueTrackerName;
            Name = dto.Name;
            RepositoryType = dto.RepositoryType;
            RepositoryUrl = dto.RepositoryUrl;
            // Falls back to the raw URL when no normalised form is given, so this is null only
            // when both are null.
            NormalisedRepositoryUrl = dto.NormalisedRepositoryUrl ?? dto.RepositoryUrl;
            TagName = dto.TagName;
            Description = dto.Description;
		}

        #region IRepositoryInfo Members
        public Guid Id { get; }
        public string Name { get; }
        public string Description { get; }
        public string IssueTrackerName { get; }
        public string Branch { get; }
        public string BranchDisplayName { get; }
        public string TagName { get; }
        public string RepositoryUrl { get; }
        public string NormalisedRepositoryUrl { get; }
        public string RepositoryType { get; }
        public bool HasMatchingNameAndValidRemoteUrl(string repoName)
        {
            if (string.IsNullOrWhiteSpace(RepositoryUrl) || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(repoName))
            {
                return false;
            }

            // Example: " MyRepo " matches "myrepo".
            if (!repoName.Trim().Equals(Name.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var url = RepositoryUrl.Trim();
            if (url.StartsWith("git@", StringComparison.InvariantCultureIgnoreCase))
            {
                url = "ssh://" + url.Replace(":", "/");
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (uri.IsFile)
            {
                return false;
            }

            return true;
        }

        public bool HasMatchingNameInListAndValidRemoteUrl(IList<string> listOfRepoNames)
        {
            if (string.IsNullOrWhiteSpace(RepositoryUrl) || string.IsNullOrWhiteSpace(Name))
            {
                return false;
            }

            // Blank entries in the list are skipped. A null list throws from Any instead of
            // returning false.
            if (!listOfRepoNames.Any(r => !string.IsNullOrWhiteSpace(r) && r.Trim().Equals(Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var url = RepositoryUrl.Trim();
            if (url.StartsWith("git@", StringComparison.InvariantCultureIgnoreCase))
            {
                url = "ssh://" + url.Replace(":", "/");
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (uri.IsFile)
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
