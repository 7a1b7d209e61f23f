/*
 * Wraps an IssueDTO as an IIssueInfo without copying its values: every property reads straight
 * through to the stored DTO each time it is accessed, so the wrapper always reflects the DTO's
 * current state.
 */
using Continua.Modules.Builds.API.Common;
using System;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IIssueInfo"/>.
    /// </summary>
    public class IssueInfo
        : IIssueInfo
    {
        /// <summary>
        /// The dto is stored as given. A null dto raises a NullReferenceException on the first
        /// property read, not here.
        /// </summary>
        public IssueInfo(IssueDTO dto)
        {
            _dto = dto;
        }

        private readonly IssueDTO _dto;

        public string IssueURL
        {
            get { return _dto.IssueURL; }
        }

        public string Name
        {
            get { return _dto.Name; }
        }

        public string Params
        {
            get { return _dto.Params; }
        }

        public string RepositoryUserName
        {
            get { return _dto.RepositoryUserName; }
        }

        public string RepositoryName
        {
            get { return _dto.RepositoryName; }
        }

        public string RepositoryChangeId
        {
            get { return _dto.RepositoryChangeId; }
        }

        public Guid ChangesetId
        {
            get { return _dto.ChangesetId; }
        }

        /// <summary>
        /// This is nullable, unlike ChangesetId, so an issue can carry no local user id.
        /// </summary>
        public Guid? UserId
        {
            get { return _dto.UserId; }
        }

        public string FullName
        {
            get { return _dto.FullName; }
        }
    }
}
