/*
 * Exposes a build's repositories to expressions as named members, each resolving to a
 * RepositoryDescriptor paired with that repository's changesets and workspace path. The
 * repositories-only constructor uses an empty changeset list and marks the descriptor as
 * design-time; the constructor that takes changesets filters them per repository by RepositoryId
 * and marks it as run-time. GetWorkspacePathFunc is read each time a repository descriptor is
 * built, so setting it after construction still takes effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Descriptors
{
	public class SourcesDescriptor : TypedCollectionDescriptor<BuildRepositoryDTO, RepositoryDetails>
	{
		private readonly IEnumerable<ChangesetDTO> _changesets;
		/// <summary>
		/// Passed on to every RepositoryDescriptor: true only for the repositories-only
		/// constructor, false when real changesets are supplied.
		/// </summary>
		private readonly bool _designtime;

		#region Construction

		public SourcesDescriptor() : base()
		{
			Description = "Access to repository details";
		}

		public SourcesDescriptor(IEnumerable<BuildRepositoryDTO> repositories) : this()
		{
			items = repositories;
			_changesets = new List<ChangesetDTO>();
			// Select is deferred, so GetWorkspacePathFunc is invoked when itemDetails is
			// enumerated, not here; a func assigned after construction is therefore still used.
			itemDetails = repositories.Select(r => new RepositoryDetails(r, _changesets, GetWorkspacePathFunc?.Invoke(r) ?? string.Empty));
			_designtime = true;
		}

		public SourcesDescriptor(IEnumerable<BuildRepositoryDTO> repositories, IEnumerable<ChangesetDTO> changesets): this()
		{
			items = repositories;
			_changesets = changesets;
			// Each repository gets only the changesets whose RepositoryId equals its Id, e.g.
			// repository 3 sees only changesets with RepositoryId 3.
			itemDetails = repositories.Select(r => new RepositoryDetails(r, changesets.Where(c => c.RepositoryId == r.Id), GetWorkspacePathFunc?.Invoke(r) ?? string.Empty));
			_designtime = false;
		}

		#endregion

		#region Overrides of Descriptor

		public override IDescriptor Parent { get; set; }

		public override IDescriptor ItemDescriptor
		{
			get { return new RepositoryDescriptor(); }
		}

		public override TypedCollectionDescriptor<BuildRepositoryDTO, RepositoryDetails> CollectionDescriptor
		{
			get { return new SourcesDescriptor(); }
		}

		#endregion

		/// <summary>
		/// Access to the function to execute to get a repository workspace by repository name
		/// </summary>
		public Func<BuildRepositoryDTO, string> GetWorkspacePathFunc { get; set; }

		#region Overrides of ObjectDescriptor

		/// <summary>
		/// Repository names are matched case-insensitively and the first match wins; any name that
		/// matches no repository is handed to the base collection descriptor.
		/// </summary>
		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			descriptor = null;

			var repo = items?.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (repo != null)
			{
				var workspace = string.Empty;
				if (GetWorkspacePathFunc != null)
				{
					workspace = GetWorkspacePathFunc(repo);
				}
				// A null func leaves the workspace as an empty string rather than null.
				descriptor = new RepositoryDescriptor(repo, _changesets.Where(x => x.RepositoryId == repo.Id), workspace, _designtime);
				descriptor.Description = $"Type: {repo.RepositoryType}; Url: {repo.RepositoryUrl}";
				return true;
			}				

			return base.TryGetMember(name, out descriptor);
		}

		/// <summary>
		/// Repository names come first, followed by the base descriptor's member names; a null
		/// items collection contributes no names instead of failing.
		/// </summary>
		public override IEnumerable<String> GetMemberNames()
		{
			List<string> memnames;

			if (items != null)
			{
				memnames = items.Select(x => x.Name).ToList();
			}
			else
			{
				memnames = new List<string>();
			}

			memnames.AddRange(base.GetMemberNames());

			return memnames;
		}

		public override object GetValue()
		{
			// A bare $Source$ resolves only when there is exactly one repository; zero
			// repositories, two or more, or a null collection all throw.
			if (items == null || items.Count() != 1)
			{
				throw new ExpressionException("You must provide a repository name or function for the $Source$ " + "object. e.g. $Source.RepoName$");
			}
			else
			{
				var repo = items.First();
				var workspace = string.Empty;
				if (GetWorkspacePathFunc != null)
				{
					workspace = GetWorkspacePathFunc(repo);
				}
				var repoDescriptor = new RepositoryDescriptor(repo, _changesets.Where(x => x.RepositoryId == repo.Id),
					workspace, _designtime);
				repoDescriptor.Description = $"Type: {repo.RepositoryType}; Url: {repo.RepositoryUrl}";
				return repoDescriptor;
			}
		}

		#endregion
	}
}
