/*
 * Exposes repository, changeset, branch, tag and user-mapping operations as DTOs by delegating to
 * the repository, changeset, configuration, project and issue managers and to the repository
 * monitor. Every public method uses the same error shape: the work runs in a try, any exception
 * that is not a ContinuaExpectedException is logged with its context, and all exceptions leave
 * through AsFault. Write operations check permission at the narrowest scope the repository has:
 * configuration first, then project, then the server-wide administration permission.
 * GetConfigurationRepositories is the one path that uses shared static state. It keeps
 * per-configuration last-checked dates and a MemoryCache entry of stats, and each is guarded by
 * its own per-configuration lock list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.Text;
using Continua.API.PlugIns;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Membership;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Projects;
using Continua.Querying;
using Continua.Services;
using Continua.Shared;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Stepping.Variables.Descriptors;
using Continua.Variables;
using Newtonsoft.Json;

namespace Continua.Modules.Builds.Services;

/// <summary>
/// Service facade over repositories and changesets. Its instances share the static cache fields
/// below, so stats caching works across sessions and requests, not per instance.
/// </summary>
internal class RepositoryService : ServiceBase, IRepositoryService, IDiagnosableService
{
    #region Private Fields

    /// <summary>
    /// Maps a configuration id to an inner map from repository id to the LastChecked value seen on
    /// the previous stats request. Stats are refetched only when this snapshot no longer matches
    /// the incoming repositories. The outer dictionary is shared by every configuration, so it is
    /// also locked on itself.
    /// </summary>
    private static readonly Dictionary<Guid, Dictionary<Guid, DateTime?>> _configRepoLastCheckedDates =
        new();

    /// <summary>
    /// Passed to WithLock with a configuration id around the last-checked comparison, so that
    /// comparison runs under a lock keyed by that configuration.
    /// </summary>
    private static readonly LockList<Guid> _repoLastCheckedDatesLockList = new();

    /// <summary>
    /// A separate key list for the stats read-or-fetch step, so the manager's stats query for one
    /// configuration runs under its own per-configuration lock, apart from the date comparison.
    /// </summary>
    private static readonly LockList<Guid> _repoStatsCacheLockList = new();

    /// <summary>
    /// Sliding expiry: a cached stats list lives as long as it is read at least every five minutes.
    /// After five idle minutes it is dropped, and the next request refetches even if no LastChecked
    /// value changed.
    /// </summary>
    private static readonly CacheItemPolicy _repoStatsCIP = new()
    {
        SlidingExpiration = TimeSpan.FromMinutes(5)
    };

    private readonly IConfigurationManager _configurationManager;

    private readonly IChangesetManager _changesetManager;

    private readonly IIssueManager _issueManager;

    private readonly ILogger _log;

    private readonly IMessageBroker _messaging;

    private readonly IProjectManager _projectManager;

    private readonly IRepositoryManager _repositoryManager;

    /// <summary>
    /// Supplies checker details for repository DTOs and starts on-demand polls.
    /// </summary>
    private readonly IRepositoryMonitor _repositoryMonitor;

    /// <summary>
    /// Provides the application-wide variable namespace that query suggestions fall back to when no
    /// repository, configuration or project namespace is found.
    /// </summary>
    private readonly IVariableNamespaceManager _variableNamespaceManager;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// Session and authorization manager go to ServiceBase, which exposes the _session and
    /// _authorizationManager used below; the rest are stored for the methods to delegate to.
    /// </summary>
    public RepositoryService(
        ISession session,
        IAuthorizationManager authorizationManager,
        IMessageBroker messaging,
        IRepositoryManager repositoryManager,
        IChangesetManager changesetManager,
        IIssueManager issueManager,
        IConfigurationManager configurationManager,
        IProjectManager projectManager,
        IRepositoryMonitor repositoryMonitor,
        ILogger log,
        IVariableNamespaceManager variableNamespaceManager
    ) : base(session, authorizationManager)
    {
        _messaging = messaging;
        _repositoryManager = repositoryManager;
        _changesetManager = changesetManager;
        _issueManager = issueManager;
        _configurationManager = configurationManager;
        _projectManager = projectManager;
        _repositoryMonitor = repositoryMonitor;
        _log = log;
        this._variableNamespaceManager = variableNamespaceManager;
    }

    #endregion Public Constructors

    #region Public Methods

    /// <summary>
    /// Resolves the scope the new repository belongs to, checks edit rights on that scope, creates
    /// the repository through the manager, then adds and saves any disabled time ranges before
    /// returning the mapped DTO.
    /// </summary>
    public RepositoryDTO AddRepository(
        RepositoryDTO sourceRepository
    )
    {
        try
        {
            // With no plug-in there is no type name or property set to hand to Create, so the
            // request fails before any lookup or permission check.
            if (sourceRepository.PlugIn == null)
            {
                throw new ValidationException(
                    "A repository type must be provided."
                );
            }

            Project? project = null;
            // A project reference whose Id is Guid.Empty counts the same as no project.
            if (sourceRepository.Project != null && sourceRepository.Project.Id != Guid.Empty)
            {
                project = _projectManager.GetProjectById(
                    sourceRepository.Project.Id
                );
            }

            Configuration? configuration = null;
            if (sourceRepository.Configuration != null
                && sourceRepository.Configuration.Id != Guid.Empty)
            {
                configuration = _configurationManager.GetConfigurationById(
                    sourceRepository.Configuration.Id,
                    true,
                    true
                );
                // When a configuration is given, its project replaces any project from the DTO. A
                // configuration-scoped repository therefore always carries its configuration's own
                // project.
                project = configuration.Project;
            }

            // Permission is checked at the narrowest scope. Example: a DTO with both a project and
            // a configuration needs Configurations.Edit on the configuration only, not
            // Projects.Edit.
            if (configuration != null)
            {
                _authorizationManager.EnsureHasAllPermissions(
                    configuration,
                    "Configurations.Edit"
                );
            }
            else if (project != null)
            {
                _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");
            }
            else
            {
                _authorizationManager.EnsureHasAllPermissions("Administration.ManageCIServer");
            }

            Repository repository = _repositoryManager.Create(
                sourceRepository.Name,
                sourceRepository.IssueTrackerName,
                sourceRepository.Interval,
                sourceRepository.PlugIn.Name,
                sourceRepository.ChangesetExcludePatterns,
                sourceRepository.PathExcludePatterns,
                sourceRepository.PathIncludePatterns,
                sourceRepository.PlugIn.Properties.ToDictionary(
                    x => x.Name,
                    x => x.Value
                ),
                sourceRepository.Enabled,
                sourceRepository.CheckoutFiles,
                sourceRepository.Timeout,
                project,
                configuration,
                sourceRepository.SkipValidation
            );

            // Disabled ranges are attached after Create returns the entity. This SaveChanges runs
            // only when the DTO has a DisabledTimes list; with null the repository is returned
            // exactly as Create left it.
            if (sourceRepository.DisabledTimes != null)
            {
                foreach (RepositoryDisabledTimeDTO disabledTimeRangeDTO in sourceRepository.DisabledTimes)
                {
                    repository.DisabledTimes.Add(
                        new(
                            repository,
                            disabledTimeRangeDTO.FromTime,
                            disabledTimeRangeDTO.ToTime,
                            disabledTimeRangeDTO.DisabledDays
                        )
                    );
                }

                _session.Database.SaveChanges();
            }

            return Mapping<Repository, RepositoryDTO>.Map(repository);
        }
        catch (Exception x)
        {
            // Expected exceptions pass through without a log entry; anything else is logged with
            // the repository name. The name uses ?. because a null DTO fails on the PlugIn access
            // above and still reaches this handler.
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while adding a repository with name '{0}'. Details: {1}",
                    sourceRepository?.Name,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Runs the same scope resolution as AddRepository but checks no permission. A new repository
    /// (Id empty) is validated from raw field values. An existing one is loaded, overwritten with
    /// the DTO values and validated as an entity.
    /// </summary>
    public bool Validate(
        RepositoryDTO repositoryDto
    )
    {
        try
        {
            if (repositoryDto.PlugIn == null)
            {
                throw new ValidationException(
                    "A repository type must be provided."
                );
            }

            Project? project = null;
            if (repositoryDto.Project != null && repositoryDto.Project.Id != Guid.Empty)
            {
                project = _projectManager.GetProjectById(
                    repositoryDto.Project.Id
                );
            }

            Configuration? configuration = null;
            if (repositoryDto.Configuration != null
                && repositoryDto.Configuration.Id != Guid.Empty)
            {
                configuration = _configurationManager.GetConfigurationById(
                    repositoryDto.Configuration.Id,
                    true,
                    true
                );
                project = configuration.Project;
            }

            // Guid.Empty means the repository has never been saved, so there is no entity to load
            // yet.
            if (repositoryDto.Id == Guid.Empty)
            {
                return _repositoryManager.ValidateNew(
                    repositoryDto.Name,
                    repositoryDto.Interval,
                    repositoryDto.PlugIn.Name,
                    repositoryDto.ChangesetExcludePatterns,
                    repositoryDto.PathExcludePatterns,
                    repositoryDto.PathIncludePatterns,
                    repositoryDto.PlugIn.Properties.ToDictionary(
                        x => x.Name,
                        x => x.Value
                    ),
                    repositoryDto.Enabled,
                    repositoryDto.CheckoutFiles,
                    repositoryDto.Timeout,
                    project,
                    configuration
                );
            }

            // The mapping writes DTO values straight into the loaded entity. The finally rollback
            // runs on both the return and the throw path, so a validation request never leaves
            // those edits on the session.
            try
            {
                Repository repository = _repositoryManager.GetRepositoryById(repositoryDto.Id);
                Mapping<RepositoryDTO, Repository>.Map(repositoryDto, repository);
                return _repositoryManager.ValidateExisting(repository);
            }
            finally
            {
                //rollback any unsaved changes that may have occurred during validation.
                _session.Database.RollbackTransaction(true);
            }
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while validating a repository with name '{0}'. Details: {1}",
                    repositoryDto?.Name,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Checks edit rights at the repository's narrowest scope, then hands the id to StartDelete.
    /// The entity is loaded first only to learn which scope to check.
    /// </summary>
    public void DeleteRepository(
        Guid id
    )
    {
        try
        {
            Repository repository = _repositoryManager.GetRepositoryById(id);

            if (repository.Configuration != null)
            {
                _authorizationManager.EnsureHasAllPermissions(
                    repository.Configuration,
                    "Configurations.Edit"
                );
            }
            else if (repository.Project != null)
            {
                _authorizationManager.EnsureHasAllPermissions(
                    repository.Project,
                    "Projects.Edit"
                );
            }
            else
            {
                _authorizationManager.EnsureHasAllPermissions("Administration.ManageCIServer");
            }

            _repositoryManager.StartDelete(id);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while deleting a repository with id {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Unlike the other write methods, the checks here are not an else-if chain. A repository with
    /// both a project and a configuration needs Projects.Edit and Configurations.Edit. The
    /// administration permission applies only when it has neither.
    /// </summary>
    public void ResetRepository(
        Guid id,
        bool deleteChangesets
    )
    {
        try
        {
            _log.Debug(
                "Repository Service",
                $"Reset requested for repository with id {id}"
            );
            Repository repository = _repositoryManager.GetRepositoryById(id);

            if (repository.Project != null)
            {
                _authorizationManager.EnsureHasAllPermissions(
                    repository.Project,
                    "Projects.Edit"
                );
            }

            if (repository.Configuration != null)
            {
                _authorizationManager.EnsureHasAllPermissions(
                    repository.Configuration,
                    "Configurations.Edit"
                );
            }

            if (repository.Project == null && repository.Configuration == null)
            {
                _authorizationManager.EnsureHasAllPermissions("Administration.ManageCIServer");
            }

            _repositoryManager.Reset(repository, deleteChangesets);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while resetting a repository with id {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Moves a repository between global, project and configuration scope. It checks rights on the
    /// current scope, applies the new scope, links the repository into its new configuration, and
    /// validates. It saves only if validation passes and then publishes an update message.
    /// </summary>
    public RepositoryDTO UpdateRepositoryScope(
        Guid repositoryId,
        Guid? projectId,
        Guid? configId
    )
    {
        try
        {
            //get repository
            Repository repository = _repositoryManager.GetRepositoryById(repositoryId);

            // The permission is checked against the scope the repository has before the move;
            // projectId and configId are not checked here.
            if (repository.Configuration != null)
            {
                _authorizationManager.EnsureHasAllPermissions(
                    repository.Configuration,
                    "Configurations.Edit"
                );
            }
            else if (repository.Project != null)
            {
                _authorizationManager.EnsureHasAllPermissions(
                    repository.Project,
                    "Projects.Edit"
                );
            }
            else
            {
                _authorizationManager.EnsureHasAllPermissions("Administration.ManageCIServer");
            }

            //update the scope
            _repositoryManager.UpdateScope(repository, projectId, configId);

            //add repository to the configuration too
            if (repository.Configuration != null)
            {
                Configuration configuration
                    = _configurationManager.GetConfigurationById(repository.Configuration.Id, true, true);
                if (configuration.Repositories.All(x => x.Id != repository.Id))
                {
                    configuration.Repositories.Add(repository);
                }
            }

            // validate modified repository
            try
            {
                _repositoryManager.ValidateExisting(repository, true);
            }
            catch (Exception x)
            {
                // The rollback discards UpdateScope and the configuration link before anything is
                // rethrown. Exceptions other than ValidationException rethrow unchanged with their
                // stack; validation failures are rewrapped with the target scope in the message.
                _session.Database.RollbackTransaction(true);

                if (x is not ValidationException)
                {
                    throw;
                }

                // The label comes from the requested ids, with configuration first. Example:
                // configId null and projectId set gives "Project"; both null gives "Global".
                string target = configId.HasValue
                    ? "Configuration"
                    : projectId.HasValue ? "Project" : "Global";
                throw new ValidationException(
                    "Cannot move repository \""
                    + repository.Name
                    + "\" to "
                    + target
                    + " scope as some fields will not be valid. "
                    + x.Message
                );
            }

            //save and publish a message
            _session.Database.SaveChanges();
            // The message is published only after SaveChanges. It carries just the repository id
            // and ChangeType.Updated, so listeners must reload the entity to see the new scope.
            _messaging.Publish(
                new EntityChangedMessage<Repository>(
                    repository.Id,
                    ChangeType.Updated
                )
            );

            // get configurations now that the new scoping is done
            IEnumerable<Configuration> configurations
                = _configurationManager.GetConfigurationsForRepo(repository);

            // The returned DTO holds fully mapped configurations, unlike GetRepositoryById, which
            // builds slim ConfigurationDTOs.
            RepositoryDTO repositoryDTO = Mapping<Repository, RepositoryDTO>.Map(repository);
            repositoryDTO.Configurations = Mapping<Configuration, ConfigurationDTO>
                .Map(configurations);

            return repositoryDTO;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while updating scope for a repository with id {0}. Details: {1}",
                    repositoryId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Applies DTO edits to a repository. It keeps an evicted snapshot of the pre-edit entity,
    /// reconciles disabled time ranges, checks edit rights, and lets the manager compare old and
    /// new. The manager may return an entity with a new id, which is reported back as OldId.
    /// </summary>
    public RepositoryDTO UpdateRepository(
        RepositoryDTO repositoryDTO
    )
    {
        try
        {
            // A DTO without a plug-in or with an empty property list returns null rather than
            // throwing, and nothing is loaded or saved.
            if (repositoryDTO.PlugIn == null || repositoryDTO.PlugIn.Properties.Count == 0)
            {
                return null;
            }

            // clone - getting by identity twice returns the same object that will be updated
            Repository clonedRepo = _repositoryManager.GetRepositoryById(repositoryDTO.Id);
            // Eviction detaches the first instance. The next GetRepositoryById then returns a
            // separate object, so clonedRepo keeps the old values while repository receives the
            // edits.
            _session.Database.Evict(clonedRepo);

            // copy of the repo
            Repository repository = _repositoryManager.GetRepositoryById(repositoryDTO.Id);
            repository.IssueConnector
                = _issueManager.GetIssueConnectorByName(repositoryDTO.IssueTrackerName);
            Mapping<RepositoryDTO, Repository>.Map(repositoryDTO, repository);

            //disabled dates logic
            IEnumerable<Guid> updatedTimesIds = repositoryDTO.DisabledTimes.Select(x => x.Id);
            List<Guid> oldDisabledTimesIds = repository.DisabledTimes.Select(x => x.Id).ToList();

            foreach (RepositoryDisabledTimeDTO disabledTimeRangeDTO in repositoryDTO.DisabledTimes)
            {
                DateTime modifiedFromTime = disabledTimeRangeDTO.FromTime;
                DateTime modifiedToTime = disabledTimeRangeDTO.ToTime;

                // Guid.Empty marks a range the client just created. A non-empty id that matches
                // none of the repository's ranges is ignored rather than added.
                if (disabledTimeRangeDTO.Id == Guid.Empty)
                {
                    RepositoryDisabledTime newDisabledTimeRange
                        = new(
                            repository,
                            modifiedFromTime,
                            modifiedToTime,
                            disabledTimeRangeDTO.DisabledDays
                        );
                    repository.DisabledTimes.Add(newDisabledTimeRange);
                }
                else
                {
                    RepositoryDisabledTime? existingDisabledTimeRange
                        = repository.DisabledTimes.FirstOrDefault(
                            x => x.Id == disabledTimeRangeDTO.Id
                        );

                    if (existingDisabledTimeRange != null)
                    {
                        // Each field is assigned only when it differs, so a range whose values all
                        // match keeps its properties untouched.
                        if (existingDisabledTimeRange.FromTime != modifiedFromTime)
                        {
                            existingDisabledTimeRange.FromTime = modifiedFromTime;
                        }

                        if (existingDisabledTimeRange.ToTime != modifiedToTime)
                        {
                            existingDisabledTimeRange.ToTime = modifiedToTime;
                        }

                        if (existingDisabledTimeRange.DisabledDays
                            != disabledTimeRangeDTO.DisabledDays)
                        {
                            existingDisabledTimeRange.DisabledDays
                                = disabledTimeRangeDTO.DisabledDays;
                        }
                    }
                }
            }

            foreach (Guid oldDisabledTimesId in oldDisabledTimesIds)
            {
                // If the disabled times do not exist in the DTO, they have been removed.
                if (!updatedTimesIds.Contains(oldDisabledTimesId))
                {
                    RepositoryDisabledTime? repositoryDisabledTime
                        = repository.DisabledTimes.FirstOrDefault(
                            x => x.Id == oldDisabledTimesId
                        );

                    repository.DisabledTimes.Remove(repositoryDisabledTime);
                }
            }

            // The check uses the Configuration and Project values the entity holds after the DTO
            // has been mapped onto it.
            if (repository.Configuration != null)
            {
                _authorizationManager.EnsureHasAllPermissions(
                    repository.Configuration,
                    "Configurations.Edit"
                );
            }
            else if (repository.Project != null)
            {
                _authorizationManager.EnsureHasAllPermissions(
                    repository.Project,
                    "Projects.Edit"
                );
            }
            else
            {
                _authorizationManager.EnsureHasAllPermissions("Administration.ManageCIServer");
            }

            // give the manager the copy and the clone
            repository = _repositoryManager.Update(
                repository,
                clonedRepo,
                repositoryDTO.SkipValidation,
                repositoryDTO.OverrideIdentityChange,
                repositoryDTO.PlugIn
            );

            // map the updated repo to the dto and add id
            Mapping<Repository, RepositoryDTO>.Map(repository, repositoryDTO);

            // A different id means Update returned a different repository entity. OldId gives the
            // caller the id it originally sent, so it can relate the two.
            if (clonedRepo.Id != repository.Id)
            {
                repositoryDTO.OldId = clonedRepo.Id;
            }

            IEnumerable<Configuration> configurations
                = _configurationManager.GetConfigurationsForRepo(repository);

            repositoryDTO.Configurations = Mapping<Configuration, ConfigurationDTO>
                .Map(configurations);

            return repositoryDTO;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while updating repository with name '{0}'. Details: {1}",
                    repositoryDTO?.Name,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Works in two locked phases for one configuration. First it compares the incoming LastChecked
    /// values with the stored snapshot. Then it reads the cached stats or refetches them. The
    /// changed flag from the first phase is carried into the second through the closure.
    /// </summary>
    private List<RepositoryStatsDTO> GetCachedRepositoryStats(
        Guid configurationId,
        List<RepositoryDTO> repositoryDtos
    )
    {
        List<RepositoryStatsDTO>? repositoryStatsDtos = null;
        bool changed = false;
#pragma warning disable SA1008
        _repoLastCheckedDatesLockList.WithLock(configurationId, configId =>
#pragma warning restore SA1008
        {
            // The per-configuration lock does not stop two different configurations from writing
            // the shared outer dictionary at the same time. Dictionary is not safe for concurrent
            // writes, so the dictionary is also locked on itself.
            lock (_configRepoLastCheckedDates)
            {
                changed = CheckIfRepositoriesHaveBeenRecentlyChecked(configId, repositoryDtos);
            }
        });
#pragma warning disable SA1008
        _repoStatsCacheLockList.WithLock(configurationId, configId =>
#pragma warning restore SA1008
        {
            repositoryStatsDtos = GetCachedRepositoryStatsInLock(configId, repositoryDtos, changed);
        });
        return repositoryStatsDtos;
    }

    /// <summary>
    /// Returns true when the repository count or any LastChecked value differs from the stored
    /// snapshot, and updates the snapshot as it goes. Example: stored {A:10:00, B:10:05} against
    /// incoming A 10:00 and B 10:07. The counts match and A is skipped; B differs, so it is set to
    /// 10:07 and the method returns true.
    /// </summary>
    private bool CheckIfRepositoriesHaveBeenRecentlyChecked(
        Guid configurationId,
        List<RepositoryDTO> repositoryDtos
    )
    {
        // If any of the repositories have been checked since we last fetched the repositories stats then it has changed.
        Dictionary<Guid, DateTime?>? configRepoLastCheckedDates = null;
        var changed = false;
        if (_configRepoLastCheckedDates.ContainsKey(configurationId))
        {
            configRepoLastCheckedDates = _configRepoLastCheckedDates[configurationId];
        }

        // When the configuration already has an entry, this is the stored inner dictionary itself,
        // so the loop below edits shared state in place. The store at the end matters only for a
        // newly created dictionary.
        configRepoLastCheckedDates ??= [];

        //different number of repositories means some have either been added or deleted.
        if (configRepoLastCheckedDates.Count != repositoryDtos.Count)
        {
            // A count mismatch clears the old snapshot, so ids of removed repositories do not
            // linger. Every incoming repository is then re-added by the loop. On a first request
            // the empty new dictionary is simply marked changed.
            if (configRepoLastCheckedDates.Count > 0)
            {
                configRepoLastCheckedDates.Clear();
            }

            changed = true;
        }

        foreach (RepositoryDTO repositoryDto in repositoryDtos)
        {
            if (configRepoLastCheckedDates.ContainsKey(repositoryDto.Id))
            {
                // DateTime? equality treats two nulls as equal, so a repository that has never
                // been checked stays unchanged between requests. An equal-count swap of one
                // repository for another is still caught here, because the new id is missing.
                if (configRepoLastCheckedDates[repositoryDto.Id] == repositoryDto.LastChecked)
                {
                    continue;
                }
            }

            changed = true;
            configRepoLastCheckedDates[repositoryDto.Id] = repositoryDto.LastChecked;
        }

        if (changed)
        {
            _configRepoLastCheckedDates[configurationId] = configRepoLastCheckedDates;
        }

        return changed;
    }

    /// <summary>
    /// Reads the per-configuration cache entry unless the dates changed. It fetches fresh stats on
    /// a change or a miss; `as` yields null for a missing or differently typed entry. Each fetch
    /// re-stores the list under the sliding policy. Example: unchanged dates with a live entry
    /// return it without calling the manager.
    /// </summary>
    private List<RepositoryStatsDTO> GetCachedRepositoryStatsInLock(
        Guid configurationId,
        List<RepositoryDTO> repositoryDtos,
        bool changed
    )
    {
        List<RepositoryStatsDTO> repositoryStatsDtos = null;
        string key = $"configRepoStats-Config:{configurationId}";
        if (!changed)
        {
            repositoryStatsDtos = MemoryCache.Default.Get(key) as List<RepositoryStatsDTO>;
        }

        if (changed || repositoryStatsDtos == null)
        {
            List<Guid> repositoryIds = repositoryDtos.Select(r => r.Id).ToList();
            repositoryStatsDtos = _repositoryManager.GetStatsForRepositories(repositoryIds);
            MemoryCache.Default.Set(key, repositoryStatsDtos, _repoStatsCIP);
        }

        return repositoryStatsDtos;
    }

    /// <summary>
    /// Returns a configuration's enabled, non-archived repositories with checker details and cached
    /// stats. It times each stage and writes the timings in one debug entry.
    /// </summary>
    public ConfigurationRepositoriesDTO GetConfigurationRepositories(
        Guid configurationId
    )
    {
        try
        {
            // Each Restart zeroes the stopwatch, so every appended figure covers one stage only,
            // not the running total.
            StringBuilder timingStringBuilder = new();
            Stopwatch stopwatch = Stopwatch.StartNew();
            Configuration config = _configurationManager.GetConfigurationById(
                configurationId,
                true,
                true
            );
            timingStringBuilder.AppendLine(
                $"Time taken to get configuration is {stopwatch.ElapsedMilliseconds}ms"
            );
            stopwatch.Restart();
            ConfigurationRepositoriesDTO configurationRepositoriesDTO = new();
            // A configuration with no repositories returns a DTO whose Repositories and
            // RepositoryStats keep their defaults. Only the configuration timing is logged in that
            // case.
            if (config.Repositories != null && config.Repositories.Count > 0)
            {
                List<RepositoryDTO> enabledRepositories
                    = Mapping<Repository, RepositoryDTO>
                        .Map(config.Repositories.Where(r => r.Enabled && r.Archived == false)
                                   .ToList())
                        .ToList();

                timingStringBuilder.AppendLine(
                    $"Time taken to map repositories is {stopwatch.ElapsedMilliseconds}ms"
                );
                stopwatch.Restart();

                // Checker details are applied to these DTOs before the stats lookup, which
                // compares the LastChecked values of these same DTO objects.
                _repositoryMonitor.UpdateCheckerDetails(enabledRepositories);

                timingStringBuilder.AppendLine(
                    $"Time taken to update repository checkers is {stopwatch.ElapsedMilliseconds}ms"
                );
                stopwatch.Restart();

                configurationRepositoriesDTO.Repositories = enabledRepositories;

                configurationRepositoriesDTO.RepositoryStats
                    = GetCachedRepositoryStats(configurationId, enabledRepositories);

                timingStringBuilder.AppendLine(
                    $"Time taken to get repository stats is {stopwatch.ElapsedMilliseconds}ms"
                );
            }

            string timingString = timingStringBuilder.ToString();
            _log.Debug(
                "Repository Service",
                "GetConfigurationRepositories Timings:\n" + timingString
            );

            return configurationRepositoriesDTO;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of configuration repositories and statistics for configuration with id {0}. Details: {1}",
                    configurationId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Fetches one page of repositories from the manager and converts it, attaching configuration
    /// lists and, on request, checker details.
    /// </summary>
    public PageableEnumeration<RepositoryDTO> GetRepositoriesPaged(
        RepositoryFetchOptions fetchOptions,
        Paging paging,
        bool includeCheckerDetails = false
    )
    {
        try
        {
            IPageableEnumeration<Repository> repositories
                = _repositoryManager.GetPagedRepositories(fetchOptions, paging);

            return RepositoriesToDTO(includeCheckerDetails, repositories);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a paged list of repositories. Details: {0}",
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// A null or empty page becomes a fresh empty enumeration without the source's paging values.
    /// Otherwise TotalCount, PageSize and PageNo are copied onto the converted items.
    /// </summary>
    private PageableEnumeration<RepositoryDTO> RepositoriesToDTO(
        bool includeCheckerDetails,
        IPageableEnumeration<Repository> repositories
    )
    {
        if (repositories == null || !repositories.Any())
        {
            return new PageableEnumeration<RepositoryDTO>();
        }

        return new(
            RepositoriesToDto(includeCheckerDetails, repositories.Items).ToList(),
            repositories.TotalCount,
            repositories.PageSize,
            repositories.PageNo
        );
    }

    /// <summary>
    /// Maps repositories to DTOs and attaches the configurations that contain each one. All
    /// configurations are loaded once, and each repository is matched by scanning every
    /// configuration's repository list.
    /// </summary>
    private IEnumerable<RepositoryDTO> RepositoriesToDto(
        bool includeCheckerDetails,
        IEnumerable<Repository> repositories
    )
    {
        // The input is materialized into an array once, unless it already is one, so the emptiness
        // check and the mapping do not enumerate it separately.
        Repository[] enumerable = repositories as Repository[] ?? repositories.ToArray();
        if (!enumerable.Any())
        {
            return [];
        }

        IList<RepositoryDTO> repositoryDTOs
            = Mapping<Repository, RepositoryDTO>.Map(enumerable);

        List<Configuration> configurationList
            = _configurationManager.GetConfigurations(false).ToList();

        foreach (Repository? repo in repositories)
        {
            IEnumerable<Configuration> configs
                = configurationList.Where(
                    c => c.Repositories.Any(r => r.Id == repo.Id)
                );

            if (configs != null && configs.Any())
            {
                RepositoryDTO dto = repositoryDTOs.FirstOrDefault(x => x.Id == repo.Id);
                if (dto != null)
                {
                    // Slim configuration entries carry only id, name and mapped project. A
                    // repository in no configuration keeps whatever Configurations value the
                    // mapper gave it.
                    dto.Configurations = configs.Select(
                                                    x => new ConfigurationDTO
                                                    {
                                                        Id = x.Id,
                                                        Name = x.Name,
                                                        Project
                                                            = Mapping<Project,
                                                                SecurableEntityDTO>.Map(x.Project)
                                                    }
                                                )
                                                .ToList();
                }
            }
        }

        if (includeCheckerDetails)
        {
            // ToList copies only references, so checker details written by the monitor land on the
            // same DTO objects that are returned.
            _repositoryMonitor.UpdateCheckerDetails(repositoryDTOs.ToList());
        }

        return repositoryDTOs;
    }

    /// <summary>
    /// Unpaged counterpart of GetRepositoriesPaged; it uses the same DTO conversion with
    /// configuration lists and optional checker details.
    /// </summary>
    public IEnumerable<RepositoryDTO> GetRepositories(
        RepositoryFetchOptions fetchOptions,
        bool includeCheckerDetails = false
    )
    {
        try
        {
            IList<Repository> repositories = _repositoryManager.GetRepositories(fetchOptions);
            return RepositoriesToDto(includeCheckerDetails, repositories);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of repositories. Details: {0}",
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Loads the repository first, so an unknown id fails in GetRepositoryById before any changeset
    /// query.
    /// </summary>
    public IEnumerable<ChangesetDTO> GetChangesetsForRepository(
        Guid id
    )
    {
        try
        {
            Repository repository = _repositoryManager.GetRepositoryById(id);
            return Mapping<Changeset, ChangesetDTO>.Map(
                _changesetManager.GetChangesetsForRepository(repository)
            );
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of changesets for repository with id {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Maps every changeset the manager links to the user, with no paging.
    /// </summary>
    public IList<ChangesetDTO> GetChangesetsForUser(
        Guid userId
    )
    {
        try
        {
            return Mapping<Changeset, ChangesetDTO>.Map(
                _changesetManager.GetChangesetsForUser(userId)
            );
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of changesets for user with id {0}. Details: {1}",
                    userId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public RepositoryStatusDTO GetRepositoryStatusDetails(
        Guid id
    )
    {
        try
        {
            // Maps the entity straight to the status DTO; no checker details are added here.
            return Mapping<Repository, RepositoryStatusDTO>.Map(
                _repositoryManager.GetRepositoryById(id)
            );
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting status details for repository with id {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Returns a repository with slim configuration entries. With enforcePermissions set, View
    /// rights are checked on the configuration, or on the project when there is no configuration. A
    /// repository in neither scope gets no check.
    /// </summary>
    public RepositoryDTO GetRepositoryById(
        Guid id,
        bool enforcePermissions = false
    )
    {
        try
        {
            Repository repository = _repositoryManager.GetRepositoryById(id);

            if (enforcePermissions)
            {
                if (repository.Configuration != null)
                {
                    _authorizationManager.EnsureHasAllPermissions(
                        repository.Configuration,
                        "Configurations.View"
                    );
                }
                else if (repository.Project != null)
                {
                    _authorizationManager.EnsureHasAllPermissions(
                        repository.Project,
                        "Projects.View"
                    );
                }
            }

            IEnumerable<Configuration> configurations
                = _configurationManager.GetConfigurationsForRepo(repository);

            RepositoryDTO repositoryDTO = Mapping<Repository, RepositoryDTO>.Map(repository);
            repositoryDTO.Configurations = configurations.Select(
                                                             x => new ConfigurationDTO
                                                             {
                                                                 Id = x.Id,
                                                                 Name = x.Name,
                                                                 Project
                                                                     = Mapping<Project,
                                                                         SecurableEntityDTO>.Map(x.Project)
                                                             }
                                                         )
                                                         .ToList();

            return repositoryDTO;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting repository with id {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public IList<PlugInDescription> GetPlugIns()
    {
        try
        {
            // ToList materializes the plug-in descriptions before the try ends, so enumeration
            // errors are caught and logged here.
            return _repositoryManager.GetRepositoryPlugIns().ToList();
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of repository plugins. Details: {0}",
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public PlugInDescription GetPlugInByName(
        string name
    )
    {
        try
        {
            // Returns the manager's description for the named plug-in without mapping.
            return _repositoryManager.GetRepositoryPlugInByName(name);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting repository plugin with name '{0}'. Details: {1}",
                    name,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Pages the changesets of the configuration's enabled repositories. It then sets, for each
    /// changeset, how many builds of this configuration contain it and which of those builds is
    /// newest.
    /// </summary>
    public PageableEnumeration<ChangesetDTO> GetChangesetsForConfiguration(
        Guid id,
        Paging paging
    )
    {
        try
        {
            PageableEnumeration<ChangesetDTO> changesets
                = _changesetManager
                    .GetChangesetsForRepositories(
                        _configurationManager.GetConfigurationById(
                                                  id,
                                                  true,
                                                  true
                                              )
                                              .Repositories.Where(r => r.Enabled),
                        paging
                    )
                    .AsPageable();

            // Now check if the changesets have any builds associated with them.
            List<Guid> changesetIds = changesets.Items.Select(c => c.Id).ToList();
            // Only builds that reference changesets on the current page are requested, so the work
            // below is bounded by the page size.
            IList<Build> builds = _configurationManager.GetConfigurationBuildsForChangesets(
                id,
                changesetIds,
                true
            );
            Dictionary<Guid, List<BuildEntityDTO>>
                changesetToAssociatedBuildMap = new();
            // A hash set makes the page-membership test constant time per association.
            HashSet<Guid> changesetIdsSet = changesetIds.ToHashSet();
            // Builds are walked newest first, so each changeset's list is ordered newest to oldest
            // and its first entry is the latest build.
            foreach (Build build in builds
                                    .OrderByDescending(b => b.Created))
            {
                foreach (BuildChangesetAssociation cs in build
                                                             .Changesets)
                {
                    Guid changesetId = cs.Changeset.Id;
                    // Associations for changesets outside this page, or with ToBuild false, are
                    // ignored.
                    if (!changesetIdsSet.Contains(changesetId)
                        || !cs.ToBuild)
                    {
                        continue;
                    }

                    Changeset buildChangeset
                        = cs.Changeset;

                    // && binds tighter than ||, so an association is kept when any of three holds.
                    // The build has this repository at the changeset's CacheRevision (which must
                    // be set), or VCSRevision is null, or the build has this repository at
                    // Revision equal to VCSRevision. Example: CacheRevision c1 and VCSRevision r1,
                    // against a build entry with CacheRevision c0 and Revision r1, is kept by the
                    // third test.
                    if (!(buildChangeset.CacheRevision != null
                          && build
                             .BuildRepositories.Any(
                                  br =>
                                      br.Repository.Id
                                          == buildChangeset.Repository
                                                           .Id
                                      && br.CacheRevision
                                          == buildChangeset
                                              .CacheRevision
                              )
                          || buildChangeset.VCSRevision == null
                          || build
                             .BuildRepositories.Any(
                                  br =>
                                      br.Repository.Id
                                          == buildChangeset.Repository.Id
                                      && br.Revision
                                          == buildChangeset
                                              .VCSRevision
                              )))
                    {
                        continue;
                    }

                    // Lists are created on first use, so only changesets that have at least one
                    // matching build get a map entry.
                    if (!changesetToAssociatedBuildMap.ContainsKey(changesetId))
                    {
                        changesetToAssociatedBuildMap[changesetId]
                            = [];
                    }

                    changesetToAssociatedBuildMap[changesetId]
                        .Add(new(build.Id, build.Version));
                }
            }

            foreach (ChangesetDTO changeset in changesets)
            {
                List<BuildEntityDTO> associatedBuilds =
                    changesetToAssociatedBuildMap.ContainsKey(changeset.Id)
                        ? changesetToAssociatedBuildMap[changeset.Id]
                        : [];

                // A changeset with no matching build gets a count of 0, and its LatestBuildVersion
                // is left as the mapper set it.
                changeset.BuildCount = associatedBuilds.Count;

                if (changeset.BuildCount > 0)
                {
                    // This is the first entry of the newest-first list, so it is the name of the
                    // most recently created matching build.
                    changeset.LatestBuildVersion = associatedBuilds.First().Name;
                }
            }

            return changesets;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a paged list of changesets for configuration with id  {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public PageableEnumeration<ChangesetDTO> GetChangesetsForUserPaged(
        Guid userId,
        Paging paging,
        Guid? repositoryId = null
    )
    {
        try
        {
            // The optional repositoryId is passed through to narrow the user's changesets to one
            // repository; null leaves them unfiltered.
            return _changesetManager.GetChangesetsForUser(userId, paging, repositoryId)
                                    .MapTo<ChangesetDTO>();
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a paged list of changesets for user with id  {0}. Details: {1}",
                    userId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Loads a changeset and, by default, checks View rights on its repository's configuration or
    /// project before mapping. A missing changeset skips both checks, because the repository
    /// resolves to null, and returns null.
    /// </summary>
    public ChangesetDTO? GetChangesetById(
        Guid changesetId,
        bool enforcePermissions = true
    )
    {
        try
        {
            Changeset? changeset = _changesetManager.GetChangesetById(changesetId);

            if (enforcePermissions)
            {
                Repository? repository = changeset?.Repository;
                if (repository?.Configuration != null)
                {
                    _authorizationManager.EnsureHasAllPermissions(
                        repository.Configuration,
                        "Configurations.View"
                    );
                }
                else if (repository?.Project != null)
                {
                    _authorizationManager.EnsureHasAllPermissions(
                        repository.Project,
                        "Projects.View"
                    );
                }
            }

            // The null test comes after the permission block; that block uses ?. throughout, so it
            // tolerates a missing changeset.
            if (changeset == null)
            {
                return null;
            }

            return MapToDto(changeset);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting changeset with id  {0}. Details: {1}",
                    changesetId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Same flow as GetChangesetById, but the lookup is by revision string.
    /// </summary>
    public ChangesetDTO? GetChangesetByVcsRevision(
        string vcsRevision,
        bool enforcePermissions = true
    )
    {
        try
        {
            Changeset? changeset = _changesetManager.GetChangesetByVcsRevision(vcsRevision);

            if (enforcePermissions)
            {
                Repository? repository = changeset?.Repository;
                if (repository?.Configuration != null)
                {
                    _authorizationManager.EnsureHasAllPermissions(
                        repository.Configuration,
                        "Configurations.View"
                    );
                }
                else if (repository?.Project != null)
                {
                    _authorizationManager.EnsureHasAllPermissions(
                        repository.Project,
                        "Projects.View"
                    );
                }
            }

            if (changeset == null)
            {
                return null;
            }

            return MapToDto(changeset);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting changeset with commit/revision id {0}. Details: {1}",
                    vcsRevision,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Builds the full changeset DTO with the first page of files under Paging.Default and all
    /// tags. FileCount is the total across all pages, not the size of that first page. FirstTagName
    /// is an empty string when there are no tags.
    /// </summary>
    private ChangesetDTO MapToDto(Changeset changeset)
    {
        Guid changesetId = changeset.Id;
        ChangesetDTO changesetDTO = Mapping<Changeset, ChangesetDTO>.Map(changeset);
        // This goes through the public GetFilesForChangeset, so a failure there passes through
        // that method's own logging and AsFault before reaching the caller's handler.
        PageableEnumeration<SourceFileDTO> files = GetFilesForChangeset(
            changesetId,
            Paging.Default
        );
        changesetDTO.Files = files;
        changesetDTO.FileCount = files.TotalCount;
        List<ChangesetTagDTO> tags =
            Mapping<ChangesetTag, ChangesetTagDTO>
                .Map(_changesetManager.GetTagsForChangeset(changesetId))
                .ToList();
        changesetDTO.Tags = tags;
        changesetDTO.TagCount = tags.Count;
        changesetDTO.FirstTagName = tags.Count > 0 ? tags.First().Name : string.Empty;
        return changesetDTO;
    }

    public IList<ChangesetTagDTO> GetTagsForChangeset(
        Guid changesetId
    )
    {
        try
        {
            // ToList forces the mapping inside the try, so mapping errors are logged here and not
            // at the caller.
            return Mapping<ChangesetTag, ChangesetTagDTO>
                .Map(_changesetManager.GetTagsForChangeset(changesetId))
                .ToList();
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of tags for changeset with id {0}. Details: {1}",
                    changesetId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Only the mappings of the session's current user are returned.
    /// </summary>
    public IEnumerable<RepositoryUserMapDTO> GetRepositoryUserMaps()
    {
        try
        {
            return Mapping<RepositoryUserMap, RepositoryUserMapDTO>.Map(
                _repositoryManager.GetUserMappings(_session.CurrentUser)
            );
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of repository user mappings. Details: {0}",
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Creates a username mapping for the current user. With no repository it applies to the
    /// plug-in type named in RepositoryType. With a repository, the plug-in name is read from that
    /// repository's plug-in instance, and RepositoryType from the DTO is ignored.
    /// </summary>
    public RepositoryUserMapDTO AddRepositoryUserMap(
        RepositoryUserMapDTO mappingDTO
    )
    {
        try
        {
            string plugInName = mappingDTO.RepositoryType;
            Repository repository = null;
            if (mappingDTO.Repository != null)
            {
                repository = _repositoryManager.GetRepositoryById(
                    mappingDTO.Repository.Id
                );
                RepositoryPlugIn repositoryPlugIn = repository.PlugIn;
                // A new PlugInManager turns the repository's plug-in instance back into its
                // description so its registered name can be used.
                plugInName = new PlugInManager<RepositoryPlugIn>()
                    .GetPlugInDescriptionFromInstance(repositoryPlugIn)
                    .Name;
            }

            return Mapping<RepositoryUserMap, RepositoryUserMapDTO>.Map(
                _repositoryManager.CreateUserMapping(
                    _session.CurrentUser,
                    mappingDTO.Username,
                    plugInName,
                    repository
                )
            );
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while adding a repository user mapping. Details: {0}",
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Only Username is copied from the DTO. Repository, type and owner stay as stored.
    /// </summary>
    public RepositoryUserMapDTO UpdateRepositoryUserMap(
        RepositoryUserMapDTO mappingDTO
    )
    {
        try
        {
            RepositoryUserMap mapping = _repositoryManager.GetUserMappingById(mappingDTO.Id);
            mapping.Username = mappingDTO.Username;
            _repositoryManager.UpdateUserMapping(mapping);
            return Mapping<RepositoryUserMap, RepositoryUserMapDTO>.Map(mapping);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while updating a repository user mapping. Details: {0}",
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public RepositoryUserMapDTO GetRepositoryUserMapById(
        Guid id
    )
    {
        try
        {
            return Mapping<RepositoryUserMap, RepositoryUserMapDTO>.Map(
                _repositoryManager.GetUserMappingById(id)
            );
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting repository user mapping with id {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public RepositoryUserMapDTO DeleteRepositoryUserMap(
        Guid id
    )
    {
        try
        {
            // The returned DTO is mapped from the in-memory mapping after DeleteUserMapping, so
            // the caller gets the deleted mapping's values.
            RepositoryUserMap mapping = _repositoryManager.GetUserMappingById(id);
            _repositoryManager.DeleteUserMapping(mapping);
            return Mapping<RepositoryUserMap, RepositoryUserMapDTO>.Map(mapping);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while deleting repository user mapping with id {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public string PollRepository(Guid id)
    {
        try
        {
            // Returns the string produced by the monitor when it starts the poll.
            return _repositoryMonitor.InitiatePoll(id);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while initiating polling for repository with id {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public PageableEnumeration<SourceFileDTO> GetFilesForChangeset(
        Guid id,
        Paging paging)
    {
        try
        {
            // MapTo converts the manager's page into a DTO page.
            return _changesetManager.GetFilesForChangeset(id, paging).MapTo<SourceFileDTO>();
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting files for changeset with id {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Has three outcomes. No error message returns an empty string. A repository that does not
    /// check out files has its error cleared and also returns an empty string. Otherwise the
    /// changeset gets an interim message, the repository cache is moved to that changeset, and the
    /// interim message is returned.
    /// </summary>
    public string ResolveChangesetError(
        Guid changesetId
    )
    {
        try
        {
            Changeset changeset = _changesetManager.GetChangesetById(changesetId, true);

            if (string.IsNullOrEmpty(changeset.ErrorMessage))
            {
                return string.Empty;
            }

            // Without file checkout there is no repository cache to rebuild, so clearing the
            // message is the whole resolution.
            if (!changeset.Repository.CheckoutFiles)
            {
                _changesetManager.UpdateChangesetErrorMessage(changeset, string.Empty);
                return string.Empty;
            }

            _changesetManager.UpdateChangesetErrorMessage(
                changeset,
                "Attempting to resolve changeset error..."
            );
            // The interim message is stored before the cache update is requested, so the changeset
            // shows that message while the update is pending.
            _repositoryManager.UpdateRepositoryCacheToChangeset(changeset);
            return "Attempting to resolve changeset error...";
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while attempting to resolve error for changeset with id {0}. Details: {1}",
                    changesetId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Returns null for any plug-in that is not branch-aware. Otherwise it counts branches using
    /// the plug-in's own default branch, inactive-branch setting and maximum branch age.
    /// </summary>
    private BranchAwareRepositoryDTO? GetBranchAwareRepositoryDetails(
        Repository repository
    )
    {
        if (repository.PlugIn is not BranchAwareVersionControlPlugIn bavcPlugin)
        {
            // not a BranchAwareVersionControlPlugIn, so return without setting repo details.
            return null;
        }

        bool hideInactive = bavcPlugin.HideInactiveBranches;
        int maximumBranchAgeInDays = bavcPlugin.MaximumBranchAgeInDays;
        int numberOfBranches = _repositoryManager.GetBranchCountForRepository(
            repository,
            bavcPlugin.DefaultBranch,
            hideInactive,
            maximumBranchAgeInDays
        );
        BranchAwareRepositoryDTO dtoEntry = new(
            repository.Id,
            repository.Name,
            bavcPlugin.DefaultBranch,
            bavcPlugin.DefaultBranchDisplayName,
            numberOfBranches
        );
        return dtoEntry;
    }

    public IList<BranchAwareRepositoryDTO> GetBranchAwareReposForConfig(
        Guid id
    )
    {
        try
        {
            List<BranchAwareRepositoryDTO> branchAwareReposList = [];
            // Archived repositories are skipped here, but disabled ones are kept, unlike the
            // enabled-only filter used for configuration changesets.
            IEnumerable<Repository> repositories = _configurationManager
                                                   .GetConfigurationById(id, true, true)
                                                   .Repositories.Where(r => !r.Archived);
            foreach (Repository repository in repositories)
            {
                BranchAwareRepositoryDTO? branchAwareRepo
                    = GetBranchAwareRepositoryDetails(repository);

                // AddIfNotNull drops repositories whose plug-in is not branch-aware, so the result
                // can be shorter than the configuration's repository list.
                branchAwareReposList.AddIfNotNull(branchAwareRepo);
            }

            return branchAwareReposList;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of branch-aware repositories for configuration with id {0}. Details: {1}",
                    id,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public IList<BranchAwareRepositoryDTO> GetListOfBranchAwareRepositoryDetails(
        IList<Guid> repositoryIdList
    )
    {
        try
        {
            List<BranchAwareRepositoryDTO> branchAwareReposList = [];
            // Results follow the order of the id list. Ids whose repository comes back null are
            // skipped, and so are repositories whose plug-in is not branch-aware.
            foreach (Guid repositoryId in repositoryIdList)
            {
                Repository repository = _repositoryManager.GetRepositoryById(repositoryId);

                if (repository == null)
                {
                    continue;
                }

                BranchAwareRepositoryDTO? branchAwareRepo
                    = GetBranchAwareRepositoryDetails(repository);

                branchAwareReposList.AddIfNotNull(branchAwareRepo);
            }

            return branchAwareReposList;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of selected branch-aware repositories. Details: {0}",
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public IList<RepositoryDTO> GetAssociatedRepositoriesByConfigurationName(
        string projectSlug,
        string configurationName
    )
    {
        try
        {
            // The project is resolved by slug first, then the configuration by name within that
            // project, and all of its repositories are mapped with no enabled or archived filter.
            Project project = _projectManager.GetProjectBySlug(projectSlug);
            return
                Mapping<Repository, RepositoryDTO>.Map(
                    _configurationManager.GetConfigurationByName(project, configurationName, true)
                                         .Repositories
                );
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of associated repositories for configuration with name '{0}' of project with slug '{1}'. Details: {2}",
                    configurationName,
                    projectSlug,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Lists branches for a repository. A disabled repository gives an empty list. A branch-aware
    /// plug-in gives its stored branches that pass the monitor pattern and, for queue options, the
    /// manual-exclusion filter. A single-branch plug-in gives one entry. Any other plug-in type
    /// gives an empty list.
    /// </summary>
    public IList<RepositoryBranchDTO> GetBranchesForRepository(
        Guid repositoryId,
        string queryString = null,
        bool forQueueOptions = false
    )
    {
        try
        {
            List<RepositoryBranchDTO> branches = [];
            Repository repository = _repositoryManager.GetRepositoryById(repositoryId);
            if (!repository.Enabled)
            {
                return branches;
            }

            switch (repository.PlugIn)
            {
                // The cases are tested in order, so a plug-in that is both branch-aware and
                // single-branch takes this first case.
                case BranchAwareVersionControlPlugIn bavcPlugIn:
                    {
                        foreach (RepositoryBranch repositoryBranch in _repositoryManager
                                     .GetBranchesForRepository(
                                         repository,
                                         bavcPlugIn.DefaultBranch,
                                         queryString,
                                         bavcPlugIn.HideInactiveBranches,
                                         bavcPlugIn.MaximumBranchAgeInDays
                                     )
                                     .ToList())
                        {
                            // Checks whether branch path given matches the branch monitoring pattern
                            if (!bavcPlugIn.IsMatchingBranchByBranchMonitorType(repositoryBranch.Path))
                            {
                                continue;
                            }

                            // Checks whether branch given is excluded from manual builds
                            if (forQueueOptions
                                && bavcPlugIn.MatchesManualBranchExclusionFilter(repositoryBranch.Path))
                            {
                                continue;
                            }

                            RepositoryBranchDTO dtoEntry = Mapping<RepositoryBranch, RepositoryBranchDTO>
                                .Map(repositoryBranch);

                            branches.Add(dtoEntry);
                        }

                        break;
                    }
                case ISingleBranchRepositoryPlugIn sbPlugIn:
                    {
                        string branch = sbPlugIn.Branch;
                        // A single-branch plug-in has no branch records, so one entry is made
                        // using the configured branch for both Path and DisplayName.
                        RepositoryBranchDTO branchDTO = new()
                        {
                            Path = branch, DisplayName = branch, RepositoryId = repository.Id
                        };
                        branches.Add(branchDTO);
                        break;
                    }
            }

            return branches;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of branches for repository with id {0}. Details: {1}",
                    repositoryId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public IList<string> GetTagsForRepository(
        Guid repositoryId,
        bool sortTagsByModifiedDate,
        string queryString = null
    )
    {
        try
        {
            List<string> tags = [];
            Repository repository = _repositoryManager.GetRepositoryById(repositoryId);
            if (!repository.Enabled)
            {
                return tags;
            }

            // Tags are read only from a tag-aware plug-in whose IgnoreTags is false. The type
            // pattern also rejects a null plug-in, so the list stays empty in that case.
            if (repository.PlugIn is ITagAwareRepositoryPlugIn { IgnoreTags: false })
            {
                tags = _changesetManager.GetMatchingTagsFromChangesets(
                    repository.Id,
                    sortTagsByModifiedDate,
                    queryString
                );
            }

            return tags;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of tags for repository with id {0}. Details: {1}",
                    repositoryId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public IList<ChangesetQueryInfoDTO> GetCommitsForRepository(Guid repositoryId, string queryString = null)
    {
        try
        {
            List<ChangesetQueryInfoDTO> commits = [];
            Repository repository = _repositoryManager.GetRepositoryById(repositoryId);
            if (!repository.Enabled)
            {
                return commits;
            }

            // Commit matching ignores the plug-in type; only disabled repositories get an empty
            // list.
            commits = _changesetManager.GetMatchingCommitCommentsFromChangesets(repository.Id, queryString);

            return commits;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting a list of commits for repository with id {0}. Details: {1}",
                    repositoryId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    public string GetRepositoryBranchDisplayName(
        Guid repositoryId,
        string branchPath
    )
    {
        try
        {
            RepositoryBranch repositoryBranch
                = _repositoryManager.GetRepositoryBranch(repositoryId, branchPath);

            // An unknown branch falls back to its path as the display name.
            return repositoryBranch == null ? branchPath : repositoryBranch.DisplayName;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting the display name for branch '{0}' of repository with id {1}. Details: {2}",
                    branchPath,
                    repositoryId,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Gathers every repository (FetchType.Any) and the current user's user mappings into one JSON
    /// document, named after the class that declares this method. Each inner call keeps its own
    /// error handling.
    /// </summary>
    public DiagnosticDTO GetDiagnosticsForThisService()
    {
        try
        {
            IEnumerable<RepositoryDTO> repositoryDTOs = GetRepositories(
                new() { Type = RepositoryFetchOptions.FetchType.Any }
            );
            IEnumerable<RepositoryUserMapDTO> repositoryUserMapDTOs = GetRepositoryUserMaps();

            string jsonString = JsonConvert.SerializeObject(
                new
                {
                    repositories = repositoryDTOs, repositoryUserMaps = repositoryUserMapDTOs
                }
            );

            // ReflectedType of the running method is this service's class, so Name is its class
            // name.
            string name = MethodBase.GetCurrentMethod().ReflectedType.Name;

            return new DiagnosticDTO
            {
                Id = Guid.Empty,
                Name = name,
                Result = jsonString
            };
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting diagnostics. Details: {0}",
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Maps the status of each repository in the id list. The monitor adds checker details only
    /// when they are requested.
    /// </summary>
    public IList<RepositoryStatusDTO> GetRepositoryStatusDetailsFromRepositoryIds(
        List<Guid> repoIds,
        bool includeCheckerDetails = false
    )
    {
        try
        {
            List<RepositoryStatusDTO> repositories = Mapping<Repository, RepositoryStatusDTO>.Map(
                    _repositoryManager.GetRepositoriesInList(repoIds)
                )
                .ToList();

            if (includeCheckerDetails)
            {
                _repositoryMonitor.UpdateCheckerDetails(repositories);
            }

            return repositories;
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting status details for a set of repositories. Details: {0}",
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    /// <summary>
    /// Builds query suggestions from a variable namespace. It uses the repository's namespace if
    /// given, else the configuration's, else the project's, else the application namespace. An id
    /// that IsEmpty reports as empty counts as absent.
    /// </summary>
    public IList<Suggestion> GetQuerySuggestions(
        Guid? repositoryId,
        Guid? configurationId,
        Guid? projectId,
        string query
    )
    {
        try
        {
            VariableNamespace variableNamespace = null;
            // The chain is else-if. Example: with a non-empty repositoryId, a null namespace from
            // the manager falls back to the application namespace, and the configuration and
            // project ids are never consulted.
            if (repositoryId.HasValue && !repositoryId.Value.IsEmpty())
            {
                variableNamespace
                    = _repositoryManager.GetRepositoryVariableNamespace(repositoryId.Value);
            }
            else if (configurationId.HasValue && !configurationId.Value.IsEmpty())
            {
                Configuration configuration
                    = _configurationManager.GetConfigurationById(configurationId.Value, false, false);
                if (configuration != null)
                {
                    variableNamespace = configuration.VariableNamespace;
                }
            }
            else if (projectId.HasValue
                     && !projectId.Value.IsEmpty()
                     && _projectManager.TryGetProjectById(projectId.Value, out Project project))
            {
                variableNamespace = project.Variables;
            }

            variableNamespace ??= _variableNamespaceManager.GetApplicationNamespace();

            // The namespace is turned into a descriptor tree. Together with a root descriptor it
            // drives the expansion engine that produces suggestions for the query text.
            INamespaceDescriptor descriptor = NamespaceDescriptor.NewFromNamespace(variableNamespace, true);
            RootDescriptor rootDescriptor = new(0, string.Empty, string.Empty);
            QueryExpansionEngine queryExpansionEngine = new(descriptor, rootDescriptor);
            return queryExpansionEngine.GetQuerySuggestions(query);
        }
        catch (Exception x)
        {
            if (x is not ContinuaExpectedException)
            {
                _log.Error(
                    "Repository Service",
                    "An error occurred while getting repository query suggestions starting with '{0}'. Details: {1}",
                    query,
                    x.ToDetailedString()
                );
            }

            throw x.AsFault();
        }
    }

    #endregion Public Methods
}
