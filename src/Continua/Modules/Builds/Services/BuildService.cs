/*
 * Server-side entry points for build operations: the queue-options dialog data, starting,
 * re-queuing and stopping builds, stage promotion and stage re-queue, tags, pins, deletion, quiet
 * periods, build comments and prompted variables. Most public methods follow one pattern: load the
 * entity through a manager, check permissions with _authorizationManager where required, delegate
 * the real work to a manager, controller or queue, and map the result to a DTO. Their catch blocks
 * log any error that is not a ContinuaExpectedException and rethrow it through AsFault. Request
 * work uses the ServiceBase _session, which supplies the database, current user and principal.
 * Deletion cleanup and stage re-queue finish on background threads, each in its own system session
 * from _sessionFactory, and the queue-dialog tab sequence is held in a process-wide MemoryCache
 * entry.
 */
using Continua.Modules.Builds.Common.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Continua.Common;
using Continua.Comments;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.Membership;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.UnitTests;
using Continua.Properties;
using Continua.Services;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Shared;

namespace Continua.Modules.Builds.Services
{
	/// <summary>
	/// A thin façade over the build, configuration, changeset and repository managers. It holds no
	/// per-call state of its own beyond the injected collaborators and one static cache entry for
	/// the tab sequence.
	/// </summary>
	internal class BuildService : ServiceBase, IBuildService
	{
		/// <summary>
		/// Used only to open separate system sessions for work that runs on background threads in
		/// DeleteBuild and RequeueStage, so that work does not use the request's _session.
		/// </summary>
		private readonly ISessionFactory _sessionFactory;
		private readonly IConfigurationManager _configurationManager;
		private readonly IBuildManager _buildManager;
		private readonly IChangesetManager _changesetManager;
		private readonly ILogger _log;
		private readonly IBuildController _buildController;
		private readonly IBuildQueue _buildQueue;
		private readonly IServerPropertyManager _serverPropertyManager;
		private readonly IRepositoryManager _repositoryManager;

		/// <summary>
		/// The session and authorization manager are passed to ServiceBase, which exposes them as
		/// _session and _authorizationManager. All other dependencies are stored as-is.
		/// </summary>
		public BuildService(ISession session, ISessionFactory sessionFactory, IAuthorizationManager authorizationManager, IConfigurationManager configurationManager, IBuildManager buildManager, IChangesetManager changesetManager, ILogger log, IBuildController buildController, IBuildQueue buildQueue, IServerPropertyManager serverPropertyManager, IRepositoryManager repositoryManager) : base(session, authorizationManager)
		{
			_sessionFactory = sessionFactory;
			_configurationManager = configurationManager;
			_buildManager = buildManager;
			_changesetManager = changesetManager;
			_log = log;
			_buildController = buildController;
			_buildQueue = buildQueue;
			_serverPropertyManager = serverPropertyManager;
			_repositoryManager = repositoryManager;
		}

