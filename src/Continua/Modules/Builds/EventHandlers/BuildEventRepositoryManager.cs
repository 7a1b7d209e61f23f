/*
 * Provides build event handlers with repository operations: looking up repositories, adding
 * changesets, creating and deleting tags, forcing a poll and resolving a branch or revision for a
 * release. Each tag operation builds its own RepositoryExecutionContext and RepositoryCache, loads
 * the build through the session's IBuildManager, then runs a RepositoryRunner inside a write lock
 * on that cache. A missing build is thrown as ResourceNotFoundException. Failures inside the lock
 * are reported through SendLogMessage and returned in a Result out parameter instead of being
 * thrown. SetUpSteppingLog must be called before build log messages can be sent; until then they
 * are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Caching;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Plugins.DTO;
using Continua.Properties;
using Continua.Shared.Application;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Stepping.Common;

using Continua.Shared.Utils;
using Continua.Variables;


using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.EventHandlers
{
    public class BuildEventRepositoryManager : IBuildEventRepositoryManager
    {
        private readonly ISession _session;
        private readonly ISessionFactory _sessionFactory;
        /// <summary>
        /// Only mutable field. It is null until SetUpSteppingLog is called, and while it is null
        /// SendLogMessage sends nothing.
        /// </summary>
        private ISteppingLog _steppingLog;
        private readonly IMessageBroker _messaging;
        private readonly IRepositoryMonitor _repositoryMonitor;
        private readonly IRepositoryManager _repositoryManager;
        private readonly IServerPropertyManager _serverPropertyManager;
        private readonly IApplicationState _applicationState;
        private readonly ILogger _log;
        private readonly IServerInfo _serverInfo;
        private readonly IVariableNamespaceManager _variableNamespaceManager;
        private readonly IChangesetUpdateManager _changesetUpdateManager;

        public BuildEventRepositoryManager(ISessionFactory sessionFactory, ISession session, IMessageBroker messaging, IRepositoryMonitor repositoryMonitor, IRepositoryManager repositoryManager, IServerPropertyManager serverPropertyManager, IApplicationState applicationState, ILogger log, IServerInfo serverInfo, IVariableNamespaceManager variableNamespaceManager, IChangesetUpdateManager changesetUpdateManager)
        {
            _sessionFactory = sessionFactory;
            _session = session;
            _messaging = messaging;
            _repositoryMonitor = repositoryMonitor;
            _repositoryManager = repositoryManager;
            _serverPropertyManager = serverPropertyManager;
            _applicationState = applicationState;
            _log = log;
            _serverInfo = serverInfo;
            _variableNamespaceManager = variableNamespaceManager;
            _changesetUpdateManager = changesetUpdateManager;
        }
        /// <summary>
        /// Replaces any earlier log, so later messages go only to the most recent one.
        /// </summary>
        public void SetUpSteppingLog(ISteppingLog log)
        {
            _steppingLog = log;
        }

        #region Repository

        /// <summary>
        /// Returns the concrete Repository type; GetRepositoryById exposes the same object through
        /// IRepository.
        /// </summary>
        private Repository GetRepository(Guid repositoryId)
        {
            return _repositoryManager.GetRepositoryById(repositoryId, true);
        }

        public IRepository GetRepositoryById(Guid repositoryId)
        {
            return GetRepository(repositoryId);
        }

        public bool IsRepositoryTagAware(Guid repositoryId)
        {
            // The null-conditional makes an unknown repository yield false instead of throwing.
            // The result is true only when the repository's plug-in implements
            // ITagAwareRepositoryPlugIn.
            return _repositoryManager.GetRepositoryById(repositoryId, true)?.PlugIn is ITagAwareRepositoryPlugIn;
        }

        #endregion

        #region Changesets

        public void AddChangesets(Guid repositoryId, List<IChangeset> changesets, List<IRevisionTag> tags)
        {
            var repository = _repositoryManager.GetRepositoryById(repositoryId, true);
            // Each element is cast to the concrete Changeset, so an IChangeset of any other
            // implementation throws InvalidCastException. A null changesets list throws too, but
            // tags may be null and is then passed on as null.
            var concreteChangesets = changesets.ConvertAll(o => (Changeset)o);
            var concreteTags = tags?.ConvertAll(o => (RevisionTag)o);
            _changesetUpdateManager.AddChangesets(repository, concreteChangesets, concreteTags, null, null, -1);
        }

        #endregion

        #region Logging

        private void SendLogMessage(Message message)
        {
            // The build manager is resolved on every call, even when no stepping log is set and
            // the message will be discarded.
            var buildMgr = _session.Resolve<IBuildEventBuildManager>(false);
            if (_steppingLog != null)
            {
                buildMgr.SendLogMessage(message, _steppingLog);
            }
        }
        #endregion Logging

        #region Tags

        /// <summary>
        /// Returns the tag changeset created by the runner, or null on any reported failure. The
        /// outcome is given in result, and a missing build is thrown instead of being reported.
        /// </summary>
        public IChangeset CreateTag(Guid repositoryId, int buildId, string tagName,
            string tagComment, bool updateExisting, TaggingChangesetType changesetToTag,
            bool allowTaggingExistingTagChangeset, bool logBuildMessages,
            out Result result)
        {
            var repository = _repositoryManager.GetRepositoryById(repositoryId, true);
            var serverProperties = _serverPropertyManager.GetPropertiesAsDictionary(null);
            var repositoryNamespace = _repositoryManager.GetRepositoryVariableNamespace(repository);
            // The runner uses this context, and on failure the context also records the failed
            // operation through SetCurrentOperation.
            var context = new RepositoryExecutionContext(
                                                         repository,
                                                         serverProperties,
                                                         false,
                                                         repository.RepoData,
                                                         repository.Id,
                                                         repository.ShortId,
                                                         repository.Timeout,
                                                         repositoryNamespace,
                                                         repository.CheckoutFiles,
                                                         _sessionFactory,
                                                         _serverInfo.HostUrl,
                                                         _serverInfo.HostName);
            var cacheIgnorePatterns = repository.GetCacheIgnorePatterns();
            var cacheIncludePatterns = repository.GetCacheIncludePatterns();
            // The tag runs under this cache's write lock below. The cache points at the
            // repository's local cache location and uses its include and ignore patterns.
            var cache = new RepositoryCache(
                repository.Id,
                repository.LocalCacheLocation,
                _applicationState,
                _messaging,
                _log,
                _serverInfo,
                cacheIncludePatterns,
                cacheIgnorePatterns,
                null);

            var build = _session.Resolve<IBuildManager>(false).GetBuildById(buildId, false, true);
            // Unlike the failures below, a missing build is thrown rather than returned as
            // Result.Error.
            if (build == null)
                throw new ResourceNotFoundException("Build was not found", "arguments.BuildId", buildId);

            // Tag-change changesets are dropped unless both the caller allows tagging them and the
            // repository reports that it can. Example: a build with one ordinary changeset and one
            // tag change keeps only the ordinary one when allowTaggingExistingTagChangeset is
            // false.
            var buildChangesets =
                !allowTaggingExistingTagChangeset || !_repositoryManager.CanTagExistingTagChanges(repositoryId)
                    ? build.Changesets.Where(c => !c.Changeset.IsTagChange)
                    : build.Changesets;
            // This check covers changesets from every repository in the build. A build whose
            // changesets all belong to other repositories passes here and is caught by the second
            // check inside the lock.
            if (!buildChangesets.Any())
            {
                SendLogMessage(new Message(MessageStatusType.Error,
                                           "There are no {0}changesets for the repository '{1}' associated with the current build",
                                           allowTaggingExistingTagChangeset ? string.Empty : "taggable ",
                                           repository.Name));
                result = Result.Error;
                return null;
            }
            Changeset newChangeset = null;
            // Identifies the tag's author by the build configuration's short id.
            var username = $"ContinuaCI[{build.Configuration.Id.ToShortString()}]";
            // Captured by the lambda and set to false on every failure path inside the lock,
            // because the lambda cannot assign the out parameter directly.
            var success = true;
            cache.WithLock(LockType.Write, repoCache =>
            {
                // Checked after the write lock is taken. A resetting repository ends with
                // Result.Error, and no runner is created.
                if (repository.IsResetting)
                {
                    var message = $"Cannot tag repository '{repository.Name}' with tag '{tagName}' as it is currently resetting.";
                    SendLogMessage(new Message(MessageStatusType.Error, message, true));
                    _log.Debug("Tag Repository", "Error: {0}", message);
                    success = false;
                    return;
                }

                // Keeps only changesets marked ToBuild whose Repository equals this repository,
                // ordered by OrderNumber and then by Created. Example: OrderNumbers 5, 3 and 3 put
                // the earlier-created of the two 3s first and the 5 last.
                var orderedBuildChangesets = buildChangesets.Where(bc => bc.ToBuild && bc.Changeset.Repository == repository).OrderBy(bc => bc.Changeset.OrderNumber).ThenBy(bc => bc.Changeset.Created);
                // Only FirstChangesetAssociatedWithBuild takes the first entry; any other value
                // takes the last.
                var selectedBuildChangeset = changesetToTag == TaggingChangesetType.FirstChangesetAssociatedWithBuild
                    ? orderedBuildChangesets.FirstOrDefault()
                    : orderedBuildChangesets.LastOrDefault();
                if (selectedBuildChangeset == null)
                {
                    SendLogMessage(new Message(MessageStatusType.Error, "There are no changesets for the repository '{0}' associated with the current build", repository.Name));
                    success = false;
                    return;
                }
                try
                {
                    var runner = new RepositoryRunner(_log, context, repository, repoCache);
                    // updateExisting is passed to the runner, and the success message reports
                    // "Moved" for true and "Added" for false.
                    newChangeset = runner.CreateTag(tagName, tagComment, selectedBuildChangeset.Changeset, username, updateExisting);
                    if (logBuildMessages)
                    {
                        SendLogMessage(new Message(MessageStatusType.Success, "{0} the tag '{1}' to the changeset with revision '{2}' in repository '{3}'", updateExisting ? "Moved" : "Added", tagName, selectedBuildChangeset.Changeset.VCSRevision, repository.Name));
                    }
                    // Clears the recorded operation after success. The failure path records the
                    // failure message there instead.
                    context.ResetCurrentOperation();
                }
                catch (Exception ex)
                {
                    // Every exception is caught here and is not rethrown. The message goes to the
                    // build log regardless of logBuildMessages, and also to the server log.
                    var opFailureMessage = $"An error occurred while {(updateExisting ? "moving" : "adding")} the tag '{tagName}' to the changeset with revision '{selectedBuildChangeset.Changeset.VCSRevision}'";
                    opFailureMessage += $" in repository '{repository.Name}'";
                    context.SetCurrentOperation(opFailureMessage);
                    SendLogMessage(new Message(MessageStatusType.Error, "{0}. Message: {1}", opFailureMessage, ex.Message));
                    _log.Error("Tag Repository", "{0}. Message: {1}", opFailureMessage, ex.Message);

                    success = false;
                }
            });

            // newChangeset stays null unless the runner returned a changeset.
            result = success ? Result.Success : Result.Error;

            return newChangeset;
        }

        /// <summary>
        /// Follows the same setup as CreateTag, but the runner deletes the named tag instead of
        /// selecting a changeset to tag.
        /// </summary>
        public IChangeset DeleteTag(Guid repositoryId, int buildId, string tagName, string tagComment, bool logBuildMessages, bool name, out Result result)
        {
            var repository = _repositoryManager.GetRepositoryById(repositoryId, true);
            var serverProperties = _serverPropertyManager.GetPropertiesAsDictionary(null);
            var repositoryNamespace = _repositoryManager.GetRepositoryVariableNamespace(repository);
            var context = new RepositoryExecutionContext(
                                                         repository,
                                                         serverProperties,
                                                         false,
                                                         repository.RepoData,
                                                         repository.Id,
                                                         repository.ShortId,
                                                         repository.Timeout,
                                                         repositoryNamespace,
                                                         repository.CheckoutFiles,
                                                         _sessionFactory,
                                                         _serverInfo.HostUrl,
                                                         _serverInfo.HostName);
            var cacheIgnorePatterns = repository.GetCacheIgnorePatterns();
            var cacheIncludePatterns = repository.GetCacheIncludePatterns();
            var cache = new RepositoryCache(
                repository.Id,
                repository.LocalCacheLocation,
                _applicationState,
                _messaging,
                _log,
                _serverInfo, cacheIncludePatterns, cacheIgnorePatterns, null);

            var build = _session.Resolve<IBuildManager>(false).GetBuildById(buildId, false, true);
            if (build == null)
                throw new ResourceNotFoundException("Build was not found", "arguments.BuildId", buildId);

            // Unlike CreateTag, an empty changeset list is thrown as ValidationException instead
            // of being returned as Result.Error.
            if (!build.Changesets.Any())
            {
                throw new ValidationException("There are no changesets associated with the current build");
            }
            Changeset newChangeset = null;
            var username = $"ContinuaCI[{build.Configuration.Id.ToShortString()}]";
            // Starts as Success, so a run that completes without exceptions reports Success.
            var cacheResult = Result.Success;
            cache.WithLock(LockType.Write, repoCache =>
            {
                try
                {
                    // The resetting check sits inside the try, so the lambda reports every outcome
                    // through cacheResult.
                    if (repository.IsResetting)
                    {
                        var message = $"Cannot delete tag '{tagName}' in repository '{repository.Name}' as it is currently resetting.";
                        SendLogMessage(new Message(MessageStatusType.Error, message, true));
                        _log.Debug("Tag Repository", "{0}", message);
                        cacheResult = Result.Error;
                        return;
                    }
                    var runner = new RepositoryRunner(_log, context, repository, repoCache);
                    // The returned changeset comes back to the caller as is; it stays null if the
                    // lambda exits before this call.
                    newChangeset = runner.DeleteTag(tagName, tagComment, username);
                    if (logBuildMessages)
                    {
                        SendLogMessage(new Message(MessageStatusType.Success, "Deleted the tag '{0}' from repository '{1}'", tagName, repository.Name));
                    }
                }
                catch (ResourceNotFoundException ex)
                {
                    if (logBuildMessages)
                    {
                        SendLogMessage(new Message(MessageStatusType.Information, ex.Message, true));
                    }
                    _log.Warning("Tag Repository", ex.Message);
                    cacheResult = Result.Success;
                }
                catch (Exception ex)
                {
                    var opFailureMessage = $"An error occurred while deleted the tag '{tagName}' from repository '{repository.Name}'";
                    SendLogMessage(new Message(MessageStatusType.Error, "{0}. Message: {1}", opFailureMessage, ex.Message));
                    _log.Error("Tag Repository", "{0}. Message: {1}", opFailureMessage, ex.Message);
                    cacheResult = Result.Error;
                }
            });

            result = cacheResult;
            return newChangeset;
        }

        public void ValidateTagName(string tagName, Guid repositoryId)
        {
            // The as-cast gives null for a plug-in that is not tag aware, which is reported below
            // as ResourceNotFoundException.
            var repositoryPlugIn = _repositoryManager.GetRepositoryById(repositoryId, true).PlugIn as ITagAwareRepositoryPlugIn;
            if (repositoryPlugIn == null)
                throw new ResourceNotFoundException("Repository was not found or is not tag aware", "RepositoryId", repositoryId);
            // The plug-in's own ValidateTagName decides whether the name is accepted.
            repositoryPlugIn.ValidateTagName(tagName);
        }
        #endregion Tags

        #region Polling

        /// <summary>
        /// Hands the request straight to the repository monitor, which starts the poll.
        /// </summary>
        public void ForcePoll(Guid repositoryId)
        {
            _repositoryMonitor.InitiatePoll(repositoryId);
        }

        #endregion Polling

        /// <summary>
        /// Gives the branch, or the revision of the first or last changeset, for this repository in
        /// the given build, depending on commitType. A missing build is thrown; other misses return
        /// null with Result.NotFound.
        /// </summary>
        public string GetGitCommitish(Guid repositoryId, int buildId, ReleaseCommitType commitType, bool logBuildMessages, out Result result)
        {
            var build = _session.Resolve<IBuildManager>(false).GetBuildById(buildId, false, true);

            if (build == null)
            {
                throw new ResourceNotFoundException("Build was not found", "BuildId", buildId);
            }

            if (commitType == ReleaseCommitType.BranchAssociatedWithBuild)
            {
                // Takes the first build repository entry whose Repository has the given id.
                // Entries with a null Repository are skipped by the null-conditional.
                var buildRepository = build.BuildRepositories
                    .Where(r => r.Repository?.Id == repositoryId)
                    .FirstOrDefault();

                if (buildRepository == null)
                {
                    // The repository is looked up only for its name in the log message, so it is
                    // loaded only when logBuildMessages is set.
                    if (logBuildMessages)
                    {
                        var repository = _repositoryManager.GetRepositoryById(repositoryId, true);
                        SendLogMessage(new Message(MessageStatusType.Error, "The repository '{0}' is not associated with the current build", repository.Name));
                    }
                    result = Result.NotFound;
                    return null;
                }
                // A null, empty or whitespace-only branch is treated as not found rather than
                // being returned.
                if (string.IsNullOrWhiteSpace(buildRepository.Branch))
                {
                    if (logBuildMessages)
                    {
                        var repository = _repositoryManager.GetRepositoryById(repositoryId, true);
                        SendLogMessage(new Message(MessageStatusType.Error, "The branch is empty in the current build for the repository '{0}'", repository.Name));
                    }
                    result = Result.NotFound;
                    return null;
                }
                result = Result.Success;
                return buildRepository.Branch;
            }

            if (commitType == ReleaseCommitType.FirstChangesetAssociatedWithBuild ||
                commitType == ReleaseCommitType.LastChangesetAssociatedWithBuild)
            {
                // Unlike CreateTag, this takes changesets from this repository in whatever order
                // OrderByLatest gives them. It neither checks ToBuild nor drops tag changes.
                var changesets = build.Changesets
                    .Where(bc => bc.Changeset.Repository.Id == repositoryId).OrderByLatest();

                if (!changesets.Any())
                {
                    if (logBuildMessages)
                    {
                        var repository = _repositoryManager.GetRepositoryById(repositoryId, true);
                        SendLogMessage(new Message(MessageStatusType.Error, "There are no changesets for the repository '{0}' associated with the current build", repository.Name));
                    }
                    result = Result.NotFound;
                    return null;
                }

                // First and Last refer to positions in the OrderByLatest sequence. The emptiness
                // check above means a changeset is always found here.
                var changeset = commitType == ReleaseCommitType.FirstChangesetAssociatedWithBuild ? changesets.FirstOrDefault() : changesets.LastOrDefault();
                result = Result.Success;
                // The revision itself may still be null, even though the result is Success.
                return changeset?.Changeset?.VCSRevision;
            }
            // Any other commitType gives NotFound without logging a message.
            result = Result.NotFound;
            return null;
        }
    }
}
