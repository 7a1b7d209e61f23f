/*
 * Holds one version-control changeset as an entity: its files, tags, issues and a key/value state
 * map. It keeps the counters FileCount, IssueCount and TagCount, and FirstTagName, in step when
 * items go through its Add, Remove and Issues-setter paths. Files live in a mutable list that is
 * exposed read-only through a wrapper, and the wrapper is rebuilt whenever the list is replaced.
 * The state map and tag info are also flattened to strings (ChangesetStateStored,
 * TagChangeInfoStored) for storage and rebuilt from those strings on set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Core.Entities;
using Continua.Shared.Collections;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories.Changesets
{
	public class Changeset : IChangeset
	{
		/// <summary>
		/// Readonly so the getter and the stored-string setter always work on one instance; the
		/// setter clears and refills it rather than replacing it.
		/// </summary>
		private readonly Dictionary<string, string> _state = new Dictionary<string, string>();
		private IList<Issue> _issues;
		private IList<SourceFile> _files;
		/// <summary>
		/// Read-only view over _files; it must be rebuilt whenever _files is reassigned, or
		/// ChangesetFiles would keep showing the old list.
		/// </summary>
		private ROListWrapper<IChangesetFile, SourceFile> _csfiles;
		/// <summary>
		/// Null means the changeset is not a tag change, which is what IsTagChange tests.
		/// </summary>
		private TagInfo _tagChangeInfo;

		/// <summary>
		/// Starts every collection empty so the Add methods and Clone can append without null
		/// checks; assigning Issues here also sets IssueCount to 0.
		/// </summary>
		public Changeset()
		{
			_files = new List<SourceFile>();
			_csfiles = new ROListWrapper<IChangesetFile, SourceFile>(_files);
			DeletedFolders = new List<string>();
			ModifiedFolders = new List<string>();
			Issues = new List<Issue>();
			Tags = new List<ChangesetTag>();
			HasFileCommits = false;
			IsBranchDeletion = false;
			TagInformationType = TagInfoType.None;
			OrderNumber = 0;
		}

		/// <summary>
		/// Chains to the default constructor, then swaps in the supplied file list (or a new one)
		/// and rebuilds the wrapper to match; FileCount is taken from that list's size.
		/// </summary>
		public Changeset(Repository repository, IRepositoryBranch branch, DateTime created, string repoUserName, User user = null,
			IList<SourceFile> files = null,
			string changeId = null, string comment = null, string parents = null, bool triggerBuild = true,
			string errorMessage = "", int orderNumber = 0)
			: this()
		{
			User = user;
			_files = files ?? new List<SourceFile>();
			_csfiles = new ROListWrapper<IChangesetFile, SourceFile>(_files);

			Repository = repository;
			VCSRevision = changeId;
			Created = created;
			OrderNumber = orderNumber;
			RepositoryUserName = repoUserName;
			// Both texts go through Snip with 10240, the same limit as the StringLength on Comment
			// and ErrorMessage.
			Comment = comment.Snip(10240);
			ErrorMessage = errorMessage.Snip(10240);
			// The as-cast turns any IRepositoryBranch that is not a RepositoryBranch into null.
			Branch = branch as RepositoryBranch;
			Parents = parents;
			TriggerBuild = triggerBuild;
			FileCount = _files.Count;
		}

		/// <summary>
		/// Files and tags are re-created with Clone(result) so they point at the copy, while User,
		/// Repository, Branch and TagChangeInfo are shared references. Id, the folder lists and
		/// Issues are not carried over, so the counters are copied explicitly.
		/// </summary>
		public virtual Changeset Clone()
		{
			var result = new Changeset();

			// Changeset properties
			result.User = User;

			foreach (var file in Files)
			{
				result.Files.Add(file.Clone(result));
			}

			if (ChangesetState != null)
			{
				foreach (var pair in ChangesetState)
				{
					result.ChangesetState.Add(pair.Key, pair.Value);
				}
			}

			result.Repository = Repository;

			result.VCSRevision = VCSRevision;
			result.Created = Created;
			result.OrderNumber = OrderNumber;
			result.RepositoryUserName = RepositoryUserName;
			result.Comment = Comment;
			result.ErrorMessage = ErrorMessage;

			result.Branch = Branch;

			result.Parents = Parents;
			result.TriggerBuild = TriggerBuild;

			// From IChangeset

			result.TagChangeInfo = TagChangeInfo;
			result.IsBranchDeletion = IsBranchDeletion;
			result.HasFileCommits = HasFileCommits;

			foreach (var tag in Tags)
			{
				result.Tags.Add(tag.Clone(result));
			}

			result.FileCount = FileCount;
			result.IssueCount = IssueCount;
			result.TagCount = TagCount;
			result.FirstTagName = FirstTagName;
			result.IsInExternalChangesetsCache = IsInExternalChangesetsCache;

			return result;
		}

		public virtual Guid Id { get; set; }

		public virtual User User { get; set; }

		[Required]
		[StringLength(256)]
		public virtual string VCSRevision { get; set; }

		/// <summary>
		/// The setter rebuilds _csfiles so ChangesetFiles follows the new list; adding to this list
		/// directly does not update FileCount.
		/// </summary>
		public virtual IList<SourceFile> Files
		{
			get { return _files; }
			protected set
			{
				_files = value;
				_csfiles = new ROListWrapper<IChangesetFile, SourceFile>(_files);
			}
		}
		public virtual IList<string> ModifiedFolders { get; protected set; }
		public virtual IList<string> DeletedFolders { get; protected set; }
		public virtual int FileCount { get; set; }
		public virtual int IssueCount { get; set; }
		public virtual int TagCount { get; set; }
		[StringLength(1024)]
		public virtual string FirstTagName { get; set; }

		[Required]
		public virtual Repository Repository { get; set; }

		public virtual DateTime Created { get; set; }
		public virtual int OrderNumber { get; set; }
		[StringLength(256)]
		public virtual string RepositoryUserName { get; set; }
		[StringLength(10240)]
		public virtual string Comment { get; set; }
		[StringLength(10240)]
		public virtual string ErrorMessage { get; set; }
		[StringLength(256)]
		public virtual string CacheRevision { get; set; }

		public virtual RepositoryBranch Branch { get; set; }

		/// <summary>
		/// Setting through the interface keeps only RepositoryBranch instances; any other
		/// implementation stores null.
		/// </summary>
		IRepositoryBranch IChangeset.Branch { get { return Branch; } set { Branch = value as RepositoryBranch; } }

		public virtual IssueConnector IssueConnector { get; set; }

		/// <summary>
		/// The setter reads value.Count to refresh IssueCount, so the value must not be null.
		/// </summary>
		public virtual IList<Issue> Issues
		{
			get { return _issues; }
			set
			{
				_issues = value;
				IssueCount = _issues.Count;
			}
		}

		[StringLength(1024)]
		public virtual string Parents { get; set; }

		public virtual bool TriggerBuild { get; set; }

		public virtual Dictionary<string, string> ChangesetState
		{
			get { return _state; }
		}

		/// <summary>
		/// Serialises the state map as one "key=value\n" line per entry; for example {a:1, b:2}
		/// gives "a=1\nb=2\n".
		/// </summary>
		public virtual string ChangesetStateStored
		{
			get
			{
				var result = string.Empty;
				foreach (var kvp in _state)
				{
					result = $"{result}{kvp.Key}={kvp.Value}\n";
				}
				return result;
			}
			set
			{
				// The setter splits on newlines, dropping empty lines, and then splits each line
				// on '='. It keeps a line only when it has exactly one '=' and its key is not
				// already present, so "x=1=2" is skipped and the first of two duplicate keys wins.
				_state.Clear();
				if (string.IsNullOrEmpty(value))
				{
					return;
				}
				var stateElements = value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var element in stateElements)
				{
					var components = element.Split('=');
					if (!_state.ContainsKey(components[0]) && components.Length == 2)
					{
						_state.Add(components[0], components[1]);
					}
				}
			}
		}

		public virtual bool IsTagChange => _tagChangeInfo != null;

		public virtual TagInfo TagChangeInfo
		{
			get { return _tagChangeInfo; }
			set { _tagChangeInfo = value; }
		}

		/// <summary>
		/// Returns null when there is no tag info. Null or empty input, or JSON that deserialises
		/// to null, leaves the current value unchanged instead of clearing it.
		/// </summary>
		public virtual string TagChangeInfoStored
		{
			get
			{
				return _tagChangeInfo != null ? ObjectToJson.ToJson(_tagChangeInfo) : null;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					return;
				}
				var jsonTagInfo = ObjectToJson.FromJson<TagInfo>(value);
				if (jsonTagInfo != null)
				{
					_tagChangeInfo = jsonTagInfo;
				}
			}
		}

		public virtual bool HasFileCommits { get; set; }

		public virtual TagInfoType TagInformationType { get; set; }

		public virtual IList<ChangesetTag> Tags { get; set; }

		/// <summary>
		/// Each reference or string that is null prints as "(null)" instead of throwing.
		/// </summary>
		public virtual string ToDetailedString()
		{
			return
				$"Changeset (Branch:'{(Branch == null || Branch.Path == null ? "(null)" : Branch.Path)}', BranchDisplayName:'{(Branch == null || Branch.DisplayName == null ? "(null)" : Branch.DisplayName)}', CacheRevision:'{(CacheRevision == null ? "(null)" : CacheRevision)}', ChangesetState.Count:'{(ChangesetState == null ? "(null)" : ChangesetState.Count.ToString())}', Comment:'{(Comment == null ? "(null)" : Comment)}', Created:'{Created}', OrderNumber:'{OrderNumber}', ErrorMessage:'{(ErrorMessage == null ? "(null)" : ErrorMessage)}', Files.Count:'{(Files == null ? "(null)" : Files.Count.ToString())}', Id:'{Id}', Issues.Count:'{(Issues == null ? "(null)" : Issues.Count.ToString())}', Parents:'{(Parents == null ? "(null)" : Parents)}', Repository:'{(Repository == null ? "(null)" : Repository.Name)}', RepositoryUserName:'{(RepositoryUserName == null ? "(null)" : RepositoryUserName)}', TriggerBuild:'{TriggerBuild}', User:'{(User == null ? "(null)" : User.Name)}', VCSRevision:'{(VCSRevision == null ? "(null)" : VCSRevision)}'";
		}

		public virtual IReadOnlyList<IChangesetFile> ChangesetFiles => _csfiles;
		ITagInfo IChangeset.TagChangeInfo { get { return TagChangeInfo; } set { TagChangeInfo = value as TagInfo; } }

		/// <summary>
		/// The file must implement ISourceFile, because it is stored via its AsSourceFile;
		/// FileCount is refreshed after each add.
		/// </summary>
		public virtual void AddFile(IChangesetFile file)
		{
			Files.Add((file as ISourceFile).AsSourceFile);
			FileCount = _files.Count;
		}

		public virtual void AddFiles(IEnumerable<IChangesetFile> files)
		{
			foreach (var file in files)
			{
				AddFile(file);
			}
			FileCount = _files.Count;
		}

		IChangeset IChangeset.Clone()
		{
			return Clone();
		}

		public virtual void AddTag(ChangesetTag tag)
		{
			Tags.Add(tag);
			TagCount = Tags.Count;
			// FirstTagName becomes the name of the tag with the earliest Modified; it is null when
			// there are no tags, and ties keep insertion order.
			FirstTagName = Tags.OrderBy(t => t.Modified).Select(t => t.Name).FirstOrDefault();
		}

		/// <summary>
		/// Matches an existing tag by exact, case-sensitive Name and overwrites its tagger, date
		/// and message; otherwise it adds a new ChangesetTag owned by this changeset.
		/// </summary>
		public virtual void AddOrUpdateTag(ITagInfo tagInfo)
		{
			var existingTag = Tags.FirstOrDefault(t => t.Name == tagInfo.Name);
			if (existingTag == null)
			{
				var newChangesetTag = new ChangesetTag(this, tagInfo.Name, tagInfo.TaggerName, tagInfo.TaggerEmail, tagInfo.Modified, tagInfo.Message);
				Tags.Add(newChangesetTag);
			}
			else
			{
				existingTag.TaggerName = tagInfo.TaggerName;
				existingTag.TaggerEmail = tagInfo.TaggerEmail;
				existingTag.Modified = tagInfo.Modified;
				existingTag.Message = tagInfo.Message;
			}

			TagCount = Tags.Count;
			FirstTagName = Tags.OrderBy(t => t.Modified).Select(t => t.Name).FirstOrDefault();
		}

		public virtual IList<ITagInfo> GetTags()
		{
			// Projects each stored tag into a TagInfo carrying this changeset's VCSRevision, with
			// an empty string as the second argument.
			return Tags.Select(t => (ITagInfo)new TagInfo(t.Name, string.Empty, t.TaggerName, t.TaggerEmail, t.Modified, t.Message, VCSRevision)).ToList();
		}

		public virtual void RemoveTag(ChangesetTag tag)
		{
			Tags.Remove(tag);
			TagCount = Tags.Count;
			FirstTagName = Tags.OrderBy(t => t.Modified).Select(t => t.Name).FirstOrDefault();
		}

		public virtual bool IsInExternalChangesetsCache { get; set; }

		public virtual bool IsBranchDeletion { get; set; }

		/// <summary>
		/// IssueCount is recomputed from the list after the append.
		/// </summary>
		public virtual void AddIssues(List<Issue> issues)
		{
			Issues.AddRange(issues);
			IssueCount = Issues.Count;
		}

		public virtual bool IsBranchHead
		{
			// True only when the branch has a non-empty HeadRevision that equals this changeset's
			// VCSRevision.
			get { return !string.IsNullOrEmpty(Branch?.HeadRevision) && Branch.HeadRevision == VCSRevision; }
		}
    }
}