		/// <summary>
		/// Gathers everything the queue-build dialog needs for one configuration found by project
		/// and name: its mapped DTO, the change-association defaults, expanded start variables,
		/// whether queue conditions exist, per-repository branch and tag data, and the tab layout.
		/// The order matters: namespaces are ensured and saved before variables are expanded.
		/// </summary>
		public QueueConfigurationDetailsDTO GetQueueConfigurationDetailsByName(Guid projectId, string configurationName, Guid? selectedRepositoryId, string selectedRevision)
		{
			try
			{
				var result = new QueueConfigurationDetailsDTO();

				// load configuration
				var configuration = _configurationManager.GetConfigurationByName(projectId, configurationName);

				// Needed to ensure Variables have a namespace before calling ExpandVariablesForBuildStart, otherwise we will not be cached.
				configuration.VariableNamespace.EnsureVariablesHaveNamespace();

				// Persists whatever EnsureVariablesHaveNamespace changed. When nothing is dirty,
				// no save is made, so an already-prepared configuration costs only a read.
				if (_session.Database.IsDirty())
				{
					_session.Database.SaveChanges();
				}

				// Map to dto 
				var configurationDto = Mapping<Configuration, SecurableEntityWithProjectDTO>.Map(configuration, UpdatePermissions);

				result.Configuration = configurationDto;
				result.DefaultChangesetAssociation = configuration.DefaultChangesetAssociation;
				result.DefaultForceRepositoryCheck = configuration.DefaultForceRepositoryCheck;
				result.DefaultAccumulateChanges = configuration.DefaultAccumulateChanges;
				// Expansion runs only after the save above, so it works on variables that have a
				// namespace.
				result.ExpandedVariables = _buildManager.ExpandVariablesForBuildStart(configuration);
				// True only when at least one condition is enabled, uses Queue behaviour and is of
				// Expression type. A disabled expression condition, or an enabled condition of
				// another type, leaves this false.
				result.HasQueueConditions = configuration.Conditions.Any(c => c.Enabled && c.Behaviour == ConfigurationConditionBehaviour.Queue && c.Type == ConfigurationQueueConditionType.Expression);
				// The selected repository and revision are passed on so branch matching can
				// preselect default branches in the other repositories.
				result.RepositoryBranchesAndTags = GetDvcsRepositoryBranchesAndTagsForConfiguration(configuration, selectedRepositoryId, selectedRevision);
				result.TabSequence = GetQueueOptionsTabSequence(configuration.Id);
				return result;
			}
			catch (Exception ex)
			{
				// Expected exceptions are rethrown without logging. Any other exception is logged
				// with its detailed string first. Either way AsFault converts it before it leaves
				// the service; the catch blocks below follow the same rule.
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while getting queue configuration details for configuration with name '{0}' of project with id {1}. Details: {2}", configurationName, projectId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Returns the prompted variables of a build, valued from the build's workspace namespace.
		/// If configurationDto is given, its variable list decides which names are looked up;
		/// otherwise the configuration's own variables are used.
		/// </summary>
		public IList<ConfigurationVariableDTO> GetVariablesForBuild(int buildId, ConfigurationDTO configurationDto = null)
		{
			try
			{
				var list = new List<ConfigurationVariableDTO>();

				// Get variable namespace
				var build = _buildManager.GetBuildById(buildId);

				// A build without a workspace, or a workspace with no variables, yields an empty
				// list rather than an error.
				if (build.Workspace == null)
					return list;

				var initialStageVariableNamespace = build.Workspace.GetVariables();
				if (initialStageVariableNamespace == null)
					return list;

				var configuration = build.Configuration;

				// Get disabled start variables
				List<NamedEntityDTO> configVariableIdNamePairs;

				// With no DTO, id/name pairs come from the stored configuration. With a DTO, its
				// Variables supply the pairs, so a caller can pass an edited variable list.
				if (configurationDto == null)
				{
					configVariableIdNamePairs = new List<NamedEntityDTO>();
					foreach (var variable in configuration.VariableNamespace.Variables)
					{
						configVariableIdNamePairs.Add(new NamedEntityDTO(variable.Id, variable.Name));
					}
				}
				else
					configVariableIdNamePairs = configurationDto.Variables.Select(v => new NamedEntityDTO(v.Id, v.Name)).ToList();

				// Prompt settings come from the build's configuration, while values are resolved
				// from the workspace namespace.
				return GetPromptedConfigurationVariables(initialStageVariableNamespace, configuration, configVariableIdNamePairs);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while getting a list of variables for build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Same result shape as GetVariablesForBuild, but the values come from the namespace the
		/// build manager reports as initial for the stage. A null namespace gives an empty list.
		/// </summary>
		public IList<ConfigurationVariableDTO> GetInitialVariablesForStage(Guid stageId)
		{
			try
			{
				var stage = _buildManager.GetStageById(stageId);

				var initialStageVariableNamespace = _buildManager.GetInitialVariableNamespaceForStage(stage);
				if (initialStageVariableNamespace == null)
					return new List<ConfigurationVariableDTO>();

				var configuration = stage.Build.Configuration;

				// Get disabled start variables
				var configVariableIdNamePairs = new List<NamedEntityDTO>();
				foreach (var variable in configuration.VariableNamespace.Variables)
				{
					configVariableIdNamePairs.Add(new NamedEntityDTO(variable.Id, variable.Name));
				}

				return GetPromptedConfigurationVariables(initialStageVariableNamespace, configuration, configVariableIdNamePairs);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while getting a list of initial variables for stage with id {0}. Details: {1}", stageId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// For each id/name pair, in input order, produces a DTO only when the configuration has a
		/// prompt for that variable id and the namespace resolves the variable by name. The value,
		/// mask and type come from the resolved variable; prompt type, options, order, required and
		/// read-only flags come from the prompt.
		/// </summary>
		private static List<ConfigurationVariableDTO> GetPromptedConfigurationVariables(VariableNamespace initialStageVariableNamespace, Configuration configuration, List<NamedEntityDTO> configVariableIdNamePairs)
		{
			var result = new List<ConfigurationVariableDTO>();

			// Get and resolve prompted variables
			foreach (var configVar in configVariableIdNamePairs)
			{
				// Matched by variable id, not name. If several prompts share an id, only the first
				// is used. A variable without a prompt is skipped.
				var prompt = configuration.VariablePrompts.FirstOrDefault(x => x.Variable.Id == configVar.Id);

				if (prompt == null)
					continue;

				try
				{
					// Resolution is by name against the supplied namespace. A null result or a
					// VariableNotFoundException both skip this variable, and the loop continues
					// with the rest.
					var variable = initialStageVariableNamespace.Resolve(configVar.Name);

					if (variable == null)
						continue;

					var dto = new ConfigurationVariableDTO(variable.Name, variable.Description, variable.Value, variable.ElementType,
						variable.ExpandExpressions, variable.OverridesParent, prompt.PromptType, prompt.OptionListValues, prompt.OptionListLabels,
						variable.MaskValue, prompt.DisplayOrder, prompt.Required, prompt.ExpandExpressionsInOptions, prompt.ReadOnly, prompt.ReadOnlyOnPromotion);

					// Each validation expression of the prompt is copied with its id, message,
					// expression and operator, so the client can validate input before queuing.
					foreach (var validationExpression in prompt.ValidationExpressions)
					{
						dto.ValidationExpressions.Add(new VariablePromptValidationExpressionDTO(validationExpression.Id, validationExpression.Message, validationExpression.Expression, validationExpression.Operator));
					}

					result.Add(dto);
				}
				catch (VariableNotFoundException)
				{
					// ignore variables than cannot be resolved
				}
			}
			return result;
		}

		/// <summary>
		/// Maps the configuration of a build to a DTO. When the build is not found, a null
		/// configuration is passed to the mapper.
		/// </summary>
		public ConfigurationDTO GetConfigurationByBuildId(int buildId)
		{
			try
			{ 
				// Get configuration
				var build = _buildManager.GetBuildById(buildId);

				var configuration = build?.Configuration;

				if (build != null)
				{ 
					var config = build.Configuration?.Latest;
				}

				var dto = Mapping<Configuration, ConfigurationDTO>.Map(configuration, UpdatePermissions);
				
				//If session is modified and save failed, rollback the transaction.
				if (_session.Database.IsDirty())
				{
					_session.Database.RollbackTransaction();
				}

				return dto;
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while getting configuration for build id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Re-queues an existing build as a new build for the current user. It first rejects a
		/// disabled configuration, then a configuration with re-queuing turned off, each with a
		/// ValidationException naming the build number and configuration.
		/// </summary>
		public BuildDTO ReQueue(int buildId, string clientIpAddress, bool withOptions = false, bool skipQueueConditions = false, bool ignoreMissingRepos = false, BuildPriority priority = BuildPriority.Normal, string comment = null, Dictionary<string, string> variables = null)
		{
			try
			{
				// get build for validation
				var build = _buildManager.GetBuildById(buildId);
				var configuration = build.Configuration;
				
				if(!configuration.Enabled)
					throw new ValidationException($"Cannot re-queue build '{build.BuildNumber}' because the configuration '{configuration.Name}' is disabled");
				
				if(!configuration.EnableRequeueBuildButton)
					throw new ValidationException($"Cannot re-queue build '{build.BuildNumber}' because re-queuing is disabled for the configuration '{configuration.Name}'");
				
				// try to requeue build
				var requeued = _buildManager.CreateNewUsersBuildFromExistingBuild(build, withOptions, skipQueueConditions, ignoreMissingRepos, priority, comment, variables, _session.CurrentUser, clientIpAddress);

				return Mapping<Build, BuildDTO>.Map(requeued);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while re-queuing build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Starts a manual build. The order is: load the configuration, require the Builds.Start
		/// permission, reject a disabled configuration, validate any chosen branches or tags, then
		/// create the build through the build manager and map it.
		/// </summary>
		public BuildDTO Start(Guid configurationId, BuildPriority priority, BuildChangesetAssociationOptions associationOptions, bool forceRepositoryCheck, bool accumulateChanges, bool skipQueueConditions, string comment, IDictionary<string, string> variables, IDictionary<Guid, ChangesetIdentifier> repoChangesetIdentifiers, string clientIpAddress)
		{
			try
			{
				var configuration = _configurationManager.GetConfigurationById(configurationId);

				_authorizationManager.EnsureHasAllPermissions(configuration, "Builds.Start");

				if (!configuration.Enabled)
					throw new ValidationException("The configuration '" + configuration.Name + "' is disabled");

				// Validation runs only when identifiers were supplied. A null or empty dictionary
				// skips it and the build uses its default changesets.
				if (repoChangesetIdentifiers != null && repoChangesetIdentifiers.Count > 0)
				{
					_changesetManager.ValidateRepositoryBranchesAndTags(repoChangesetIdentifiers);
				}

				var build = _buildManager.CreateNewUsersBuild(configuration, _session.CurrentUser, priority, variables, associationOptions, repoChangesetIdentifiers, comment, forceRepositoryCheck, accumulateChanges, skipQueueConditions, clientIpAddress);

				return Mapping<Build, BuildDTO>.Map(build);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while starting a new manually started build for configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Stops a build after checking the Builds.Stop permission. A build waiting for stage
		/// promotion is ended as a promotion cancellation with a "completed" message; every other
		/// state is recorded as stopped by the user. A missing user name is logged as "Unknown".
		/// </summary>
		public BuildDTO Stop(int buildId)
		{
			try
			{
				var build = _buildManager.GetBuildById(buildId);

				_authorizationManager.EnsureHasAllPermissions(build.Configuration, "Builds.Stop");

				if (build.State == BuildState.StagePendingPromotion)
				{
					_buildController.StopBuild(buildId, StoppedBy.StagePromotionCancellation, false, "Build completed by user '{0}' - promotion cancelled", _session.Principal.UserName ?? "Unknown");
				}
				else
				{
					_buildController.StopBuild(buildId, StoppedBy.User, false, "Build stopped by user '{0}'", _session.Principal.UserName ?? "Unknown");
				}

				return Mapping<Build, BuildDTO>.Map(build);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while stopping build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Stops the builds of a configuration that match the chosen action and returns how many
		/// stop calls succeeded. A build whose stop throws is logged and not counted, and the rest
		/// are still attempted.
		/// </summary>
		public int StopAllBuildsForConfiguration(Guid configurationId, StopAllBuildsActions stopBuildAction, int numberOfBuildsToKeep = 0)
		{
			_log.Debug("ConfigurationService.StopAllBuildsForConfiguration", "Starting StopAllBuildsForConfiguration on configuration id: {0}", configurationId);
			var stoppedCount = 0;
			try
			{
				var configuration = _configurationManager.GetConfigurationById(configurationId);

				_authorizationManager.EnsureHasAllPermissions(configuration, "Builds.Stop");

				IEnumerable<Build> buildsToStop = Enumerable.Empty<Build>();

				// Summary states shared by the StopAll and StopQueuedQueuingAndRunning cases.
				var queuedQueuingRunningBuildStates = new[] { BuildSummaryState.Queued, BuildSummaryState.Queuing, BuildSummaryState.Running };

				// Any action not listed leaves the empty sequence, so nothing is stopped and 0 is
				// returned.
				switch (stopBuildAction)
				{
					case StopAllBuildsActions.StopAll:
						buildsToStop = _buildManager.GetBuildsForConfigurationBySummaryState(configuration, queuedQueuingRunningBuildStates);
						// Builds pending promotion are appended to the queued, queuing and running
						// set, and the combined list is made distinct by Id so a build found by
						// both queries is stopped once.
						buildsToStop = buildsToStop.Concat(_buildManager.GetBuildsForConfigurationByStates(configuration, BuildState.StagePendingPromotion)).DistinctCI(x => x.Id);
						break;
					case StopAllBuildsActions.StopOnlyPendingPromotion:
						buildsToStop = _buildManager.GetBuildsForConfigurationByStates(configuration, BuildState.StagePendingPromotion);
						break;
					case StopAllBuildsActions.StopQueuedQueuingAndRunning:
						buildsToStop = _buildManager.GetBuildsForConfigurationBySummaryState(configuration, queuedQueuingRunningBuildStates);
						break;
				}

				// have to do .ToList() or will cause collection changed issue as the collections are dynamic queries with builds getting updated with each stop.
				foreach (var build in buildsToStop.OrderByDescending(x => x.IsFinished ? x.Finished : x.Started).Skip(numberOfBuildsToKeep).ToList())
				{
					_log.Debug("ConfigurationService.StopAllBuildsForConfiguration", "Stopping build '{0}' as part of stopping all builds for this configuration", build.Id);
					try
					{
						// Each build gets the same stop reason rule as Stop: a promotion
						// cancellation for builds pending promotion, otherwise a user stop.
						_buildController.StopBuild(build.Id, build.State == BuildState.StagePendingPromotion ? StoppedBy.StagePromotionCancellation : StoppedBy.User, false, "Build stopped by User:'{0}' after stopping all builds for this configuration.", _session.Principal.UserName ?? "Unknown");
						stoppedCount++;
					}
					catch (Exception e)
					{
						_log.Error("ConfigurationService.StopAllBuildsForConfiguration", " Error occurred while attempting to stop build:'{0}' error:{1}, stack trace:{2}", build.Id, e.Message, e.StackTrace);
					}
				}

				return stoppedCount;
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while stopping all builds for configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
				throw ex.AsFault();
			}
			finally 
			{
				// Runs on success and on failure, so the finish of each attempt is always logged.
				_log.Debug("ConfigurationService.StopAllBuildsForConfiguration", "Finished StopAllBuildsForConfiguration on configuration id: {0}", configurationId);
			}
		}

		/// <summary>
		/// Promotes a stage waiting for promotion back into the queue, after checking the
		/// Builds.PromoteStage permission. A stage in any other state is left unchanged, and the
		/// build DTO is still returned without an error.
		/// </summary>
		public BuildDTO PromoteStage(Guid stageId, Dictionary<string, string> variables)
		{
			try
			{
				// get build for validation
				var stage = _buildManager.GetStageById(stageId);

				_authorizationManager.EnsureHasAllPermissions(stage.Build.Configuration, "Builds.PromoteStage");

				if (stage.State == BuildState.StagePendingPromotion)
				{
					// Reset the finish time so that when the stage continues,
					// the status message will be correct
					stage.Finished = null;
					// The build's finish time is also cleared, and LastContinued records when it
					// was resumed.
					stage.Build.Finished = null;
					stage.Build.LastContinued = DateTime.UtcNow;

					// If variables were passed in, validate that they exist on the build
					_buildManager.ValidateVariables(stage.Build.Id, variables);

					// move to queue for current stage
					_buildManager.UpdateStageStatus(stage, BuildState.StageQueuedAfterPromotion, false);
					// The stage and then the build are moved to StageQueuedAfterPromotion before
					// the build is queued, so both are in the queued state when the queue receives
					// it with the promotion variables.
					_buildManager.UpdateStatus(stage.Build, BuildState.StageQueuedAfterPromotion, "Queuing stage '{0}' after promotion", stage.Name);
					_buildQueue.QueueBuild(stage.Build.Id, variables);
				}

				return Mapping<Build, BuildDTO>.Map(stage.Build);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while promoting stage with id {0}. Details: {1}", stageId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Applies user tags through the build manager and returns the names of the tags it
		/// reports. appendTags is passed through unchanged.
		/// </summary>
		public string[] TagBuild(int buildId, string[] tags, bool appendTags)
		{
			try
			{
				return _buildManager.TagBuild(buildId, tags, appendTags, BuildTagType.User).Select(x => x.Name).ToArray();
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while tagging build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		public void PinBuild(int buildId, string pinComment)
		{
			try
			{
				// Up to 256 characters are accepted. For example, a 257-character comment is
				// rejected with a ValidationException before the pin is set.
				if (pinComment.Length > 256)
					throw new ValidationException($"Pin comment is {pinComment.Length} characters long, maximum length is {256}");

				_buildManager.SetBuildPin(buildId, true, pinComment);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while pinning build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Clears the pin and stores an empty comment in place of the pin text.
		/// </summary>
		public void UnpinBuild(int buildId)
		{
			try
			{
				_buildManager.SetBuildPin(buildId, false, string.Empty);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while un-pinning build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Discards a finished build and returns its configuration DTO together with whether the
		/// build number counter was decremented. The steps are: check the Builds.Delete permission,
		/// refresh the build, require that it has finished, mark it PendingDelete, optionally
		/// decrement the counter, then start cleanup in the background.
		/// </summary>
		public (EntityWithProjectDTO, bool) DeleteBuild(int buildId, bool decrementVersionCounter)
		{
			try
			{
				// A missing principal or user name is recorded as "Unknown" in the status message.
				var userName = _session.Principal?.UserName ?? "Unknown";

				// get build for validation
				var build = _buildManager.GetBuildById(buildId);

				_authorizationManager.EnsureHasAllPermissions(build.Configuration, "Builds.Delete");

				// refresh cache to cover the case the build gets stopped full complete and thus latest/prev latest refs set while user attempts to delete the build.
				_buildManager.Refresh(build);

				// build needs to be completed, otherwise we cannot delete it.
				if (!build.IsFinished)
					throw new ValidationException("Build must have finished running before it can be deleted");

				// update the build state after validation
				_buildManager.UpdateStatus(build, BuildState.PendingDelete, $"Build discarded by user '{userName}' and awaiting deletion");

				// Stays false unless a decrement was requested and the configuration manager
				// reports that it took place.
				bool versionCounterWasDecreased = false;
				if (decrementVersionCounter)
				{
					versionCounterWasDecreased = _configurationManager.DecrementBuildNumber(build.Configuration.Id, build.Configuration.Project.Id, build.BuildNumber);
				}

				// The cleanup is not awaited; the method returns as soon as it is scheduled. It
				// runs on the thread pool in its own system session, so it does not touch this
				// request's _session, and any failure is seen only through the logging
				// continuation.
				Task.Run(() =>
				{
					using (var session = _sessionFactory.CreateSessionAsSystem())
					{
						var policyManager = session.Resolve<IBuildExpirationPolicyManager>();
						policyManager.CleanupBuild(buildId);
					}
				}).ContinueWith(task =>
				{
					// The continuation runs however the task ends, but it logs only when the
					// cleanup faulted.
					if (task.IsFaulted || task.Exception != null)
						_log.Error("Build Queue", "An error while cleaning up deleted build with id {0}: {1}", buildId, task.Exception?.ToDetailedString() ?? "Task is faulted.");
				});

				// return project for deleted build so client can refresh its cache   
				return (Mapping<Configuration, EntityWithProjectDTO>.Map(build.Configuration), versionCounterWasDecreased);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while deleting build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Ends a build's quiet period after checking the Builds.Start permission. The queue is
		/// told first; the stored fields are cleared and saved only if either one was set.
		/// </summary>
		public void EndQuietPeriod(int buildId)
		{
			try
			{
				var build = _buildManager.GetBuildById(buildId);

				// make sure the build can be started
				_authorizationManager.EnsureHasAllPermissions(build.Configuration, "Builds.Start");

				_buildQueue.EndQuietPeriod(buildId);
				// For example, a build with a null expiry and a length of 0 is not saved again.
				if (build.QuietPeriodExpiry != null || build.QuietPeriodLength != 0)
				{
					build.QuietPeriodExpiry = null;
					build.QuietPeriodLength = 0;
					_log.Debug("Build Queue", "Ending quiet period for build with Id '{0}'.", build.Id);
					_buildManager.SaveAndRefreshBuildCache(build);
				}
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while ending quiet period for build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Checks the Builds.SkipConditions permission and then asks the queue to bypass the
		/// build's queue conditions.
		/// </summary>
		public void SkipQueueConditions(int buildId)
		{
			try
			{
				var build = _buildManager.GetBuildById(buildId);

				// make sure the build can be started
				_authorizationManager.EnsureHasAllPermissions(build.Configuration, "Builds.SkipConditions");

				_buildQueue.SkipQueueConditions(buildId);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while skipping queue conditions for build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		public BuildDTO GetBuildById(int id)
		{
			try
			{
				var build = _buildManager.GetBuildById(id);
				return Mapping<Build, BuildDTO>.Map(build);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while getting build with id {0}. Details: {1}", id, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		public IList<IssueDTO> GetIssuesForBuild(int buildId)
		{
			try
			{
				return _configurationManager.GetIssuesForBuild(buildId);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while getting a list of issues for build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Adds a comment by the current user and returns its DTO, with CommentCount set to the
		/// count after the addition. It returns null when the build is not found or the message is
		/// blank.
		/// </summary>
		public CommentDTO AddBuildComment(int buildId, string message)
		{
			try
			{
				var build = _buildManager.GetBuildById(buildId);

				CommentDTO result = null;
				if (build != null && !string.IsNullOrWhiteSpace(message))
				{
					message = message.Trim();
					// The limit applies after trimming. For example, a message of 10300 characters
					// is logged as a warning and cut to 10240.
					if (message.Length > 10240)
					{
						_log.Warning("Build Manager", "Build comment is longer than maximum of {0} characters and will be truncated.", 10240);
						message = message.Truncate(10240);
					}

					var comment = new Comment(_session.CurrentUser, message);
					build.Comments.Add(comment);
					// The comment is saved before mapping, so the returned DTO reflects the saved
					// comment.
					_session.Database.SaveChanges();
					result = Mapping<Comment, CommentDTO>.Map(comment);
					result.CommentCount = build.Comments.Count;
				}

				return result;
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while adding build comment '{0}' to build with id {1}. Details: {2}", message, buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Edits a comment identified by its Hash. An empty DTO is returned when the build is
		/// missing. When the hash matches nothing or the message is blank, the DTO carries only
		/// CommentCount.
		/// </summary>
		public CommentDTO UpdateBuildComment(int buildId, string commentId, string message)
		{
			try
			{
				var build = _buildManager.GetBuildById(buildId);

				var result = new CommentDTO();
				if (build == null)
				{
					return result;
				}

				// Comments are looked up by Hash, not by a numeric id, so commentId must be the
				// hash string.
				var buildComment = build.Comments.FirstOrDefault(x => x.Hash == commentId);
				if (buildComment != null && !string.IsNullOrWhiteSpace(message))
				{
					// Only configuration administrators may edit other users' comments. For anyone
					// else this throws a SecurityException, and the error is rethrown through
					// AsFault.
					if (!_authorizationManager.HasAllPermissions(build.Configuration, "Configurations.Administrator") && _session.CurrentUser != buildComment.User)
					{
						throw new SecurityException("Only configuration administrators can edit comments made by other users");
					}

					// Trim and replace \r\n with \n in debugging message to avoid unchanged comment update
					message = message.Trim().Replace("\r\n", "\n");
					// The length check runs after trimming and line-ending normalisation, so 10240
					// is measured on the normalised text.
					if (message.Length > 10240)
					{
						_log.Warning("Build Service", "Build comment is longer than maximum of {0} characters and will be truncated.", 10240);
						message = message.Truncate(10240);
					}

					//On the server, save comment
					if (buildComment.Message != message)
					{
						// Reached only when the text really changed, so an unchanged edit keeps
						// the previous LastEditedDate and LastEditedBy and makes no save.
						buildComment.Message = message;
						buildComment.LastEditedDate = DateTime.UtcNow;
						buildComment.LastEditedBy = _session.CurrentUser;
						_session.Database.SaveChanges();
					}

					result = Mapping<Comment, CommentDTO>.Map(buildComment);
				}
				// Set even when no edit happened, so the client can refresh its count.
				result.CommentCount = build.Comments.Count;
				return result;
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while updating a build comment with id {0} to '{1}' build with id {2}. Details: {3}", commentId, message, buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Removes a comment found by hash. It returns false when the build or the comment is not
		/// found, and true once the comment is removed and saved.
		/// </summary>
		public bool DeleteBuildComment(int buildId, string hash)
		{
			try
			{
				var build = _buildManager.GetBuildById(buildId);

				if (build == null)
				{
					return false;
				}

				var comment = build.Comments.FirstOrDefault(x => x.Hash == hash);
				if (comment == null)
				{
					return false;
				}

				// The same rule as editing: non-administrators may delete only their own comments.
				if (!_authorizationManager.HasAllPermissions(build.Configuration, "Configurations.Administrator") && _session.CurrentUser != comment.User)
				{
					throw new SecurityException("Only configuration administrators can delete comments made by other users");
				}

				build.Comments.Remove(comment);
				_session.Database.SaveChanges();

				return true;
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while deleting a build comment from build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Builds one DTO per enabled, non-archived repository of the configuration, holding its
		/// default branch, branch drop-down state, tag count and latest tag, latest revision, and,
		/// for the selected repository, the chosen changeset. A second pass then rewrites other
		/// repositories' default branches from the branch mappings or by branch-name matching.
		/// </summary>
		private IList<RepositoryBranchesAndTagsDTO> GetDvcsRepositoryBranchesAndTagsForConfiguration(Configuration configuration, Guid? selectedRepositoryId, string selectedRevision)
		{
			try
			{
				var result = new List<RepositoryBranchesAndTagsDTO>();

				// Keyed by repository id so the second pass can go from a DTO back to its
				// repository entity.
				var repos = configuration.Repositories.OrderBy(r => r.Name).ToDictionary(r => r.Id, r => r);
				
				// Get default branches
				var defaultBranches = configuration.DefaultRepositoryBranches.GroupBy(p => p.RepositoryId).ToDictionary(g => g.Key, g => g.First());
 
				// Filled only when the selected repository's changeset has a branch. It maps other
				// repository ids to mapped branch paths. While it stays null, the second pass is
				// skipped.
				Dictionary<Guid, string> selectedDefaultBranchesFromOtherRepos = null;
				// Branch path of the selected changeset, set only when auto-matching is on for the
				// selected repository. It is the fallback used for repositories that have no
				// explicit mapping.
				string doBranchMatching = null;
 
				foreach (var repository in repos.Values)
				{
					// Disabled or archived repositories get no DTO at all, so the second pass
					// never sees them.
					if (!repository.Enabled || repository.Archived)
						continue;

					var repositoryId = repository.Id;
 
					// Check if repo has default branch, use the first one we find
					// a) take configured value, or if blank
					// b) take repo value, or if blank
					// c) try for main branch
					string defaultBranch = null;
					var autoMatchBranches = false;
					// Configuration-level defaults for this repository are checked first. If
					// several exist, the first per repository was kept above.
					if (defaultBranches != null && defaultBranches.TryGetValue(repositoryId, out var route))
					{
						// Defaults exists for repo, if config expression has a value, try it
						if (!string.IsNullOrWhiteSpace(route.DefaultBranchExpression))
						{
							var defaultBranchExpression = route.DefaultBranchExpression;
							string error;
							(defaultBranch, error) = _buildManager.ExpandConfigurationBranchExpression(configuration.VariableNamespace, defaultBranchExpression);
							// An expression that evaluates to blank is only logged as a warning;
							// the lookup then falls through to the configured branch path.
							if (string.IsNullOrWhiteSpace(defaultBranch))
							{
								var reason = string.IsNullOrWhiteSpace(error) ? "Expression evaluates as an empty string" : error;
								_log.Warning("Build Service", $"Invalid default branch path expression for repository '{repository.Name}' on configuration '{configuration.Name}' when getting list of branches : {reason}");
							}
						}

						// if still empty then check if a path or tag is set on the configuration
						if (string.IsNullOrWhiteSpace(defaultBranch))
						{
							// The configured branch path is used when the expression is absent or
							// evaluated to blank.
							defaultBranch = route.DefaultBranch?.Path;
						}

						// Auto-matching is read only from the configuration route, so a repository
						// with no route never enables branch matching.
						autoMatchBranches = route.AutoMatchBranchesToTriggeringBranch;
					}

					// if still empty, check if there is default repo setting
					if (string.IsNullOrWhiteSpace(defaultBranch))
					{
						// Last fallback: the repository's own default branch path.
						defaultBranch = repository.DefaultBranchPath;
					}

					// 0 is no branches, 1 is a default branch and more than one is more than 1 branch.
					var repoBranchDropDownState = 0;
					var branchAwarePlugIn = repository.PlugIn as BranchAwareVersionControlPlugIn;
					if (branchAwarePlugIn != null)
					{
						// A single-branch monitor fixes the state at 1, so only the default branch
						// is offered.
						if (branchAwarePlugIn.BranchMonitorType == BranchMonitorType.SingleBranch)
						{
							repoBranchDropDownState = 1; //Default Branch Only - meaning don't list other branches to be monitored. This also means manual starts only build the default branch.
						}
						else if (!branchAwarePlugIn.IgnoreBranches)
						{
							// Otherwise the state is the branch count the repository manager
							// returns, given the default branch, the hide-inactive flag and the
							// maximum branch age. When branches are ignored, the state stays 0.
							repoBranchDropDownState = _repositoryManager.GetBranchCountForRepository(repository, branchAwarePlugIn.DefaultBranch, branchAwarePlugIn.HideInactiveBranches, branchAwarePlugIn.MaximumBranchAgeInDays);
						}
					}

					// This interface forces state 1 whatever count was computed above.
					if (repository.PlugIn is ISingleBranchRepositoryPlugIn)
						repoBranchDropDownState = 1;

					// Find tags
					var tagCount = 0;
					string mostRecentTag = null;
					// Tags are read only for tag-aware plug-ins that don't ignore tags. Otherwise
					// the count stays 0 and the latest tag null.
					if (repository.PlugIn is ITagAwareRepositoryPlugIn tagAwarePlugIn && !tagAwarePlugIn.IgnoreTags)
					{
						var allTags = _changesetManager.GetTagsFromChangesetsFor(repositoryId);
						// The last entry of the returned list is taken as the most recent tag.
						mostRecentTag = allTags.LastOrDefault();
						tagCount = allTags.Count;

						// A repository with no branch list but with tags still gets a drop-down.
						// For example, a state of 0 with three tags becomes 1.
						if (tagCount > 0 && repoBranchDropDownState < 1)
							repoBranchDropDownState = 1;
					}

					var (latestRevision, latestRevisionComment) = _changesetManager.GetLatestRevisionAndComment(repositoryId);

					// Handle branch matching setup
					Changeset selectedChangeset = null;
					// Only the repository the user selected, with a non-blank revision, gets a
					// selected changeset. The revision is looked up with that repository's default
					// branch.
					if (selectedRepositoryId != null && selectedRepositoryId.Value == repositoryId && !string.IsNullOrWhiteSpace(selectedRevision))
					{
						// look up changeset for revision
						selectedChangeset = _changesetManager.GetRevisionChangeset(repositoryId, selectedRevision, defaultBranch);
						if (branchAwarePlugIn != null) // branch matching is only supported on branch aware vcs plugins.
						{
							// Determine which other repositories need to have default branches set
							if (selectedChangeset?.Branch != null)
							{
								// find links where the triggering branch has this repo's id and path and build a dictionary based on the other repo's.
								selectedDefaultBranchesFromOtherRepos = configuration.RepositoryBranchMappings
									.Where(x => x.TriggeringRepositoryBranch != null
												&& x.TriggeringRepositoryBranch.Repository != null
												&& x.TriggeringRepositoryBranch.Repository.Id == repositoryId
												&& x.TriggeringRepositoryBranch.Path.Equals(selectedChangeset.Branch.Path, StringComparison.OrdinalIgnoreCase))
									.ToDictionary(x => x.OtherRepositoryBranch.Repository.Id, x => x.OtherRepositoryBranch.Path);

								// If branches are auto matched, set the doBranchMatching variable
								if (autoMatchBranches)
									doBranchMatching = selectedChangeset.Branch.Path;
							}
						}
					}

					// A null default branch is sent as an empty string. Revision comments pass
					// through RemoveHtmlXss before reaching the client.
					result.Add(new RepositoryBranchesAndTagsDTO(Mapping<Repository, EntityDTO>.Map(repository), 
						defaultBranch ?? string.Empty, 
						repoBranchDropDownState, 
						mostRecentTag, 
						latestRevision, 
						latestRevisionComment?.RemoveHtmlXss(),
						selectedChangeset?.VCSRevision,
						selectedChangeset?.Comment?.RemoveHtmlXss(), 
						tagCount));
				}

				// Update any other repo dtos
				if (selectedDefaultBranchesFromOtherRepos != null)
				{
					// Second pass over the DTOs built above. The selected repository keeps its own
					// default branch.
					foreach (var repositoryDto in result)
					{
						var repositoryDtoId = repositoryDto.Repository.Id;

						// If this is the selected repository, don't change the default branch;
						if (repositoryDtoId == selectedRepositoryId)
							continue;

						string repoDefaultBranch = null;
						// Entries come from the configuration's branch mappings for the selected
						// branch. An explicit mapping always wins over name matching below.
						if (selectedDefaultBranchesFromOtherRepos.ContainsKey(repositoryDtoId))
						{
							repoDefaultBranch = selectedDefaultBranchesFromOtherRepos[repositoryDtoId];
						}

						if (!string.IsNullOrWhiteSpace(repoDefaultBranch))
						{
							repositoryDto.DefaultBranch = repoDefaultBranch;
						}
						else if (!string.IsNullOrWhiteSpace(doBranchMatching) && repos.ContainsKey(repositoryDtoId))
						{
							// Still not got anything, but another repo does for this same path branch name. 
							// this is a fallback in case the paths are different, as we don't set this for DvcsChangeset objects.

							var repository = repos[repositoryDtoId];
							// Name matching is attempted only for branch-aware plug-ins that don't
							// ignore branches; other repositories keep the default found in the
							// first pass.
							var branchAwarePlugIn = repository.PlugIn as BranchAwareVersionControlPlugIn;
							if (branchAwarePlugIn != null && !branchAwarePlugIn.IgnoreBranches)
							{
								// First look by exact name
								var repoBranch = _repositoryManager.GetRepositoryBranch(repositoryDtoId, doBranchMatching);
								if (repoBranch == null)
								{
									// Fallback - if not found, look by display name - 
									// Assume different repos have different path naming, but might have the same display name.
									// This allows smart branch matching on 'build' label style repos
									repoBranch = _repositoryManager.GetBranchFromDisplayName(repositoryDtoId, doBranchMatching);
								}
								
								// If neither the path nor the display name matches, the repository
								// keeps its first-pass default.
								if (repoBranch != null)
								{
									repositoryDto.DefaultBranch = repoBranch.Path;
								}
							}
						}
					}
				}

				return result;
			}
			catch (Exception ex)
			{
				// The configuration is referenced null-safely in the log message; the exception is
				// then rethrown through AsFault like elsewhere.
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while getting repository branches and tags for configuration with id {0}. Details: {1}", configuration?.Id, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Returns a build's tags in natural order, so numeric parts compare by value. For example,
		/// "build2" sorts before "build10".
		/// </summary>
		public List<BuildTagDTO> GetTagsForBuild(int id)
		{
			try
			{
				var allBuildTags = Mapping<BuildTag, BuildTagDTO>.Map(_buildManager.GetTagsForBuild(id));
				var naturalComparer = new NaturalComparer();
				return allBuildTags.OrderBy(x => x.Name, naturalComparer).ToList();
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while getting tags for build with id {0}. Details: {1}", id, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Loads the configuration, passing false as the manager's second argument, and returns the
		/// build manager's expanded start variables. ignorePromptOptions is passed through.
		/// </summary>
		public IList<ConfigurationVariableDTO> ExpandVariablesForBuildStart(Guid configurationId, bool ignorePromptOptions = false)
		{
			try
			{
				var configuration = _configurationManager.GetConfigurationById(configurationId, false);

				return _buildManager.ExpandVariablesForBuildStart(configuration, ignorePromptOptions);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while expanding variables for build start options dialog for configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Returns, per the build manager, expanded prompt option lists keyed by string, for the
		/// start dialog of the configuration.
		/// </summary>
		public IDictionary<string, List<KeyValuePair<string, string>>> GetExpandedVariablePrompts(Guid configurationId)
		{
			try
			{
				var configuration = _configurationManager.GetConfigurationById(configurationId, false);
				return _buildManager.GetExpandedVariablePrompts(configuration);
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", "An error occurred while expanding variables prompts for build start options dialog for configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Re-queues a finished stage and returns (success, message). Failure tuples are returned
		/// for a stage that has not terminated and for a condition failure from
		/// CreateRequeuedStage. On success, unit test removal and queuing happen on a thread-pool
		/// thread after the method has returned.
		/// </summary>
		public (bool, string) RequeueStage(Guid stageId, int configurationVersion, Dictionary<string, string> variables)
		{
			// Starts as an id-only description so a failure while loading the stage still logs
			// something useful. It is replaced with names once the stage is loaded.
			var stageDescription = $"stage with id {stageId}";
			try
			{
				var stage = _buildManager.GetStageById(stageId);

				_authorizationManager.EnsureHasAllPermissions(stage.Build.Configuration, "Builds.Start");

				stageDescription = $"stage '{stage.Name}' of build '{stage.Build.Version}' for configuration '{stage.Build.Configuration.Project.Name}::{stage.Build.Configuration.Name}'";

				// Only allow requeue if the stage is finished
				if (!stage.State.IsStageTerminated())
					return (false, $"Stage has not completed. Status is: {stage.State.ToString().DeCamelCase().ToLower()}");

				// Variable overrides are validated only when supplied; null skips validation.
				if (variables != null)
					_buildManager.ValidateVariables(stage.Build.Id, variables);

				var conditionResult = _buildManager.CreateRequeuedStage(stage, configurationVersion, variables);

				// A failed condition check is returned to the caller unchanged and nothing is
				// queued.
				if (!conditionResult.Item1)
					return conditionResult;

				// Only the id and stageId are captured, so the background work reloads what it
				// needs in its own system session.
				var stageBuildId = stage.Build.Id;
				// Fire-and-forget: errors inside are only logged through the logger resolved from
				// the system session.
				ThreadPool.QueueUserWorkItem(x =>
				{
					using (var session = _sessionFactory.CreateSessionAsSystem())
					{
						var log = session.Resolve<ILogger>();
						try
						{
							// The two steps have separate try blocks, so a failure while removing
							// old unit tests does not stop the build from being queued.
							session.Resolve<IUnitTestManager>().RemoveUnitTests(stageId, stageBuildId);
						}
						catch (Exception ex)
						{
							log.Error("Build Service", $"An error occurred while removing unit tests from re-queued {stageDescription}. Details: {ex.ToDetailedString()}");
						}

						try
						{
							session.Resolve<IBuildQueue>().QueueBuild(stageBuildId);
						}
						catch (Exception ex)
						{
							log.Error("Build Service", $"An error occurred while queuing build for re-queued {stageDescription}. Details: {ex.ToDetailedString()}");
						}
					}
				});

				return (true, "'" + conditionResult.Item2 + " has been re-queued.");
			}
			catch (Exception ex)
			{
				if (!(ex is ContinuaExpectedException))
					_log.Error("Build Service", $"An error occurred while re-queuing {stageDescription}. Details: {ex.ToDetailedString()}");
				throw ex.AsFault();
			}
		}

		/// <summary>
		/// Serialises the rebuild of the cached tab sequence, so concurrent callers on a cache miss
		/// read server properties only once.
		/// </summary>
		private static readonly object _queueOptionsTabSequenceCacheLock = new object();
		/// <summary>
		/// One key for the whole process, so every configuration and instance shares the same
		/// cached value.
		/// </summary>
		const string _queueOptionsTabSequenceCacheKey = "QueueOptionsTabSequence";

		/// <summary>
		/// Matches "Repositories" and "Variables" separated by a comma, in either order, ignoring
		/// case and spaces around the comma. For example, "General, Variables , Repositories"
		/// becomes "General, Variables+Repositories".
		/// </summary>
		private static readonly Regex _variableAndRepositoriesRegEx = new Regex(@"(Repositories|Variables)\s*,\s*(Repositories|Variables)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// A new policy is built on each access, so the 10-second absolute expiry counts from the
		/// moment of each Set.
		/// </summary>
		private static CacheItemPolicy QueueOptionsTabSequenceCIP => new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(10) };

		/// <summary>
		/// Returns the queue-dialog tab sequence from server properties, using a double-checked
		/// cache. It returns "disable" when tabs are off. Otherwise it returns the TabSequence
		/// value, optionally with the Repositories and Variables tabs combined, or null when no
		/// sequence is set.
		/// </summary>
		public string GetQueueOptionsTabSequence(Guid id)
		{
			var seq = (string)MemoryCache.Default.Get(_queueOptionsTabSequenceCacheKey);

			if (seq != null)
				return seq;

			lock (_queueOptionsTabSequenceCacheLock)
			{
				// Checked again inside the lock because another thread may have filled the cache
				// while this one waited.
				seq = (string)MemoryCache.Default.Get(_queueOptionsTabSequenceCacheKey);

				if (seq != null)
					return seq;

				var prop = _serverPropertyManager.GetProperty("Server.QueueOptionsDialog", "UseTabs", false);
				// A missing property, an unparsable value or false disables tabs. For example,
				// "True" parses as true, while "yes" fails to parse and gives "disable".
				if (prop == null || !bool.TryParse(prop.Value, out var useTabs) || !useTabs)
				{
					seq = "disable";
				}
				else
				{
					prop = _serverPropertyManager.GetProperty("Server.QueueOptionsDialog", "TabSequence", false);
					if (prop != null)
						seq = prop.Value;
					else
						seq = null;

					// Combining is applied only to a non-blank sequence.
					if (!string.IsNullOrWhiteSpace(seq))
					{
						prop = _serverPropertyManager.GetProperty("Server.QueueOptionsDialog", "CombineRepositoryAndVariableTabs", false);
						if (prop != null && bool.TryParse(prop.Value, out var combine) && combine)
						{
							seq = _variableAndRepositoriesRegEx.Replace(seq, "$1+$2");
						}
					}
				}
				// A null sequence is never cached, so the properties are read again on every call
				// until a sequence is configured.
				if (seq != null)
					MemoryCache.Default.Set(_queueOptionsTabSequenceCacheKey, seq, QueueOptionsTabSequenceCIP);
			}

			return seq;
		}
	}
}
