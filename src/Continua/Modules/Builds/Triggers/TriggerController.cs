/*
 * Reacts to source-control and configuration messages and queues builds on behalf of triggers. At
 * startup it subscribes to the message types that trigger plug-ins declare. Consume attaches new
 * changesets to builds that are accumulating changes, then forwards the message to every trigger
 * whose plug-in handles messages. The static entry points QueueBuildForChangeset (runs on a shared
 * task factory limited to 20 concurrent tasks) and QueueBuildNonChangeSet (runs on the caller's
 * thread) both end in DoQueueBuild. DoQueueBuild holds a per-trigger lock and either merges
 * changesets into a matching quiet-period build or creates a new triggered build.
 */
using Continua.API.PlugIns;
using Continua.Common;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Modules.Builds.Variables;
using Continua.Shared;
using Continua.Shared.Application;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;
using Continua.Shared.Utils.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Continua.Modules.Builds.Triggers
{
	/// <summary>
	/// The instance keeps the injected services for message handling. The queueing methods are
	/// static and take their own session factory and logger, so they can run without an instance.
	/// </summary>
	public class TriggerController : IStartableSingleton, IConsumerOf<IMessage>
	{
		/// <summary>
		/// Caps the concurrency of _taskFactory. The same value is also passed to Truncate to
		/// shorten changeset comments in log lines.
		/// </summary>
		private const int _maxTriggerThreads = 20;

		private readonly ISessionFactory _sessionFactory;
		private readonly IMessageBroker _messaging;
		private readonly IServerInfo _serverInfo;
		private readonly ILogger _log;

		/// <summary>
		/// Shared by every instance and created once in the static constructor. QueueBuild uses it,
		/// and it is also handed to each TriggerMessageContext.
		/// </summary>
		private static readonly TaskFactory _taskFactory;
		/// <summary>
		/// Guards only the lookup and creation of per-trigger lock objects. Without it, two threads
		/// could each create a different lock for the same trigger id.
		/// </summary>
		private static readonly object _queueLock = new object();

		/// <summary>
		/// One monitor object per trigger id, used by DoQueueBuild to serialise queueing for that
		/// trigger. This class only ever adds entries.
		/// </summary>
		private static readonly ConcurrentDictionary<Guid, object> _triggerLocks = new ConcurrentDictionary<Guid, object>();

		/// <summary>
		/// Consume acts only when a message's exact runtime type is in this list. Derived types do
		/// not match because the check compares GetType() with Contains.
		/// </summary>
		private static readonly Type[] _triggerMessageTypes = new[]
		{
			typeof(NewChangesetMessage),
			typeof(NewChangesetsMessage),
			typeof(EntityChangedMessage<Repository>), // Repository
			typeof(NHibernateEntityChangedMessage<Configuration>) // Configuration
		};

		static TriggerController()
		{
			_taskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(_maxTriggerThreads));
		}

		public TriggerController(
			ISessionFactory sessionFactory,
			IMessageBroker messaging,
			ILogger log,
			IServerInfo serverInfo)
		{
			_sessionFactory = sessionFactory;
			_messaging = messaging;
			_log = log;
			_serverInfo = serverInfo;
		}

		/// <summary>
		/// Creates an instance of each trigger plug-in type that implements ITriggerMessageHandler.
		/// It then subscribes this controller to the combined message types those plug-ins declare,
		/// treating a null list as empty.
		/// </summary>
		public void OnApplicationStarting()
		{
			var pluginManager = new PlugInManager<TriggerPlugIn>();

			var plugins = pluginManager.GetPlugInTypes()
				.Where(t => t.Implements<ITriggerMessageHandler>())
				.Select(y => pluginManager.CreateInstance(y, null) as ITriggerMessageHandler);

			// With no such plug-ins, no subscription is made here.
			if (plugins.Any())
			{
				var messageTypes = plugins
					.SelectMany(p => p.HandledMessageTypes ?? Array.Empty<Type>());

				_messaging.Subscribe(this, messageTypes);
			}
		}



		/// <summary>
		/// Attaches one changeset to every build the build manager reports as accumulating for it.
		/// A null DTO, no matching builds, or a changeset id that no longer loads all end the
		/// method without changes.
		/// </summary>
		private static void AddNewChangesetToQueuedBuilds(ChangesetDTO changesetDto, ISession session, ILogger log)
		{
			if (changesetDto == null) return;

			var buildManager = session.Resolve<IBuildManager>();
			var queuedBuilds = buildManager.GetAccumulatingBuildsForChangeset(changesetDto);

			// Was a build found?
			if (!queuedBuilds.Any()) return;

			var changesetManager = session.Resolve<IChangesetManager>();
			var changeset = changesetManager.GetChangesetById(changesetDto.Id, true);

			// Was the changeset found (it should be).
			if (changeset == null) return;

			foreach (var queuedBuild in queuedBuilds)
			{
				// Does the queued build already have the changeset associated with it.
				if (queuedBuild.Changesets.Any(bcs => bcs.Changeset != null && bcs.Changeset.Id == changeset.Id))
				{
					continue;
				}

				// No. Create a new build changeset association and add it to the build.
				var changesetAssoc = new BuildChangesetAssociation(changeset, false, true)
				{
					Build = queuedBuild
				};
				// Build is set before the association is added, so both sides of the relation
				// agree.
				queuedBuild.Changesets.Add(changesetAssoc);

				// Each newly added changeset restarts the build's quiet period, which pushes its
				// start later. Changes are saved there only when the build ends up with an expiry.
				RestartQuietPeriod(session, queuedBuild, log);

				UpdateBuildCache(session, log, queuedBuild);
			}
		}

		/// <summary>
		/// Maps the build's configuration to a DTO only to get its id, then asks the UI data cache
		/// to refresh that build entry.
		/// </summary>
		private static void UpdateBuildCache(ISession session, ILogger log, Build build)
		{
			var config = Mapping<Configuration, EntityDTO>.Map(build.Configuration);
			log.Debug("Trigger Controller", "Updating Data Cache for build '{0}'", build.Id);
			session.Resolve<IBuildUIDataCache>().UpdateBuild(config.Id, build.Id);
		}

		public bool HandledMessageTypes(IMessage message)
		{
			var type = message.GetType();

			return _triggerMessageTypes.Contains(type);
		}

		/// <summary>
		/// Uses one system session for the whole message. Changeset messages update accumulating
		/// builds first, and then every message-handling trigger gets the message.
		/// </summary>
		public void Consume(IMessage message)
		{
			if (!HandledMessageTypes(message)) return;

			_log.Debug("Trigger Controller", "Handling message of type '{0}'", message.GetType());

			using (var session = _sessionFactory.CreateSessionAsSystem())
			{
				if (message is NewChangesetMessage newChangesetMessage)
				{
					AddNewChangesetToQueuedBuilds(newChangesetMessage.Changeset, session, _log);
				}
				else if (message is NewChangesetsMessage newChangesetsMessage)
				{
					foreach (var changeset in newChangesetsMessage.Changesets)
					{
						AddNewChangesetToQueuedBuilds(changeset, session, _log);
					}
				}

				// From trigger plug-ins which implement ITriggerMessageHandler
				var messageHandlerTriggers = session.Resolve<IConfigurationManager>().GetTriggers()
					.Where(t => t.PlugIn is ITriggerMessageHandler);

				// Each trigger gets a new context, and any pending changes are saved after that
				// trigger returns. This also persists earlier changeset associations once a
				// trigger makes the session dirty.
				foreach (var trigger in messageHandlerTriggers)
				{
					_log.Debug("Trigger Controller", "Sending message of type '{0}' to trigger '{1}'", message.GetType(), trigger.Name);
					var context = new TriggerMessageContext(trigger, session, _sessionFactory, _taskFactory, _log, _serverInfo.HostUrl, _serverInfo.HostName, -1, null, null);
					trigger.HandleMessage(message, context);

					if (session.Database.IsDirty())
					{
						_log.Debug("Trigger Controller", "Saving changes after handling new changeset message for trigger with id '{0}' and name '{1}'", trigger.Id, trigger.Name);
						session.Database.SaveChanges();
					}
				}
			}
		}

		/// <summary>
		/// Returns false when the trigger, its configuration or the changeset cannot be found.
		/// Returns true once queueing has been handed to the task factory, so true does not mean a
		/// build was created. The stage text records the current step for the wrapped exception
		/// message.
		/// </summary>
		public static bool QueueBuildForChangeset(Guid triggerId, ChangesetDTO change, ISessionFactory sessionFactory, ILogger log)
		{
			var stage = "start to queue build";
			try
			{
				using (var session = sessionFactory.CreateSessionAsSystem())
				{
					stage = "getting trigger details from database";
					var trigger = session.Resolve<IConfigurationManager>().GetTrigger(triggerId);
					if (trigger?.Configuration == null)
					{
						log.Debug("Trigger Controller", "QueueBuildChangesetBuild - trigger or trigger configuration not found. Returning without running build.");
						return false;
					}

					// Comments are cut to _maxTriggerThreads characters for the log line.
					log.Debug("Trigger Controller", "Build triggered by trigger with name '{0}' for changeset with revision '{1}' on branch '{2}' with comment '{3}'",
						trigger.Name, change.RepositoryChangeId, change.Branch, change.Comment.Truncate(_maxTriggerThreads));

					stage = "getting changeset details from database";
					var changesetManager = session.Resolve<IChangesetManager>();
					var triggeringChangeset = changesetManager.GetChangesetById(change.Id, true);
					if (triggeringChangeset == null)
					{
						log.Debug("Trigger Controller", "No triggering changeset found with id '{0}' for trigger '{1}'", change.Id, trigger.Name);
						return false;
					}

					var changesetsToBuild = new List<TriggerChangesetDTO>();

					Changeset tagChangeset = null;

					stage = "getting trigger tag change changeset from database";
					// A tag changeset is looked up only when the trigger is a repository trigger
					// set to build tagged changesets and the triggering change is itself a tag
					// change.
					if (trigger.PlugIn is RepositoryTriggerPlugIn repositoryTriggerPlugIn && repositoryTriggerPlugIn.BuildTaggedChangeset &&
						triggeringChangeset.IsTagChange)
					{
						tagChangeset = changesetManager.GetTagChangeset(triggeringChangeset.Repository, triggeringChangeset.TagChangeInfo.Name);
					}

					// No tag changeset gives a single DTO that is both triggering and to-build.
					if (tagChangeset == null)
					{
						stage = "adding triggering changeset to build";
						log.Debug("Trigger Controller", "Adding triggering changeset with revision '{1}' on branch '{2}' for repository '{3}' with comment '{4}' to build for trigger with name '{0}'", trigger.Name,
							triggeringChangeset.VCSRevision, triggeringChangeset.Branch == null ? "no branch" : triggeringChangeset.Branch.Path,
							triggeringChangeset.Repository == null ? "no repo" : triggeringChangeset.Repository.Name, triggeringChangeset.Comment.Truncate(_maxTriggerThreads));

						changesetsToBuild.Add(new TriggerChangesetDTO(triggeringChangeset.Id, true, true));
					}
					else
					{
						log.Debug("Trigger Controller", "Adding tag changeset with revision '{1}' on branch '{2}' with comment '{3}' to build for trigger with name '{0}'", 
							trigger.Name, tagChangeset.VCSRevision, tagChangeset.Branch == null ? "no branch" : tagChangeset.Branch.Path,
							tagChangeset.Comment.Truncate(_maxTriggerThreads));

						// The VC might not allow changes to be both tagged and trigger the build.
						// For example with TFVC, if a tagging operation is undertaken then the tag change is the "triggering" one.
						if (triggeringChangeset.Id == tagChangeset.Id)
						{
							stage = "adding tag changeset to list";
							// The VC only created one change for the tag as the triggering change
							changesetsToBuild.Add(new TriggerChangesetDTO(tagChangeset.Id, true, true));
						}
						else
						{
							stage = "adding triggering and tag changeset to list";
							// The VC created two changes (triggering and tagging)
							changesetsToBuild.Add(new TriggerChangesetDTO(triggeringChangeset.Id, true, false));
							changesetsToBuild.Add(new TriggerChangesetDTO(tagChangeset.Id, false, true));
						}
					}

					stage = "queueing build";
					// Passes the trigger's current LastTriggered value. DoQueueBuild keeps it when
					// it is non-null and uses UtcNow only when it is null.
					QueueBuild(sessionFactory, log, trigger.Id, trigger.LastTriggered, changesetsToBuild);

					return true;
				}
			}
			catch (Exception e)
			{
				// The new exception carries the step name and the detailed text of the original
				// exception in its message. Errors raised later inside the background task do not
				// reach this catch.
				throw new Exception("An error occurred while " + stage + ". " + e.ToDetailedString());
			}
		}

		/// <summary>
		/// Runs DoQueueBuild in a new session on the limited scheduler. The trigger is loaded here
		/// only to name it in the error log. Exceptions from DoQueueBuild are caught and logged
		/// inside the task, so the continuation reports only exceptions that escape that try, such
		/// as those from session creation or the trigger lookup.
		/// </summary>
		private static void QueueBuild(ISessionFactory sessionFactory, ILogger log, Guid triggerId, DateTime? lastTriggered, IEnumerable<TriggerChangesetDTO> triggerChangesets)
		{
			_taskFactory.StartNew(() =>
			{
				using (var session = sessionFactory.CreateSessionAsSystem())
				{
					var trigger = session.Resolve<IConfigurationManager>().GetTrigger(triggerId);
					try
					{
						log.Debug("Trigger Controller", ">>{0} - Queueing changeset build on thread {1}",DateTime.Now.Ticks, Thread.CurrentThread.ManagedThreadId);
						DoQueueBuild(session, log, triggerId, lastTriggered, triggerChangesets);
						log.Debug("Trigger Controller", ">>{0} - Finished changeset build on thread {1}",DateTime.Now.Ticks, Thread.CurrentThread.ManagedThreadId);
					}
					catch (Exception e)
					{
						log.Error("Trigger Controller", "Error triggering changeset build with trigger '" + trigger?.Name + "' of configuration '" + trigger?.Configuration?.Project?.Name + " : " +
							trigger?.Configuration?.Name + "'. Details: " + e.ToDetailedString());
					}
				}
			}).ContinueWith(t =>
			{
				if (t.Exception != null)
				{
					log.Error("Trigger Controller", "Error queuing triggered changeset build. Message: {0}", t.Exception.ToDetailedString());
				}
				else if (t.IsFaulted)
				{
					log.Error("Trigger Controller", "Error queuing triggered changeset build. Message: Task is faulted");
				}
			}, TaskContinuationOptions.ExecuteSynchronously);
		}

		/// <summary>
		/// Queues a build synchronously with no changesets and no lastTriggered value, so
		/// LastTriggered becomes the current UTC time. The finally releases the shelved shared
		/// resource locks even when DoQueueBuild throws or returns early before its own try block,
		/// for example when the trigger is disabled.
		/// </summary>
		public static void QueueBuildNonChangeSet(
			Guid triggerId,
			ISessionFactory sessionFactory,
			ILogger log,
			int triggeringBuildId,
			Dictionary<Guid, string> autoMatchedRepoBranches,
			Dictionary<Guid, string> autoMatchedRepoRevisions,
			int sharedResourceLockShelfId)
		{
			using (var session = sessionFactory.CreateSessionAsSystem())
			{
				try
				{
					DoQueueBuild(session, log, triggerId, null, null, triggeringBuildId, autoMatchedRepoBranches, autoMatchedRepoRevisions, sharedResourceLockShelfId);
				}
				finally
				{
					EnsureAnyShelvedSharedResourceLocksAreReleased(session, log, sharedResourceLockShelfId);
				}
			}
		}

		private static void EnsureAnyShelvedSharedResourceLocksAreReleased(
			ISession session,
			ILogger log,
			int sharedResourceLockShelfId)
		{
			// A negative shelf id means nothing was shelved; -1 is the default used elsewhere.
			if (sharedResourceLockShelfId < 0) return;

			var lockController = session.Resolve<ISharedResourceLockController>();

			try
			{
				// This ensures any variables which were shelved prior to the trigger starting are released (if they weren't already).
				lockController.ReleaseLocks(sharedResourceLockShelfId);
			}
			catch (Exception e)
			{
				log.Error("Trigger Controller", "Error releasing shelved shared resource locks. {0}", e.ToDetailedString());
			}
		}

		/// <summary>
		/// Loads the trigger and returns early if it, or its configuration, is disabled or
		/// archived. This return happens before the try, so no lock release or workspace flagging
		/// takes place. Otherwise it converts the changeset DTOs and expands the build variables.
		/// Under the trigger's lock it updates timestamps and either merges into a quiet-period
		/// build or creates a new build. After the lock it initialises repositories for the new
		/// build.
		/// </summary>
		public static void DoQueueBuild(
			ISession session,
			ILogger log,
			Guid triggerId,
			DateTime? lastTriggered = null,
			IEnumerable<TriggerChangesetDTO> triggerChangesets = null,
			int triggeringBuildId = -1,
			Dictionary<Guid, string> autoMatchedRepoBranches = null,
			Dictionary<Guid, string> autoMatchedRepoRevisions = null,
			int sharedResourceLockShelfId = -1
		)
		{
			var configManager = session.Resolve<IConfigurationManager>();
			var trigger = configManager.GetTrigger(triggerId);
			var triggerName = trigger.Name;

			if (!trigger.Enabled || trigger.Archived || !trigger.Configuration.Enabled) return;

			var buildManager = session.Resolve<IBuildManager>();
			var lockController = session.Resolve<ISharedResourceLockController>();
			// Only ids above -1 load a triggering build; the default of -1 means no triggering
			// build.
			var triggeringBuild = triggeringBuildId > -1
				? buildManager.GetBuildById(triggeringBuildId)
				: null;
			Build buildToQueue = null;
			var buildChangesets = GetBuildChangesets(session, triggerChangesets);
			try
			{
				log.Debug("Trigger Controller", "Starting DoQueueBuild for trigger with id '{0}'", triggerId);
				var config = trigger.Configuration;

				// ToDictionary throws if two expanded variables share a name.
				var variableOverridesEnumerated =
					buildManager.ExpandVariablesForBuildStart(config, true)
					.ToDictionary(v => v.Name, v => v.Value);

				log.Debug("Trigger Controller", "Getting trigger lock for trigger '{0}' with id '{1}'", triggerName, triggerId);
				object triggerLock = null;
				// The lookup and insert happen under _queueLock, so every caller for a trigger id
				// gets the same object.
				lock (_queueLock)
				{
					if (!_triggerLocks.TryGetValue(triggerId, out triggerLock))
					{
						triggerLock = new object();
						_triggerLocks.TryAdd(triggerId, triggerLock);
					}
				}

				Build queuedBuild = null;
				lock (triggerLock)
				{
					log.Debug("Trigger Controller", "Trigger lock obtained for trigger '{0}' with id '{1}'", triggerName, triggerId);

					trigger.LastTriggered = lastTriggered ?? DateTime.UtcNow;
					log.Debug("Trigger Controller", "Updated last triggered date for trigger '{0}' with id '{1}' to '{2}'", triggerName, triggerId, trigger.LastTriggered);

					trigger.LastExecuted = DateTime.UtcNow;
					log.Debug("Trigger Controller", "Updated last executed date for trigger '{0}' with id '{1}' to '{2}'", triggerName, triggerId, trigger.LastExecuted);

					// Timestamps are saved before the quiet-period work, so they persist even if
					// no build is queued.
					trigger.TriggeredSinceModification = true;
					session.Database.SaveChanges();

					(int quietPeriodLength, var quietPeriodExpiry) = buildManager.GetExpandedQuietPeriod(trigger);
					// Merging is tried when the expanded quiet period is non-zero or the
					// configuration accumulates changes by default. Otherwise control falls
					// through to creating a new build.
					if ((quietPeriodLength != 0) || config.DefaultAccumulateChanges)
					{
						log.Debug("Trigger Controller", "Trigger '{0}' with id '{1}' has a quiet period of '{2}'", triggerName, triggerId, trigger.QuietPeriod);

						BuildChangesetAssociation triggeringBuildChangeset = null;
						if (buildChangesets.Any())
						{
							// Find the triggering changeset if any to use when matching builds
							triggeringBuildChangeset = buildChangesets
								.FirstOrDefault(c => c.Triggering);
						}

						if (triggeringBuildChangeset != null)
						{
							// Find queued builds for trigger
							log.Debug("Trigger Controller", "Triggering build changeset found - getting quiet period builds for trigger '{0}' with id '{1}'", triggerName, triggerId);

							var queuedBuilds = buildManager.GetAccumulatingQueuedBuildsForTriggerConfiguration(trigger);
							log.Debug("Trigger Controller", "Found {0} quiet period builds for trigger '{1}' with id '{2}'", queuedBuilds.Count(), triggerName, triggerId);

							foreach (var build in queuedBuilds)
							{
								// Find one that the triggering changeset would match. I.e. use the same repository and branch
								var triggeredBranchPath = triggeringBuildChangeset.Changeset.Branch?.Path;
								// A queued build matches when it already holds a changeset from
								// the same repository (compared with ==) whose branch path equals
								// the triggering one, ignoring case. Two null branch paths also
								// count as equal.
								if (build.Changesets.Any(bcs =>
									bcs.Changeset.Repository == triggeringBuildChangeset.Changeset.Repository &&
									string.Equals(bcs.Changeset.Branch?.Path, triggeredBranchPath, StringComparison.OrdinalIgnoreCase)))
								{
									queuedBuild = build;
									break;
								}
							}

							if (queuedBuild != null)
							{
								log.Debug("Trigger Controller", "Found a quiet period build matching the triggering changeset with build id '{0}' for trigger '{1}' with id '{2}'", queuedBuild.Id, triggerName, triggerId);

								log.Debug("Trigger Controller", "Adding changesets to build '{0}' for trigger '{1}' with id '{2}'", queuedBuild.Id, triggerName, triggerId);

								foreach (var buildChangeset in buildChangesets)
								{
									// Null changesets and changesets whose id the build already
									// holds are skipped.
									if (buildChangeset.Changeset != null && !queuedBuild.Changesets.Any(x => x.Changeset.Id == buildChangeset.Changeset.Id))
									{
										buildChangeset.Build = queuedBuild;
										queuedBuild.Changesets.Add(buildChangeset);
									}
								}
								// The priority and quiet period changes below are made after this
								// save.
								session.Database.SaveChanges();

								// Priority is only ever raised: a trigger priority of 5 lifts a
								// build at 3 to 5, but leaves a build at 7 unchanged.
								if (trigger.Priority > queuedBuild.Priority)
								{
									queuedBuild.Priority = trigger.Priority;
								}

								// The quiet period is only extended, and only for builds that
								// already have one. A build at 60 with a trigger value of 120
								// becomes 120, while builds at 0 or 180 keep their value.
								if (queuedBuild.QuietPeriodLength > 0 &&
									(queuedBuild.QuietPeriodLength < quietPeriodLength))
								{
									queuedBuild.QuietPeriodLength = quietPeriodLength;
								}

								if (queuedBuild.IsInQuietPeriod)
								{
									log.Debug("Trigger Controller", "Restarting quiet period for build '{0}' for trigger '{1}' with id '{2}'", queuedBuild.Id, triggerName, triggerId);
									RestartQuietPeriod(session, queuedBuild, log);
								}

								UpdateBuildCache(session, log, queuedBuild);
								// Returning here still runs the finally below, so shelved locks
								// are released and the triggering workspace is flagged.
								return;
							}
						}
					}

					// Create a new build

					log.Debug("Trigger Controller", "Initialising build for trigger '{0}' with id '{1}'. Number of build changesets is '{2}'", triggerName, triggerId, buildChangesets.Count);

					// The result may be null. In that case the workspace and artifact steps and
					// the repository initialisation are all skipped.
					buildToQueue = buildManager.CreateNewTriggeredBuild(config, trigger, buildChangesets, triggeringBuild, quietPeriodLength, quietPeriodExpiry, variableOverridesEnumerated);

					if ((buildToQueue != null) && (triggeringBuild != null))
					{
						// The workspace is created and saved before artifacts are copied into the
						// new build.
						if (buildToQueue.Workspace == null)
						{
							buildToQueue.Workspace = new Workspace(buildToQueue);
							session.Database.SaveChanges();
						}

						// A false result stops queueing here. The finally still runs, but
						// repository initialisation does not.
						if (!buildManager.CopyArtifactsAndSharedResourcesFromTriggeringBuild(buildToQueue, triggeringBuild, trigger, sharedResourceLockShelfId))
						{
							log.Debug("Trigger Controller", "Build stopped while copying artifacts and transferring shared resources for trigger '{0}' with id '{1}'", triggerName, triggerId);
							return;
						}
					}
				}
			}
			finally
			{
				try
				{
					// Ensure any variables which were shelved prior to the trigger starting are released (if they weren't already).
					lockController.ReleaseLocks(sharedResourceLockShelfId);
				}
				catch (Exception e)
				{
					log.Error("Trigger Controller", "Error releasing shelved shared resource locks. {0}", e.ToDetailedString());
				}

				// If accumulator finds variable locks etc
				if (triggeringBuild != null && triggeringBuild.Workspace != null && !triggeringBuild.Workspace.CanCleanUp)
				{
					// Whether or not a new build was created, the triggering build's workspace is
					// flagged as cleanable once this trigger has finished with it.
					triggeringBuild.Workspace.CanCleanUp = true;
					session.Database.SaveChanges();
				}
			}
			// The 'lock (triggerLock)' above prevents two triggered builds from being queued simultaneously

			if (buildToQueue != null)
			{
				log.Debug("Trigger Controller", "Queuing build '{0}' for trigger '{1}' with id '{2}'", buildToQueue.Id, triggerName, triggerId);
				// This runs after the trigger lock is released, so other calls for the same
				// trigger can proceed meanwhile.
				if (!buildManager.InitialiseTriggeredBuildRepositories(buildToQueue, trigger.Configuration, trigger, buildChangesets, autoMatchedRepoBranches, autoMatchedRepoRevisions))
				{
					try
					{
						// Bulk release all build locks from queued build
						var variableController = session.Resolve<IVariableController>();
						// The inner finally makes sure shared resource locks are released even if
						// releasing variable locks throws. The outer catch logs either failure
						// instead of propagating it.
						try
						{
							variableController.ReleaseLocks(buildToQueue.Id);
						}
						finally
						{
							lockController.ReleaseLocks(buildToQueue.Id);
						}
					}
					catch (Exception e)
					{
						log.Error("Trigger Controller", "Error releasing build shared resource and variable locks. {0}", e.ToDetailedString());
					}
					// On failure the method returns without logging that it finished.
					return;
				}
			}

			log.Debug("Trigger Controller", "Finished DoQueueBuild for trigger '{0}' with id '{1}'", triggerName, triggerId);
		}


		/// <summary>
		/// Converts DTOs to new, unsaved associations, keeping their order and their triggering and
		/// to-build flags. A null input gives an empty list, and ids that do not load are skipped
		/// silently.
		/// </summary>
		private static List<BuildChangesetAssociation> GetBuildChangesets(ISession session, IEnumerable<TriggerChangesetDTO> triggerChangesets)
		{
			var buildChangesets = new List<BuildChangesetAssociation>();

			if (triggerChangesets == null) return buildChangesets;

			var changesetManager = session.Resolve<IChangesetManager>();

			foreach (var changesetInfo in triggerChangesets)
			{
				var changeset = changesetManager.GetChangesetById(changesetInfo.ChangesetId);
				if (changeset != null)
				{
					// Create new one
					var buildChangeSet = new BuildChangesetAssociation(changeset, changesetInfo.Triggering, changesetInfo.ToBuild);
					buildChangesets.Add(buildChangeSet);
				}
			}
			return buildChangesets;
		}

		/// <summary>
		/// Starts the quiet period again. Only when this leaves an expiry does it format that time
		/// with the given pattern into the status message and save. Otherwise the caller's own save
		/// must persist the change.
		/// </summary>
		private static void RestartQuietPeriod(ISession session, Build quietPeriodBuild, ILogger log)
		{
			quietPeriodBuild.StartQuietPeriod();

			if (!quietPeriodBuild.QuietPeriodExpiry.HasValue) return;

			var expiryTime = quietPeriodBuild.QuietPeriodExpiry.Value.GetDateTimePlaceHolder("yyyy-MM-dd'T'HH:mm:ss'Z'");
			quietPeriodBuild.StatusMessage = "In quiet period until " + expiryTime;

			log.Debug("Trigger Controller", "Updating build '{0}' with restart quiet period. Status is set to '{1}'", quietPeriodBuild.Id, quietPeriodBuild.StatusMessage);
			session.Database.SaveChanges();
		}

		public int StartupPriority => 0;
	}
}
