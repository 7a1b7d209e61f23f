/*
 * Keeps the store's changesets, branches and user links in step with what a repository plug-in
 * reports, and attaches changesets to builds. AddChangesets holds a static per-repository write
 * lock while it resolves user accounts, reconciles branches through SaveBranches and marks tag
 * changes naming unreported tags. Still under the lock, it has IChangesetManager insert the batch
 * and update tags and ordering; new changesets are announced with a NewChangesetsMessage after the
 * lock call returns. AssociateLatestRepositoryChangeset and
 * AssociateAllRepositoryChangesetsSinceBuild hold the read side of that lock while they pick
 * changesets for a build and add BuildChangesetAssociation entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

using Continua;
using Continua.API.PlugIns;
using Continua.Core.Entities;
using Continua.Membership;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Properties;
using Continua.Shared;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories.Changesets
{
	public class ChangesetUpdateManager : IChangesetUpdateManager
	{
		/// <summary>
		/// One static lock per repository Id, shared by every instance. The NoRecursion policy
		/// means a lock body must not re-enter another locking method here for the same repository.
		/// </summary>
		private static readonly ReadWriteLockList<Guid> _changesetUpdateLockList = new ReadWriteLockList<Guid>(LockRecursionPolicy.NoRecursion);

		const string _logCategory = "Changeset Update Manager";
		private readonly ISession _session;
		private readonly PlugInManager<RepositoryPlugIn> _plugInManager;
		private readonly IMessageBroker _messaging;
		private readonly ILogger _log;
		private readonly IChangesetManager _changesetManager;
		private readonly Membership.IUserManager _userManager;

		public ChangesetUpdateManager(ISession session, IMessageBroker messaging, IServerPropertyManager serverPropertyManager, ILogger log, IChangesetManager changesetManager, Membership.IUserManager userManager, IPropertyCollectorManager propertyCollectorManager)
		{
			_session = session;
			_messaging = messaging;
			_log = log;
			// Needed only to read the plug-in description name used to find global user mappings.
			_plugInManager = new PlugInManager<RepositoryPlugIn>(new RepositoryCollectorPropertyValueOptionsGetterFactory(serverPropertyManager, propertyCollectorManager));
			_changesetManager = changesetManager;
			_userManager = userManager;
		}

		/// <summary>
		/// First pass upserts the branch of each changeset into the list of stored branches. The
		/// second pass, only when openBranches is non-null, applies the plug-in's open and closed
		/// state to every stored branch. A single SaveChanges at the end commits both passes.
		/// </summary>
		private void SaveBranches(Repository repository, List<Changeset> changesets, Dictionary<string, OpenBranchInfo> openBranches)
		{
			var dbBranches = _session.Database.Query<RepositoryBranch>().Where(rb => rb.Repository == repository).ToList();
			if (!changesets.IsNullOrEmpty())
			{
				foreach (Changeset changeset in changesets)
				{
					if (changeset.Branch != null)
					{
						var branch = changeset.Branch;
						// Comparison lower-cases both paths, so branches differing only in case
						// are one branch.
						var dbBranch = dbBranches.FirstOrDefault(b => b.Path.ToLowerInvariant() == branch.Path.ToLowerInvariant());
						// A new branch is inserted as the changeset's own object and appended to
						// dbBranches. Later changesets on that path then update it, and the
						// open-branch pass covers it.
						if (dbBranch == null)
						{
							branch.IsDeletedOrClosed = branch.IsDeletedOrClosed || changeset.IsBranchDeletion;
							branch.IsActive = !branch.IsDeletedOrClosed && branch.IsActive;
							branch.LastCommitDate = changeset.Created;
							_session.Database.Insert(branch);
							dbBranches.Add(branch);
						}
						else
						{
							dbBranch.Path = branch.Path;
							dbBranch.DisplayName = branch.DisplayName;
							// Set from the current changeset each time, so the last one in list
							// order on a branch decides whether it is closed; closed forces
							// inactive.
							dbBranch.IsDeletedOrClosed = branch.IsDeletedOrClosed || changeset.IsBranchDeletion;
							dbBranch.IsActive = !dbBranch.IsDeletedOrClosed && branch.IsActive;
							// Keeps the newer of the stored date and this changeset's Created.
							if(!dbBranch.LastCommitDate.HasValue || dbBranch.LastCommitDate.Value < changeset.Created)
							{
								dbBranch.LastCommitDate = changeset.Created;
							}
							changeset.Branch = dbBranch;//Make sure we are using the branch in the database
						}
					}
				}
			}
			// Any stored branch absent from openBranches is closed and made inactive; present ones
			// are reopened with the reported active flag and head revision.
			if (openBranches != null)
			{
				foreach (RepositoryBranch dbBranch in dbBranches)
				{
					if (openBranches.ContainsKey(dbBranch.Path))
					{
						OpenBranchInfo openBranch = openBranches[dbBranch.Path];
						dbBranch.IsActive = openBranch.IsActive;
						dbBranch.IsDeletedOrClosed = false;
						dbBranch.HeadRevision = openBranch.HeadRevision;
						if (!dbBranch.LastCommitDate.HasValue || dbBranch.LastCommitDate.Value  < openBranch.UtcCommitterDate) dbBranch.LastCommitDate = openBranch.UtcCommitterDate;
						_log.Debug(_logCategory, "SaveBranches -> Branch '{0}' for repository '{1}' is open and {2}", dbBranch.Path, repository.Name, dbBranch.IsActive ? "active" : "inactive");
					}
					else
					{
						dbBranch.IsActive = false;
						dbBranch.IsDeletedOrClosed = true;
						_log.Debug(_logCategory, "SaveBranches -> Branch '{0}' for repository '{1}' is deleted or closed", dbBranch.Path, repository.Name);
					}
				}
			}
			_session.Database.SaveChanges();
		}

		/// <summary>
		/// Returns a map from lower-cased, trimmed repository user name to user. Repository
		/// mappings are tried first, then global mappings for the plug-in's type, skipping archived
		/// users both times. Leftover names are resolved by the user manager in one call, keyed by
		/// the user's lower-cased UserName. Names matching nothing are absent from the map.
		/// </summary>
		private Dictionary<string, User> GetMatchingUserMappings(Repository repository, IEnumerable<Changeset> changesets)
		{
			var repositoryUserNameMap = new Dictionary<string, User>();
			var repositoryUserNames = changesets.Select(c => c.RepositoryUserName.ToLowerInvariant().Trim()).Distinct();
			var unmappedRepositoryUserNames = new List<string>();
			foreach (var repositoryUsername in repositoryUserNames)
			{
				_log.Debug(_logCategory, $"GetMatchingUserMappings -> Searching for mappings for user name '{repositoryUsername}' associated with changesets for repository '{repository.Name}' " +
				                         $"Number of mappings associated with repository = {repository.Mappings.Count}.");
				// A deferred query, re-run by Any, Count and FirstOrDefault.
				var userMappings = repository.Mappings.Where(map => map.Username.ToLowerInvariant().Trim() == repositoryUsername && !map.User.Archived);
				if (!userMappings.Any())
				{
					_log.Debug(_logCategory, "GetMatchingUserMappings -> No repository specific mapping found for user name '" + repositoryUsername + "' associated with changesets for repository '" + repository.Name + "'");
					var plugInInstance = repository.PlugIn;
					var plugInDesc = _plugInManager.GetPlugInDescriptionFromInstance(plugInInstance);
					// Global mappings are consulted only when no repository mapping matched.
					userMappings = _session.Database.Query<RepositoryUserMap>().Where(x => x.Repository == null && x.RepositoryType == plugInDesc.Name && x.Username.ToLowerInvariant().Trim() == repositoryUsername && !x.User.Archived).ToList();
				}

				// Ambiguity is only logged; the first mapping found is used.
				if(userMappings.Count() > 1)
				{
					_log.Warning(_logCategory, "Multiple users have the same username, '{0}', mapped for the repository '{1}'.", repositoryUsername, repository.Name);
				}

				var mapping = userMappings.FirstOrDefault();
				if (mapping == null)
				{
					_log.Debug(_logCategory, "GetMatchingUserMappings -> No repository mapping found for user name '" + repositoryUsername + "' associated with changesets for repository '" + repository.Name + "'");
					unmappedRepositoryUserNames.Add(repositoryUsername);
					continue;
				}
				_log.Debug(_logCategory, "GetMatchingUserMappings -> Repository mapping to user '" + mapping.User?.Name + "' found for user name '" + repositoryUsername + "' associated with changesets for repository '" + repository.Name + "'");
				repositoryUserNameMap.Add(repositoryUsername, mapping.User);
			}

			if (unmappedRepositoryUserNames.Count > 0)
			{
				var users = _userManager.GetUsersByRepoUserNames(unmappedRepositoryUserNames);
				foreach (var user in users)
				{
					_log.Debug(_logCategory, "GetMatchingUserMappings -> Matching user account found for user name '" + user.UserName + "' associated with changesets for repository '" + repository.Name + "'");
					repositoryUserNameMap.Add(user.UserName.ToLowerInvariant(), user);
				}
			}
			return repositoryUserNameMap;
		}

		/// <summary>
		/// Store work happens inside the write lock. Publishing follows after WithWriteLock
		/// returns, based on newChangesets set inside the lambda, which remains empty on the early
		/// return. UpdateChangesetOrdering is called only when changesetOrderingUpdates is
		/// non-null.
		/// </summary>
		public void AddChangesets(Repository repository, List<Changeset> changesets, List<RevisionTag> tags, Dictionary<string, OpenBranchInfo> openBranches = null, Dictionary<string, int> changesetOrderingUpdates = null, int orderingRevisionLength = -1)
		{
			IEnumerable<Changeset> newChangesets = Enumerable.Empty<Changeset>();
			_changesetUpdateLockList.WithWriteLock(repository.Id, null, () =>
			{
				_log.Debug(_logCategory, "AddChangesets -> Adding {0} changesets, {1} tags and {2} open branches for repository '{3}'", changesets?.Count.ToString() ?? "{null}", tags?.Count.ToString() ?? "{null}", openBranches?.Count.ToString() ?? "{null}", repository.Name);
				// Branch state from openBranches is still applied when there are no changesets,
				// and nothing is published.
				if (changesets == null || !changesets.Any())
				{
					_log.Debug(_logCategory, "AddChangesets -> Saving branches for repository '{0}'", repository.Name);
					this.SaveBranches(repository, null, openBranches);
					_log.Debug(_logCategory, "AddChangesets -> Saved changes for repository '{0}'", repository.Name);
					return;
				}

				// Without ITagAwareRepositoryPlugIn every flag becomes true, so ignoreTags skips
				// both tag steps and comparison would be Ordinal.
				var tagAwareRepositoryPlugIn = repository.PlugIn as ITagAwareRepositoryPlugIn;
				bool persistTagChangeChangesets = tagAwareRepositoryPlugIn == null || tagAwareRepositoryPlugIn.PersistTagChangeChangesets;
				var ignoreTags = tagAwareRepositoryPlugIn == null || tagAwareRepositoryPlugIn.IgnoreTags;
				bool tagNamesAreCaseSensitive = tagAwareRepositoryPlugIn == null || tagAwareRepositoryPlugIn.TagNamesAreCaseSensitive;
				var tagComparison = tagNamesAreCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

				//Users must be associated with changesets
				_log.Debug(_logCategory, "AddChangesets -> Adding user mappings to changesets for repository '{0}'", repository.Name);
				// Enumerated twice, once for the lookup and once for assignment. Changesets
				// lacking a user name keep their current User.
				var repositoryChangeSetsToMap = changesets.Where(c => !string.IsNullOrEmpty(c.RepositoryUserName));
				var repositoryUserNameMap = this.GetMatchingUserMappings(repository, repositoryChangeSetsToMap);
				foreach (var changeset in repositoryChangeSetsToMap)
				{
					// Keys are lower-case, so the name is lower-cased before the lookup; unmatched
					// names leave User as it was.
					string changesetUserName = changeset.RepositoryUserName.ToLowerInvariant();
					if (repositoryUserNameMap.ContainsKey(changesetUserName))
					{
						changeset.User = repositoryUserNameMap[changesetUserName];
					}
				}

				_log.Debug(_logCategory, "AddChangesets -> Saving branches for repository '{0}'", repository.Name);
				// Must run before the batch is stored, because SaveBranches replaces each
				// changeset's Branch with the stored branch object where one exists.
				SaveBranches(repository, changesets, openBranches);

				if (!ignoreTags && tags != null && tags.Count > 0)
				{
					_log.Debug(_logCategory, "AddChangesets -> Removing bad tag info from changesets for repository '{0}'", repository.Name);
					// Non-deletion tag changes whose tag name isn't among the reported tags are
					// marked Incorrect. Example: a change for 'v1.0' when only 'V1.0' was reported
					// is marked only when names are case-sensitive.
					var badTags = changesets.Where(c => c.IsTagChange && c.TagChangeInfo != null && c.TagChangeInfo.ChangeType != ChangesetTagChangeType.Delete && !tags.Exists((t) => t.Name.Equals(c.TagChangeInfo.Name, tagComparison)));
					foreach (var t in badTags)
					{
						t.TagInformationType = TagInfoType.Incorrect;
					}
				}

				_log.Debug(_logCategory, "AddChangesets -> Adding changesets to database for repository '{0}'", repository.Name);
				// The returned set holds only changesets new to the store and is what gets
				// published.
				newChangesets = _changesetManager.AddChangesets(changesets, tagNamesAreCaseSensitive, ignoreTags, persistTagChangeChangesets);
				// Timing starts after the insert, so the logged time is for the tag update and
				// save only.
				var timer = Stopwatch.StartNew();
				if (!ignoreTags && tags != null && tags.Count > 0)
				{
					_log.Debug(_logCategory, "AddChangesets -> updating changeset tags in database for repository '{0}'", repository.Name);
					_changesetManager.UpdateTags(repository, tags, changesets, tagNamesAreCaseSensitive);
					_session.Database.SaveChanges();
				}
				_log.Debug(_logCategory, "AddChangesets -> Saved changes for repository '{0}' - time elapsed: {1}ms", repository.Name, timer.ElapsedMilliseconds);

				if (changesetOrderingUpdates != null)
				{
					_log.Debug(_logCategory, "AddChangesets -> Updating changeset ordering repository '{0}' - time elapsed: {1}ms", repository.Name, timer.ElapsedMilliseconds);
					IChangesetManager changesetManager = _changesetManager;
					changesetManager.UpdateChangesetOrdering(repository, changesetOrderingUpdates, orderingRevisionLength);
				}
			});

			// Executed after the lock call returns, so publishing isn't done inside the lambda's
			// lock.
			if (newChangesets.Any())
			{
				var changesetsToPublish = newChangesets.OrderByLatest();
				_log.Debug(_logCategory, "AddChangesets -> Publishing {0} new changeset messages for repository '{1}'", changesetsToPublish.Count(), repository.Name);
				IList<ChangesetDTO> changesetDtos = Mapping<Changeset, ChangesetDTO>.Map(changesetsToPublish);
				_messaging.Publish(new NewChangesetsMessage(changesetDtos));//Notify other modules that new changesets are in the system
			}
			_log.Debug(_logCategory, "AddChangesets -> Done");
		}

		/// <summary>
		/// Chooses a single changeset: revision with branch first, then tag name, then a branch's
		/// last changeset, then the default branch's last. Holds the read side of the lock that
		/// AddChangesets writes under. If nothing is found, no fields change.
		/// </summary>
		public void AssociateLatestRepositoryChangeset(Build build, BuildRepository buildRepository)
		{
			Repository repository = buildRepository.Repository;
			_changesetUpdateLockList.WithReadLock(repository.Id, null, () =>
			{
				_log.Debug(_logCategory, $"AssociateLatest > Associating latest changeset for repository '{repository.Name}' with build {build.Id}");
				Changeset cs = null;
				var timer = Stopwatch.StartNew();
				if (!string.IsNullOrEmpty(buildRepository.Revision))
				{
					_log.Debug(_logCategory, $"AssociateLatest > Getting changeset with revision '{buildRepository.Revision}' from repository '{repository.Name}' for associating with build {build.Id}");
					cs = _changesetManager.GetRevisionChangeset(repository.Id, buildRepository.Revision, buildRepository.Branch);
					_log.Debug(_logCategory, $"AssociateLatest > Time taken to get changeset with revision '{buildRepository.Revision}' from repository '{repository.Name}' for associating with build {build.Id} is {timer.ElapsedMilliseconds}ms");
				}
				else if (!string.IsNullOrEmpty(buildRepository.TagName))
				{
					_log.Debug(_logCategory, $"AssociateLatest > Getting changeset tagged '{buildRepository.TagName}' from repository '{repository.Name}' for associating with build {build.Id}");
					cs = _changesetManager.GetTagChangeset(repository, buildRepository.TagName);
					_log.Debug(_logCategory, $"AssociateLatest > Time taken to get changeset tagged '{buildRepository.TagName}' from repository '{repository.Name}' for associating with build {build.Id} is {timer.ElapsedMilliseconds}ms");
				}
				else if (!string.IsNullOrEmpty(buildRepository.Branch))
				{
					_log.Debug(_logCategory, $"AssociateLatest > Getting last changeset on branch '{buildRepository.Branch}' from repository '{repository.Name}' for associating with build {build.Id}");
					cs = _changesetManager.GetLastChangesetOnBranch(repository, buildRepository.Branch);
					_log.Debug(_logCategory, $"AssociateLatest > Time taken to get last changeset on branch '{buildRepository.Branch}' from repository '{repository.Name}' for associating with build {build.Id} is {timer.ElapsedMilliseconds}ms");
				}
				else
				{
					_log.Debug(_logCategory, $"AssociateLatest > Getting last changeset on default branch from repository '{repository.Name}' for associating with build {build.Id}");
					cs = _changesetManager.GetLastChangesetOnDefaultBranch(repository);
					_log.Debug(_logCategory, $"AssociateLatest > Time taken to get last changeset on default branch from repository '{repository.Name}' for associating with build {build.Id} is {timer.ElapsedMilliseconds}ms");
				}

				if (cs == null)
				{
					_log.Debug(_logCategory, $"AssociateLatest > No changeset found for repository '{repository.Name}' with build {build.Id}");
					return;
				}

				// The changeset's branch overwrites the requested branch, so revision and tag
				// lookups also record which branch was built.
				if (cs.Branch != null)
				{
					buildRepository.Branch = cs.Branch.Path;
					buildRepository.BranchDisplayName = cs.Branch.DisplayName;
				}

				timer.Restart();
				int commitsSinceTag;
				// The tag and the commit count since it are stored even if the changeset was
				// already on the build.
				ChangesetTag tag = _changesetManager.GetLatestTagForChangesetBranch(cs, out commitsSinceTag);
				buildRepository.LatestBranchTag = tag;
				buildRepository.CommitsSinceLatestBranchTag = commitsSinceTag;
				_log.Debug(_logCategory, $"AssociateLatest > Time taken to get latest tag for changeset branch from repository '{repository.Name}' for associating with changeset on build {build.Id} is {timer.ElapsedMilliseconds}ms");

				_log.Debug(_logCategory, $"AssociateLatest > Adding latest changeset with id '{cs.Id}', revision '{cs.VCSRevision}' and branch '{buildRepository.BranchDisplayName}' found for repository '{repository.Name}' to build {build.Id}");
				// The Id check keeps repeated calls from adding the same changeset twice.
				if (!build.Changesets.Any(x => x.Changeset.Id == cs.Id))
				{
					build.Changesets.Add(new BuildChangesetAssociation(build, cs, false, true));
				}
				else
				{
					_log.Debug(_logCategory, $"AssociateLatest > Changeset with id '{cs.Id}' already exists on build {build.Id}");
				}
			});
		}

		/// <summary>
		/// Adds every changeset since comparisonBuild, which may be null, to the build, optionally
		/// pinned to a revision or tag. A given revision or tag with no match returns with the
		/// build unchanged.
		/// </summary>
		public void AssociateAllRepositoryChangesetsSinceBuild(Build build, BuildRepository buildRepository, Build comparisonBuild)
		{
			Repository repository = buildRepository.Repository;
			_changesetUpdateLockList.WithReadLock(repository.Id, null, () =>
			{
				string buildReference = comparisonBuild == null ? "not found" : comparisonBuild.Id.ToString();
				_log.Debug(_logCategory, "Associating changesets since last successful build '{0}' for repository '{1}' with build {2}", buildReference, repository.Name, build.Id);
				Changeset specificChangeset = null;
				if (!string.IsNullOrEmpty(buildRepository.Revision))
				{
					_log.Debug(_logCategory, "Getting changeset with revision '{0}' for repository '{1}' for build {2}", buildRepository.Revision, repository.Name, build.Id);
					specificChangeset = _changesetManager.GetRevisionChangeset(buildRepository.Repository.Id, buildRepository.Revision, buildRepository.Branch);
					if (specificChangeset == null)
					{
						_log.Debug(_logCategory, "No changeset found for repository '{0}' with build {1}", repository.Name, build.Id);
						return;
					}
				}
				else if (!string.IsNullOrEmpty(buildRepository.TagName))
				{
					_log.Debug(_logCategory, "Getting changeset tagged '{0}' for repository '{1}' for build {2}", buildRepository.TagName, repository.Name, build.Id);
					specificChangeset = _changesetManager.GetTagChangeset(buildRepository.Repository, buildRepository.TagName);
					if (specificChangeset == null)
					{
						_log.Debug(_logCategory, "No changeset found for repository '{0}' with build {1}", repository.Name, build.Id);
						return;
					}
				}
		
				string branch = buildRepository.Branch;
				DateTime? specificChangesetDate = null;
				Changeset latestChangeset = null;
				if (specificChangeset != null)
				{
					// The branch is replaced when one was requested or the pinned changeset has
					// one. It then becomes the pinned changeset's branch path, which may be null.
					if (specificChangeset.Branch != null || !string.IsNullOrEmpty(branch))
					{
						branch = specificChangeset.Branch?.Path;
					}
					specificChangesetDate = specificChangeset.Created;
					latestChangeset = specificChangeset;
				}
				List<Changeset> changesets = _changesetManager.GetChangesetsForRepositorySinceBuild(comparisonBuild, buildRepository.Repository, branch, specificChangesetDate);
				_log.Debug(_logCategory, "Found {0} changesets for repository '{1}' since last successful build '{2}' to associate with build {3}", changesets.Count(), repository.Name, buildReference, build.Id);
				// If the query finds nothing, the last changeset on the branch or the default
				// branch is used, and it becomes latestChangeset in place of the pinned one.
				if (changesets.Count == 0)
				{
					Changeset latest = string.IsNullOrEmpty(branch) ? _changesetManager.GetLastChangesetOnDefaultBranch(buildRepository.Repository) : _changesetManager.GetLastChangesetOnBranch(buildRepository.Repository, branch);
					if (latest != null)
					{
						_log.Debug(_logCategory, "Got last changeset with id {0} and revision '{1}' found on branch '{2}' for repository '{3}' to add to build {4}", latest.Id, latest.VCSRevision, branch ?? "default branch", repository.Name, build.Id);
						changesets.Add(latest);
						latestChangeset = latest;
					}
				}
				// The pinned changeset is added whenever the list lacks it. Example: the query
				// gives A and B, so pinned P is appended and only P is marked ToBuild. With an
				// empty query and fallback L, both L and P are added and only L is marked.
				if (specificChangeset != null && (changesets.Count == 0 || !changesets.Any(c => c.Id == specificChangeset.Id)))
				{
					_log.Debug(_logCategory, "Got specific changeset with id {0} and revision '{1}' for repository '{2}' for build {3}", specificChangeset.Id, specificChangeset.VCSRevision, repository.Name, build.Id);
					changesets.Add(specificChangeset);
				}
				foreach (var cs in changesets)
				{
					// Only the first changeset in list order that has a branch fills an empty
					// branch.
					if (string.IsNullOrEmpty(buildRepository.Branch) && cs.Branch != null)
					{
						buildRepository.Branch = cs.Branch.Path;
						buildRepository.BranchDisplayName = cs.Branch.DisplayName;
					}
					// An existing association is reused, and its ToBuild flag is still updated.
					var association = build.Changesets.FirstOrDefault(x => x.Changeset != null && x.Changeset.Id == cs.Id);
					if (association == null)
					{
						_log.Debug(_logCategory, "Adding changeset with id {0} and revision '{1}' found on branch '{2}' for repository '{3}' to build {4} (order number is {5} and created date is {6})", cs.Id, cs.VCSRevision, buildRepository.Branch ?? string.Empty, repository.Name, build.Id, cs.OrderNumber, cs.Created.ToString("yyyy-MM-dd HH:mm:ss"));
						association = new BuildChangesetAssociation(build, cs, false, true);
						build.Changesets.Add(association);
					}
					// latestChangeset is null when there is no pin and the query returned rows;
					// ToBuild then keeps its prior or constructor value.
					if (latestChangeset != null)
					{
						association.ToBuild = cs.Id == latestChangeset.Id;
					}
				}
			});
		}
	}
}
