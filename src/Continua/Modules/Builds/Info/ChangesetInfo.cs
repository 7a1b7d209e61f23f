using System;
using Continua.Modules.Builds.API.Common;
using System.Collections.Generic;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IChangesetInfo"/>.
    /// </summary>
    public class ChangesetInfo
        : IChangesetInfo
    {
        #region Constructors
        /// <summary>
        /// The dto is kept and read live; a null dto throws on the first property read, not here.
        /// </summary>
        public ChangesetInfo(ChangesetDTO dto)
        {
            _dto = dto;

            // Built on first access of Files; unlike BuildInfo, a null Files list on the dto
            // throws here instead of giving an empty list.
            _files = new Lazy<IList<IChangesetFileInfo>>(() =>
            {
                IList <IChangesetFileInfo> files = new List<IChangesetFileInfo>();
                foreach (SourceFileDTO file in _dto.Files)
                {
                    files.Add(new ChangesetFileInfo(file));
                }
                return files;
            });

            // Same lazy pattern for Issues; the loop variable named file holds an IssueDTO.
            _issues = new Lazy<IList<IIssueInfo>>(() =>
            {
                IList<IIssueInfo> issues = new List<IIssueInfo>();
                foreach (IssueDTO file in _dto.Issues)
                {
                    issues.Add(new IssueInfo(file));
                }
                return issues;
            });

            // Same lazy pattern for Tags; a null Tags list throws on first access.
            _tags = new Lazy<IList<IChangesetTagInfo>>(() =>
            {
                IList<IChangesetTagInfo> tags = new List<IChangesetTagInfo>();
                foreach (ChangesetTagDTO tag in _dto.Tags)
                {
                    tags.Add(new ChangesetTagInfo(tag));
                }
                return tags;
            });
        }
        #endregion

        #region Fields
        private readonly ChangesetDTO _dto;

        //lazy loading...
        private readonly Lazy<IList<IChangesetFileInfo>> _files;
        private readonly Lazy<IList<IIssueInfo>> _issues;
        private readonly Lazy<IList<IChangesetTagInfo>> _tags;
        #endregion

        #region IChangesetInfo Members
        /// <summary>
        /// Changeset id.
        /// </summary>
        public Guid Id
        {
            get { return _dto.Id; }
        }

        /// <summary>
        /// Name of the repository that this changeset belongs to.
        /// </summary>
        public string RepositoryName
        {
            get { return _dto.RepositoryName; }
        }

        /// <summary>
        /// The type of this repository. See  <see cref="RepositoryType"/>
        /// </summary>
        public string RepositoryType
        {
            get { return _dto.RepositoryType; }
        }

        /// <summary>
        /// Id of the repository this changeset belongs to.
        /// </summary>
        public Guid RepositoryId
        {
            get { return _dto.RepositoryId; }
        }

        /// <summary>
        /// The <see cref="DateTime"/> this changeset was created.
        /// </summary>
        public DateTime Created
        {
            get { return _dto.Created; }
        }

        /// <summary>
        /// The number of this changeset relative to all other changesets loaded by Continua CI for the parent repository.
        /// </summary>
        public int OrderNumber
        {
            get { return _dto.OrderNumber; }
        }      

        /// <summary>
        /// The user name of the submitter as known by the source repository.
        /// </summary>
        public string RepositoryUserName
        {
            get { return _dto.RepositoryUserName; }
        }

        /// <summary>
        /// The changeset id that is native to the source repository.
        /// </summary>
        public string RepositoryChangeId
        {
            get { return _dto.RepositoryChangeId; }
        }

        /// <summary>
        /// The changesets comment provided by the user who wrote it <see cref="UserName"/>.
        /// </summary>
        public string Comment
        {
            get { return _dto.Comment; }
        }

        /// <summary>
        /// The changesets files that were submitted to source control.
        /// </summary>
        public IList<IChangesetFileInfo> Files
        {
            // Files is a separate list from FileCount, which comes from the dto and is not checked
            // against it.
            get { return _files.Value; }
        }

        /// <summary>
        /// The amount of files that were included in this changeset
        /// </summary>
        public int FileCount
        {
            get { return _dto.FileCount; }
        }

        /// <summary>
        /// The issues (or jobs) that are associated with these changes.
        /// </summary>
        public IList<IIssueInfo> Issues
        {
            get { return _issues.Value; }
        }


        /// <summary>
        /// The branch that this changeset belongs to.
        /// </summary>
        public string Branch
        {
            get { return _dto.Branch; }
        }

        /// <summary>
        /// The display name of the branch that this changeset belongs to.
        /// </summary>
        public string BranchDisplayName
        {
            get { return _dto.BranchDisplayName; }
        }

        /// <summary>
        /// The parent(s) of this changeset.
        /// </summary>
        public string Parents
        {
            get { return _dto.Parents; }
        }

        /// <summary>
        /// Whether or not this changeset triggered a build.
        /// </summary>
        public bool TriggeredBuild
        {
            // Reads the dto's TriggerBuild, exposed under the name TriggeredBuild.
            get { return _dto.TriggerBuild; }
        }

        /// <summary>
        /// Whether or not this changeset triggered a build at the time it was listed.
        /// This may differ from the <see cref="TriggeredBuild"/> value since a changeset does
        /// not usually trigger a build until it polls again (which is defined in a task).
        /// </summary>
        public bool Triggering { get { return _dto.Triggering; } }

        /// <summary>
        /// True if files can be retrieved from the repository at a specific version.
        /// </summary>
        public bool SupportsListingAllChangesetFiles
        {
            get { return _dto.SupportsListingAllChangesetFiles; }
        }

        /// <summary>
        /// The user name on the remote user account.
        /// </summary>
        public string UserName
        {
            get { return _dto.UserName; }
        }

        /// <summary>
        /// The id of the local user account.
        /// </summary>
        public Guid UserId
        {
            get { return _dto.UserId; }
        }

        /// <summary>
        /// First name of the submitter of this changeset.
        /// </summary>
        public string FirstName
        {
            get { return _dto.FirstName; }
        }

        /// <summary>
        /// Last name.
        /// </summary>
        public string LastName
        {
            get { return _dto.LastName; }
        }

        /// <summary>
        /// The amount of issues (or jobs) that this changeset is associated with.
        /// </summary>
        public int IssueCount
        {
            // IssueCount and TagCount are dto values, not the lengths of Issues and Tags.
            get { return _dto.IssueCount; }
        }

        /// <summary>
        /// The tags that are associated with these changes.
        /// </summary>
        public IList<IChangesetTagInfo> Tags
        {
            get { return _tags.Value; }
        }

        /// <summary>
        /// The number of tags that are associated with these changes.
        /// </summary>
        public int TagCount
        {
            get { return _dto.TagCount; }
        }

        /// <summary>
        /// The name of the first tag associated with this changeset (if any).
        /// </summary>
        public string FirstTagName
        {
            get { return _dto.FirstTagName; }
        }

        /// <summary>
        /// If this changeset is a tag change set, indicates the entire changeset is just containing the tag changes like adding or deleting tags
        /// with no commited file modifications.
        /// </summary>
        public bool IsTagChange
        {
            get { return _dto.IsTagChange; }
        }

        /// <summary>
        /// Indicates that the changeset has some commited file modifications (including deleted, added, modified etc)
        /// </summary>
        public bool HasFileCommits
        {
            get { return _dto.HasFileCommits; }
        }

        /// <summary>
        /// When <see cref="IsTagChange"/> is true, The name of the tag this change is performing the action on, else null
        /// </summary>
        public string ChangedTagName
        {
            get { return _dto.ChangedTagName; }
        }

        /// <summary>
        /// When <see cref="IsTagChange"/> is true, The action this tag change is performing (delete or creation of tag)
        /// </summary>
        public ChangesetTagChangeType TagChangeType
        {
            get { return _dto.TagChangeType; }
        }

        /// <summary>
        /// The error message associated with the last pull action.
        /// </summary>
        public string ErrorMessage
        {
            get { return _dto.ErrorMessage; }
        }
        /// <summary>
        /// Combination of first name and last name.
        /// </summary>
        public string FullName
        {
            get { return _dto.FullName; }
        }

        #endregion
    }
}
