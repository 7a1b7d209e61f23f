/*
 * Gives build event handlers a narrow interface to one build: read-only build details and
 * workspace paths, expansion of variable expressions, reads and writes of build variables,
 * artifact file matching, and a per-handler key/value state stored in the database. Calls that go
 * through GetBuild reuse the last loaded Build while the build id stays the same, and the state
 * methods reuse the last BuildEventHandlerBuildData row while both ids stay the same. The variable
 * methods load the build fresh through the build manager each time instead. PersistVariable copies
 * a build variable's value up into its parent namespace under a write lock from the variable
 * controller, and LoadVariable copies the parent's value down. Both report each outcome as a
 * message on the supplied stepping log and return a Result instead of throwing.
 */
using Continua.Common.Expressions;
using Continua.Core.Entities;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.Entities;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Querying;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.Variables;
using Continua.Properties;
using Continua.Querying;
using Continua.Shared;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Stepping.Variables.Descriptors;
using Continua.Variables;
using Continua.Variables.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.EventHandlers
{
    /// <summary>
    /// A wrapper around the BuildManager to be provided to Build Event Event Handlers
    /// </summary>
    public class BuildEventBuildManager : IBuildEventBuildManager
    {
        /// <summary>
        /// Shared session used both to resolve services and to query, insert and save database
        /// rows; every SaveChanges in this class goes through it.
        /// </summary>
        private readonly ISession _session;
        private readonly IBuildManager _buildManager;
        private readonly IServerInfo _serverInfo;
        /// <summary>
        /// One-entry cache filled by GetBuild; it holds the Build for _buildId and is replaced
        /// whenever a different id is asked for.
        /// </summary>
        private Build _build;
        /// <summary>
        /// Only meaningful while _build is non-null, because GetBuild checks _build for null before
        /// comparing ids.
        /// </summary>
        private int _buildId;
        /// <summary>
        /// One-entry cache for the state row of one (build, handler) pair, filled by
        /// GetBuildEventHandlerBuildData.
        /// </summary>
        private BuildEventHandlerBuildData _buildEventHandlerBuildData;
        private readonly ILogger _log;
        private readonly IVariableNamespaceManager _variableNamespaceManager;
        private readonly IPropertyCollectorManager _propertyCollectorManager;
        private readonly IAgentDescriptorCache _agentDescriptorCache;
        private readonly IServerAgentManager _serverAgentManager;
        private readonly IVariableController _variableController;

        /// <summary>
        /// Only stores the dependencies; both caches start empty and are filled lazily on first
        /// use.
        /// </summary>
        public BuildEventBuildManager(ISession session, IBuildManager buildManager, IServerInfo serverInfo, ILogger log, IVariableNamespaceManager variableNamespaceManager, IPropertyCollectorManager propertyCollectorManager, IAgentDescriptorCache agentDescriptorCache, IServerAgentManager serverAgentManager, IVariableController variableController)
        {
            _session = session;
            _buildManager = buildManager;
            _serverInfo = serverInfo;
            _log = log;
            _variableNamespaceManager = variableNamespaceManager;
            _propertyCollectorManager = propertyCollectorManager;
            _agentDescriptorCache = agentDescriptorCache;
            _serverAgentManager = serverAgentManager;
            _variableController = variableController;
        }

        private Build GetBuild(int buildId)
        {
            // A cache hit needs both a loaded build and the same id. A null result from the
            // manager leaves _build null, so the next call with that id queries again. Example:
            // GetBuild(7) twice loads once, and GetBuild(8) then replaces the entry.
            if (_build == null || _buildId != buildId)
            {
                _build = _buildManager.GetBuildById(buildId, false);
                _buildId = buildId;
            }

            return _build;
        }

        private BuildEventHandlerBuildData GetBuildEventHandlerBuildData(int buildId, Guid buildEventHandlerId)
        {
            // The cached row is reused only when both the build id and the handler id match, so
            // switching either one forces a new lookup.
            if (_buildEventHandlerBuildData == null || _buildEventHandlerBuildData.BuildId != buildId || _buildEventHandlerBuildData.BuildEventHandlerId != buildEventHandlerId)
            {
                // Takes the first row matching the pair. Any further rows for the same pair are
                // never read through this method.
                _buildEventHandlerBuildData = _session.Database.Query<BuildEventHandlerBuildData>().FirstOrDefault(x => x.BuildId == buildId && x.BuildEventHandlerId == buildEventHandlerId);

                // Find-or-create: an unseen pair gets a new row with empty state. A read such as
                // GetBuildEventState therefore also inserts a row.
                if (_buildEventHandlerBuildData == null)
                {
                    _buildEventHandlerBuildData = new BuildEventHandlerBuildData(buildId, buildEventHandlerId);
                    _session.Database.Insert(_buildEventHandlerBuildData);
                }
            }

            return _buildEventHandlerBuildData;
        }

        /// <summary>
        /// Get info on the build
        /// </summary>
        /// <param name="buildId">The build id</param>
        /// <returns></returns>
        public IBuildInfo GetBuildById(int buildId)
        {
            // Goes through the cache and, unlike GetBuildInformation, has no null check before
            // mapping the build to a DTO.
            Build build = GetBuild(buildId);
            return new BuildInfo(Mapping<Build, BuildDTO>.Map(build));
        }

        /// <summary>
        /// Get build information loaded from database
        /// </summary>
        /// <param name="buildId">The build id</param>
        /// <returns></returns>
        public IBuildInformation GetBuildInformation(int buildId)
        {
            // A missing build yields null here rather than an exception.
            Build build = GetBuild(buildId);
            if (build == null)
                return null;

            string hostUrl = _serverInfo.HostUrl;
            BuildInformation buildInformation = new BuildInformation();
            buildInformation.BuildEnvironment = "Continua CI";
            buildInformation.BuildNumber = build.Version;
            // The link is composed from the host URL, the project slug and the build id. For
            // example, host URL H, slug "web" and id 42 give "H/web/ci/builds/view/42".
            buildInformation.BuildUrl = string.Format("{0}/{1}/ci/builds/view/{2}", hostUrl, build.Configuration.Project.Slug, buildId);

            // The changesets are sorted newest first, so each FirstOrDefault fallback below picks
            // the newest changeset that matches.
            var changesets = build.Changesets.OrderByLatestDescending();
            // Preference order: a triggering changeset that is part of the build, then any
            // changeset that is part of the build, then the newest of all. Example: with entries
            // [not ToBuild, ToBuild, Triggering+ToBuild], the third one is chosen.
            var changeSet = changesets.FirstOrDefault(bc => bc.Triggering && bc.ToBuild) ?? changesets.FirstOrDefault(bc => bc.ToBuild) ?? changesets.FirstOrDefault();
            // With no changesets at all, the VCS fields are left unset and only the build number
            // and URL are filled.
            if (changeSet != null)
            {
                // The null-conditional chain turns a link without a changeset, or a changeset
                // without a branch, into an empty string rather than a null.
                buildInformation.VcsCommitNumber = changeSet.Changeset?.VCSRevision ?? string.Empty;
                string vcsPropertyValue = "Git";
                buildInformation.VcsType = vcsPropertyValue;
                buildInformation.VcsRoot = string.Format("{0}/ci/repositories", hostUrl);
                buildInformation.Branch = changeSet.Changeset?.Branch?.Path ?? string.Empty;
            }

            // Lists every linked changeset in newest-first order, not only the one chosen above,
            // with one Commit for each entry.
            buildInformation.Commits = new List<ICommit>();
            var changesetsToReport = changesets.Select(bc => bc.Changeset);
            foreach (var changeset in changesetsToReport)
            {
                Commit commit = new Commit();
                commit.Comment = changeset.Comment;
                commit.Id = changeset.VCSRevision;
                buildInformation.Commits.Add(commit);
            }

            return buildInformation;
        }

        /// <summary>
        /// Get the path to the workspace for the specified build
        /// </summary>
        /// <param name="buildId">The build id</param>
        /// <returns></returns>
        public string GetBuildWorkspacePathById(int buildId)
        {
            // Null-safe at both steps: returns null when the build or its workspace is missing.
            Build build = GetBuild(buildId);
            Workspace workspace = build?.Workspace;
            return workspace?.LocalLocation;
        }

        /// <summary>
        /// Returns true if first supplied stage comes before the second stage and they are in the same Stage Track
        /// </summary>
        /// <param name="firstStageId"></param>
        /// <param name="secondStageId"></param>
        /// <returns></returns>
        public bool CheckStageOrder(Guid firstStageId, Guid secondStageId)
        {
            // An empty id on either side answers false without any lookup.
            if (firstStageId == Guid.Empty || secondStageId == Guid.Empty)
                return false;

            Stage loopStage = null;
            Stage firstStage;
            try
            {
                firstStage = _buildManager.GetStageById(firstStageId);
            }
            catch //if first stage not found, returning false results in downstream effect ignoring trigger steps
            {
                return false;
            }
            // Walks forward through the Next links starting from the first stage. The answer is
            // true only if the second stage appears strictly later in that chain. Example: for
            // A→B→C, (A, C) checks B, then C, and returns true; (C, A) stops at once and returns
            // false; (A, A) returns false.
            loopStage = firstStage;
            // The loop ends at the last stage, whose Next is null, so a second stage that is never
            // reached gives false.
            while (loopStage != null && loopStage.Next != null)
            {
                if (loopStage.Next.Id == secondStageId)
                    return true;
                loopStage = loopStage.Next;
            }
            return false;
        }

        /// <summary>
        /// Builds an engine for a configuration without a build. It checks each link of the
        /// configuration → project → namespace chain and throws at the first missing piece.
        /// </summary>
        public QueryExpansionEngine GetDesignTimeQueryExpansionEngine(Guid configurationId)
        {
            if (configurationId == Guid.Empty)
                throw new ArgumentException("Configuration id is not set");

            IConfigurationManager configurationManager = _session.Resolve<IConfigurationManager>();
            Configuration configuration = configurationManager.GetConfigurationById(configurationId);
            if (configuration == null)
                throw new ResourceNotFoundException("Configuration not found");

            Project project = configuration.Project;
            if (project == null)
                throw new ResourceNotFoundException("Project not found");

            Shared.Variables.VariableNamespace projectNamespace = project.Variables;
            if (projectNamespace == null)
                throw new ResourceNotFoundException("Project variable namespace not found");

            if(configuration.VariableNamespace == null)
                throw new ResourceNotFoundException("Configuration variable namespace not found");
            // These assignments set Parent on the loaded entities themselves, chaining
            // configuration → project → application namespaces so that lookups fall back outward.
            // Both assignments must happen before the engine is built from the configuration
            // namespace.
            configuration.VariableNamespace.Parent = projectNamespace;
            projectNamespace.Parent = _variableNamespaceManager.GetApplicationNamespace();
            VariableNamespace variableNamespace = configuration.VariableNamespace;
            // Only repositories that are enabled and not archived contribute to the design-time
            // descriptor.
            DynamicDescriptor rootDescriptor = RootDescriptorFactory.ForBuild_DesignTime(configuration.Repositories.Where(r => r.Enabled && !r.Archived), true, false, _propertyCollectorManager, _agentDescriptorCache, _serverAgentManager);
            return new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(variableNamespace), rootDescriptor);
        }

        /// <summary>
        /// Returns both the expanded value and a masked form of it. When throwOnError is false and
        /// expansion fails, the unexpanded expression comes back with an empty MaskedValue.
        /// </summary>
        public MaskedString ExpandQueryExpressionForBuildWithMask(int buildId, string expression,string propertyName = null, bool throwOnError = true, Func<string, string> expressionEscapeFunction = null)
        {
            // Defaults returned when expansion fails quietly or yields no descriptor: the raw
            // expression, and an empty masked value.
            MaskedString maskedString = new MaskedString() { Value = expression, MaskedValue = string.Empty } ;
            try
            {
                // A missing build or a failure while building the descriptor also lands in the
                // catch below and is reported the same way as an expansion error.
                Build build = GetBuild(buildId);
                DynamicDescriptor rootDescriptor = GetBuildDescriptorWithLogMessages(build);
                Shared.Variables.VariableNamespace variableNamespace = build.Variables;
                INamespaceDescriptor namespaceDescriptor = NamespaceDescriptor.NewFromNamespace(variableNamespace);
                // Two engines are built from the same namespace and descriptor, differing only in
                // the fourth argument. The scrambled engine's result is the masked value.
                var queryEngine = new QueryExpansionEngine(namespaceDescriptor, rootDescriptor, null, false, true, expressionEscapeFunction);
                var scrambledQueryEngine = new QueryExpansionEngine(namespaceDescriptor, rootDescriptor, null, true, true, expressionEscapeFunction);

                // The scrambled expansion runs first, so if it throws, the plain expansion is
                // never attempted.
                IDescriptor secureDescriptor = scrambledQueryEngine.Expand(expression, true);
                IDescriptor descriptor = queryEngine.Expand(expression, true);
                // A null descriptor leaves Value as the raw expression and MaskedValue empty.
                if (descriptor != null)
                {
                    maskedString.Value = descriptor.ToString();

                    // MaskedValue is filled only when the scrambled result has a non-null value;
                    // otherwise it stays empty while Value is still set.
                    if (secureDescriptor.GetValue() != null)
                    {
                        maskedString.MaskedValue = secureDescriptor.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                // Example: propertyName "Url" gives "Could not expand property Url with value
                // '<expression>'…", and no name gives "Could not expand value '<expression>'…".
                string name = propertyName == null ? "value" : string.Format("property {0} with value",propertyName);
                
                // With throwOnError false, the exception is swallowed and the defaults set at the
                // start are returned.
                if (throwOnError)
                    throw new Shared.Exceptions.ValidationException($"Could not expand {name} '{expression}' . {exception.Message}");
            }

            return maskedString;
        }
        
        private DynamicDescriptor GetBuildDescriptorWithLogMessages(Build build)
        {
            IList<LogMessageDTO> errorMessages = new List<LogMessageDTO>();
            IList<LogMessageDTO> warningMessages = new List<LogMessageDTO>();
            // Queued or running builds get empty lists, so expressions that read log messages
            // expand against nothing until the build has left those states.
            if (!build.SummaryState.In(BuildSummaryState.Queued, BuildSummaryState.Running))
            {
                // error and warning messages not updated until build completion
                errorMessages = _buildManager.GetAllErrorAndWarningMessages(build.Id);
                warningMessages = _buildManager.GetLastXMessages(build.Id, 50);
            }
            // The warning list is passed before the error list; that order must match the
            // parameters of ForBuild.
            return RootDescriptorFactory.ForBuild(build, _serverInfo.HostUrl, _serverInfo.HostName, warningMessages, errorMessages);
        }

        /// <summary>
        /// Expands the supplied expression assuming it is an expression containing build variables
        /// </summary>
        public string ExpandQueryExpressionForBuild(int buildId, string expression, bool throwOnError = true)
        {
            // Expands against the build's own variable namespace and a descriptor that includes
            // log messages for builds that are no longer queued or running.
            Build build = GetBuild(buildId);
            DynamicDescriptor rootDescriptor = GetBuildDescriptorWithLogMessages(build);
            return ExpandQueryExpression(build.Variables, rootDescriptor, expression, throwOnError);
        }

        /// <summary>
        /// Get the enabled repositories for the specified build
        /// </summary>
        /// <param name="buildId">The build id</param>
        /// <returns>The enabled repositories of the build</returns>
        public IList<IRepositoryInfo> GetEnabledBuildRepositories(int buildId)
        {
            Build build = GetBuild(buildId);

            // Only the build's enabled repositories are mapped. Each DTO is then wrapped as a
            // RepositoryInfo and cast to the interface type.
            var buildRepositoryDTOs = Mapping<BuildRepository, BuildRepositoryDTO>.Map(build.EnabledBuildRepositories);

            return buildRepositoryDTOs.Select(dto => (IRepositoryInfo)new RepositoryInfo(dto)).ToList();
        }

        private static string ExpandQueryExpression(Shared.Variables.VariableNamespace variableNamespace, Shared.Descriptors.Descriptor rootDescriptor, string expression, bool throwOnError)
        {
            // A new engine is built on every call. throwOnError is passed to Expand, and the
            // result is turned into a string with ToString.
            QueryExpansionEngine queryEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(variableNamespace), rootDescriptor);
            return queryEngine.Expand(expression, throwOnError).ToString();
        }
        
        /// <summary>
        /// Resets the build event state for a Build Event Handler as well as saving to the database
        /// </summary>
        /// <param name="buildId">The id of the Build</param>
        /// <param name="buildEventHandlerId">The id of the Build Event Handler</param>
        public void ResetBuildEventState(int buildId, Guid buildEventHandlerId)
        {
            // Clears all keys for the pair and saves at once. A pair without a row gets an empty
            // row through the find-or-create helper.
            BuildEventHandlerBuildData buildEventHandlerBuildData = GetBuildEventHandlerBuildData(buildId, buildEventHandlerId);
            buildEventHandlerBuildData.BuildEventState.Clear();
            _session.Database.SaveChanges();
        }
        
        /// <summary>
        /// Replaces the build event state for a Build Event Handler as well as saving to the database
        /// </summary>
        /// <param name="buildId">The id of the Build</param>
        /// <param name="buildEventHandlerId">The id of the Build Event Handler</param>
        /// <param name="states"></param>
        public void SetBuildEventState(int buildId, Guid buildEventHandlerId, Dictionary<string, string> states)
        {
            BuildEventHandlerBuildData buildEventHandlerBuildData = GetBuildEventHandlerBuildData(buildId, buildEventHandlerId);
            // Replaces the whole state rather than merging it: keys missing from states are
            // dropped. Example: existing {a:1, b:2} with states {b:3} leaves {b:3}.
            buildEventHandlerBuildData.BuildEventState.Clear();
            foreach (KeyValuePair<string, string> pair in states)
            {
                buildEventHandlerBuildData.BuildEventState.Add(pair.Key, pair.Value);
            }

            // A single SaveChanges commits the clear and all the adds together.
            _session.Database.SaveChanges();
        }

        /// <summary>
        /// Get the state that is associated with the current build event handler for the current build
        /// </summary>
        /// <param name="buildId">The id of the Build</param>
        /// <param name="buildEventHandlerId">The id of the Build Event Handler</param>
        /// <param name="key">The state key</param>
        /// <returns>Returns null if the supplied key is not set in the current state, otherwise the state value</returns>
        public string GetBuildEventState(int buildId, Guid buildEventHandlerId, string key)
        {
            BuildEventHandlerBuildData buildEventHandlerBuildData = GetBuildEventHandlerBuildData(buildId, buildEventHandlerId);
            // A missing key returns null, so a key stored with a null value cannot be told apart
            // from an absent key.
            if (!buildEventHandlerBuildData.BuildEventState.ContainsKey(key))
                return null;

            return buildEventHandlerBuildData.BuildEventState[key];
        }

        /// <summary>
        /// Get the state for the supplied key from every build event handler for the build
        /// </summary>
        /// <param name="buildId">The id of the Build</param>
        /// <param name="key">The state key</param>
        /// <returns>The state value of each build event handler, null where the key is not set</returns>
        public List<string> GetAllBuildEventStatesForBuild(int buildId, string key)
        {
            // Reads the rows only and creates none, so handlers that never touched state for this
            // build are not in the result.
            return _session.Database.Query<BuildEventHandlerBuildData>()
                                    .Where(x => x.BuildId == buildId)
                                    .ToList()
                                    .Select(x => {
                                                    // Each row yields exactly one entry, null where the
                                                    // key is absent, so the list length equals the
                                                    // number of rows for the build.
                                                    if (!x.BuildEventState.ContainsKey(key))
                                                        return null;
                                                    return x.BuildEventState[key];
                                                })
                                    .ToList();
        }

        /// <summary>
        /// Sends a message to the Build log
        /// </summary>
        /// <param name="message">The messsage to send</param>
        /// <param name="steppingLog">The stepping log to pass the message through</param>
        public void SendLogMessage(Message message, ISteppingLog steppingLog)
        {
            // Passes the message straight to the supplied log. No build id is involved, so the
            // caller decides which build log receives it.
            steppingLog.OnMessage(message, false, MessageLocationType.Remote);
        }

        /// <summary>
        /// Update the build summary status.
        /// </summary>
        /// <param name="buildId">The build id</param>
        /// <param name="action">The build action to be done</param>
        /// <param name="message">The message to log with the action</param>
        /// <param name="completed">True of this build is completed, otherwise false</param>
        public void UpdateBuildStatus(int buildId, LogAction action, string message, bool completed)
        {
            // Direct pass-through to the build manager, with no validation or caching here.
            _buildManager.UpdateStatus(buildId, action, message, completed);
        }
        
        /// <summary>
        /// Sets a variable only in the build's namespace and returns true on success. It does not
        /// call SaveChanges and never touches the parent namespace. Every failure is reported on
        /// the stepping log and returns false.
        /// </summary>
        public bool SetBuildVariableValue(ISteppingLog steppingLog, int buildId, string name, string value, out bool isSecure)
        {
            // Set before anything else so the out value is defined on every early return. It stays
            // false when the build or the variable cannot be found.
            isSecure = false;
            try
            {
                Build build;
                try 
                {
                    // Loaded directly from the manager, not through the GetBuild cache.
                    build = _buildManager.GetBuildById(buildId, false);
                }
                catch (Exception ex)
                {
                    // The detailed exception goes to the server log, while the stepping log only
                    // gets the short message plus a pointer to the event log.
                    _log.Error("Build Event Build Manager", "An error occurred while loading the build information for build id {0} from the database: {1}. ", buildId, ex.ToDetailedString());
                    var failMessage = new Message(MessageStatusType.Error, "An error occurred while loading the build information for build id {0} from the database: {1}. See the event log for further details.", buildId, ex.Message);
                    steppingLog.OnMessage(failMessage, false, MessageLocationType.Remote);
                    return false;
                }

                // TryResolve also finds variables inherited from parent namespaces, so a variable
                // defined only at configuration level passes this check.
                if (!build.Variables.TryResolve(name, out Variable buildVariable))
                {
                    var failMessage = new Message(MessageStatusType.Error, "Variable '%{0}%' was not found.", name);
                    steppingLog.OnMessage(failMessage, false, MessageLocationType.Remote);                    
                    return false;
                }

                // Taken from the resolved variable before the value is set, and returned to the
                // caller so it can hide the value.
                isSecure = buildVariable.MaskValue;
                // A variable the build has not set yet resolves to its parent's; SetValue then
                // gives the build its own copy rather than changing the parent's.
                build.Variables.SetValue(name, value);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Build Event Build Manager", "An error occurred while setting the value of build variable '%{0}%': {1} ", name, ex.ToDetailedString());
                var failMessage = new Message(MessageStatusType.Error, "An error occurred while setting the value of build variable '%{0}%': {1}. See the event log for further details.", name, ex.Message);
                steppingLog.OnMessage(failMessage, false, MessageLocationType.Remote);
                return false;
            }
        }

        /// <summary>
        /// Reads the value from the parent of the build namespace, so any value the build has set
        /// for itself is ignored. Every failure returns null after a message on the stepping log.
        /// </summary>
        public string GetCurrentConfigurationVariableValue(ISteppingLog steppingLog, int buildId, string name)
        {
            try
            {
                Build build;
                try
                {
                    build = _buildManager.GetBuildById(buildId, false);
                }
                catch (Exception ex)
                {
                    _log.Error("Build Event Build Manager", "An error occurred while loading the build information for build id {0} from the database: {1}. ", buildId, ex.ToDetailedString());
                    var failMessage = new Message(MessageStatusType.Error, "An error occurred while loading the build information for build id {0} from the database: {1}. See the event log for further details.", buildId, ex.Message);
                    steppingLog.OnMessage(failMessage, false, MessageLocationType.Remote);
                    return null;
                }

                // Resolving in the parent skips the build's own overrides. Example: configuration
                // value "1" and build value "2" give "1".
                if (!build.Variables.Parent.TryResolve(name, out Variable configurationVariable))
                {
                    var failMessage = new Message(MessageStatusType.Error, "Variable '%{0}%' was not found.", name);
                    steppingLog.OnMessage(failMessage, false, MessageLocationType.Remote);
                    return null;
                }
                return configurationVariable.Value;
            }
            catch (Exception ex)
            {
                _log.Error("Build Event Build Manager", "An error occurred while retrieving the value of configuration variable '%{0}%': {1} ", name, ex.ToDetailedString());
                var failMessage = new Message(MessageStatusType.Error, "An error occurred while retrieving the value of configuration variable '%{0}%': {1}. See the event log for further details.", name, ex.Message);
                steppingLog.OnMessage(failMessage, false, MessageLocationType.Remote);
                return null;
            }
        }

        /// <summary>
        /// Reads the value the build currently sees: its own value if it set one, otherwise the
        /// value inherited through the parent chain. Failures return null after a message on the
        /// stepping log.
        /// </summary>
        public string GetCurrentBuildVariableValue(ISteppingLog steppingLog, int buildId, string name)
        {
            try
            {
                Build build;
                try
                {
                    build = _buildManager.GetBuildById(buildId, false); 
                }
                catch (Exception ex)
                {
                    _log.Error("Build Event Build Manager", "An error occurred while loading the build information for build id {0} from the database: {1}. ", buildId, ex.ToDetailedString());
                    var failMessage = new Message(MessageStatusType.Error, 
                        "An error occurred while loading the build information for build id {0} from the database: {1}. " +
                        "See the event log for further details.", buildId, ex.Message);
                    steppingLog.OnMessage(failMessage, false, MessageLocationType.Remote);
                    return null;
                }

                if (!build.Variables.TryResolve(name, out Variable buildVariable))
                {
                    var failMessage = new Message(MessageStatusType.Error, "Variable '%{0}%' was not found.", name);
                    steppingLog.OnMessage(failMessage, false, MessageLocationType.Remote);
                    return null;
                }

                return buildVariable.Value;
            }
            catch (Exception ex)
            {
                _log.Error("Build Event Build Manager", "An error occurred while retrieving the value of build variable '%{0}%': {1} ", name, ex.ToDetailedString());
                var failMessage = new Message(MessageStatusType.Error, "An error occurred while retrieving the value of build variable '%{0}%': {1}" +
                                                                          ". See the event log for further details.", name, ex.Message);
                steppingLog.OnMessage(failMessage, false, MessageLocationType.Remote);
                return null;
            }
        }

        /// <summary>
        /// Persist the value of the build variable to the matching variable of the parent namespace. The build variable will have
        /// its value changed to the supplied new value first (if the new value is specified).
        /// A write lock is acquired on the variable before persisting, as it may be accessed by other builds.
        /// </summary>
        /// <param name="variableName">The build variable name to persist to the server variable</param>
        /// <param name="failIfNotChanged">True if the server variable not having changed from the value expected should be considered an error versus a warning</param>
        /// <param name="checkValue">The value to validate the server variable is set to. If it doesn't match will log a warning or error (depending on failIfNotChanged parameter)</param>
        /// <param name="variableUpdateOperation"></param>
        /// <param name="locked"></param>
        /// <param name="lockedMessage"></param>
        /// <param name="newValue">An optional new new value for the build variable to be persisted to the namespace</param>
        /// <param name="buildId">The build id this variable is being persisted on</param>
        /// <param name="updateWorkspaceVariables"></param>
        /// <param name="steppingLog">The build process step log to log to</param>
        public Result PersistVariable(ISteppingLog steppingLog, int buildId, string variableName, bool failIfNotChanged, string checkValue, string newValue, SetVariableOperation variableUpdateOperation, bool updateWorkspaceVariables, out bool locked, out string lockedMessage)
        {
            // Both out values are assigned first so they are defined on every return, including
            // the failures that happen before any lock attempt.
            locked = false;
            lockedMessage = null;

            Message message;

            try
            {
                Build build;
                try
                {
                    build = _buildManager.GetBuildById(buildId, false);
                }
                catch (Exception ex)
                {
                    _log.Error("Build Event Build Manager", "An error occurred while loading the build information for build id {0} from the database: {1}. ", buildId, ex.ToDetailedString());
                    var failMessage = new Message(MessageStatusType.Error, "An error occurred while loading the build information for build id {0} from the database: {1}. See the event log for further details.", buildId, ex.Message);
                    steppingLog.OnMessage(failMessage, false, MessageLocationType.Remote);
                    return Result.Failure;
                }

                var variableNamespace = build.Variables;
                // The target of the persist is the variable as resolved from the parent of the
                // build namespace.
                if (!variableNamespace.Parent.TryResolve(variableName, out Variable serverVariable))
                {
                    message = new Message(MessageStatusType.Error, "Variable '%{0}%' was not found.", variableName);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Failure;
                }

                // The source is the variable as the build sees it, which may be the same object as
                // the server variable when the build has not set its own value.
                if (!variableNamespace.TryResolve(variableName, out Variable buildVariable))
                {
                    message = new Message(MessageStatusType.Error, "Build variable '%{0}%' was not found.", variableName);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Failure;
                }

                string serverNamespace = serverVariable?.Namespace?.Name;

                // Expression variables in the parent are rejected before any lock is taken.
                if(serverVariable.ElementType == ElementType.Expression)
                {
                    message = new Message(MessageStatusType.Error, "{0} variable '%{1}%' is an expression variable and cannot be overwritten with new build variable", serverNamespace, variableName);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Failure;
                }

                var config = build.Configuration;
                var project = config?.Project;
                // The project is needed because its name and the configuration name are passed
                // when acquiring the lock.
                if (project == null)
                {
                    message = new Message(MessageStatusType.Error, $"Project was not found for build with id {buildId} when persisting build variable '{variableName}'", true);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Failure;
                }

                // The lock is keyed by variable name and build id. The build version,
                // configuration name and project name go along with it, and the returned message
                // is logged whatever the outcome.
                var lockResult = _variableController.AcquireLock(variableName, buildId, build.Version, config.Name, project.Name);
                message = new Message(MessageStatusType.Information, lockResult.Message, true);
                steppingLog.OnMessage(message, false, MessageLocationType.Remote);

                // Copied out even when the lock was not acquired, so the caller can report who
                // holds it.
                locked = lockResult.IsLocked;
                lockedMessage = lockResult.Message;

                // Returning here skips the try/finally below, so no release is attempted for a
                // lock this call never acquired.
                if (!lockResult.LockAcquired)
                    return Result.Failure;

                try
                {
                    // The value is captured before any change so the workspace update below runs
                    // only when the applied value actually differs from the starting one.
                    var workspaceValue = buildVariable.Value;
                    if (newValue != null) {
                        // A variable the build has not set yet resolves to the server variable
                        // itself, so the build gets its own copy before the new value is applied.
                        if (buildVariable == serverVariable)
                        {
                            variableNamespace.SetValue(variableName, serverVariable.Value);
                            variableNamespace.TryResolve(variableName, out buildVariable);
                        }
                        // A failed set returns through the finally block, which still releases the
                        // lock.
                        var setValueResult = SetNewValue(steppingLog, buildVariable, newValue, variableUpdateOperation);
                        if (setValueResult != Result.Success)
                            return setValueResult;
                    }
            
                    var variableValue = serverVariable.Value;

                    // Equal values end in success without saving anything. Example: server "5",
                    // build "5" logs "has not changed".
                    if (variableValue == buildVariable.Value)
                    {
                        message = new Message(MessageStatusType.Information, "Build variable '%{0}%' has not changed. Nothing to persist.", variableName);
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        return Result.Success;
                    }

                    // Guards against concurrent changes: a non-null checkValue must equal the
                    // parent's current value. Example: checkValue "5" with server "6" fails, as an
                    // Error when failIfNotChanged is true and as a Warning otherwise.
                    if (checkValue != null && variableValue != checkValue)
                    {
                        message = new Message(failIfNotChanged ? MessageStatusType.Error : MessageStatusType.Warning,
                            "{0} variable '%{1}%' has been changed by another build. Not overwriting with new build variable value '{2}'.", serverNamespace, variableName, buildVariable.Value);
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        return Result.Failure;
                    }

                    var oldValue = variableValue;

                    // Only the in-memory value changes here; it reaches the database with the
                    // SaveChanges below.
                    serverVariable.Value = buildVariable.Value;
                    
                    var scopeNamespaceName = serverNamespace.ToLower();

                    try
                    {
                        _session.Database.SaveChanges();

                        // The workspace variables are refreshed only when asked for, when a new
                        // value was supplied, and when the build value moved away from its
                        // starting value.
                        if (updateWorkspaceVariables && newValue != null && workspaceValue != buildVariable.Value)
                        {
                            build.Workspace.UpdateVariables(build);
                        }

                        message =
                            new Message(MessageStatusType.Information,
                                "Build variable '%{0}%' value '{1}' has been persisted to the {2} variable overwriting the previous value of '{3}'", variableName, buildVariable.Value, scopeNamespaceName, oldValue);
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);

                        // Set after the save, and this class does not save it again.
                        buildVariable.Persisted = true;
                        return Result.Success;
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Build Event Build Manager", "An error occurred while saving the {0} variable '%{1}%' to the database: {2}. ", scopeNamespaceName, variableName, ex.ToDetailedString());
                        message = new Message(MessageStatusType.Error, "An error occurred while saving the {0} variable '%{1}%' to the database: {2}. See the event log for further details.", scopeNamespaceName, variableName, ex.Message);
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        return Result.Failure;
                    }
                }
                finally
                {
                    // Releases only a lock this call acquired that the build did not already hold.
                    // A lock the build held before the call is kept for its later steps. Example:
                    // LockAcquired with LockedByCurrentBuild true skips the release.
                    if (lockResult.LockAcquired && !lockResult.LockedByCurrentBuild)
                    {
                        message = new Message(MessageStatusType.Information, $"Releasing acquired write lock", true);
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        _variableController.ReleaseLock(variableName, buildId);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Build Event Build Manager", "An error occurred while persisting the variable '%{0}%': {1} ", variableName, ex.ToDetailedString());
                message = new Message(MessageStatusType.Error, "An error occurred while persisting the variable '%{0}%': {1}" +
                                                               ". See the event log for further details.", variableName, ex.Message);
                steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                return Result.Failure;
            }
        }
        

        /// <summary>
        /// Loads the server variable's value into the current build variable. The build variable will have its value changed 
        /// to the server variable value (if the have different values).
        /// </summary>
        /// <param name="name">The variable name of variable to be loaded</param>
        /// <param name="logWarningIfNotChanged">True if the build variable not having changed from the value expected should be considered an error versus a warning</param>
        /// <param name="checkValue">The value to validate the build variable currently has. If it doesn't match will log an error or warning message (depending on logWarningIfNotChanged parameter)</param>
        /// <param name="buildId"></param>
        /// <param name="updateWorkspaceVariables"></param>
        /// <param name="steppingLog">The build process step log to output to</param>
        public Result LoadVariable(ISteppingLog steppingLog, int buildId, string name, bool logWarningIfNotChanged, string checkValue, bool updateWorkspaceVariables)
        {
            // The mirror of PersistVariable: copies the parent namespace's value into the build
            // variable, saves it, and can refresh the workspace variables. No lock is taken.
            Message message;
            try
            {
                Build build;
                try 
                {
                    build = _buildManager.GetBuildById(buildId, false);
                }
                catch (Exception ex)
                {
                    _log.Error("Build Event Build Manager", "An error occurred while loading the build information for build id {0} from the database: {1}. ", buildId, ex.ToDetailedString());
                    message = new Message(MessageStatusType.Error, 
                        "An error occurred while loading the build information for build id {0} from the database: {1}. " +
                        "See the event log for further details.", buildId, ex.Message);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Failure;
                }

                var variableNamespace = build.Variables;
                // The source is resolved from the parent of the build namespace.
                if (!variableNamespace.Parent.TryResolve(name, out Variable serverVariable))
                {
                    message = new Message(MessageStatusType.Error, "Variable '%{0}%' was not found.", name);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Failure;
                }
                
                // The target is the variable as the build sees it. This may be the inherited
                // object itself when the build has no value of its own.
                if (!variableNamespace.TryResolve(name, out Variable buildVariable))
                {
                    message = new Message(MessageStatusType.Error, "Build variable '%{0}%' was not found.", name);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Failure;
                }
                
                // The build namespace's name, used only in the expression error message below.
                var configurationnNamespace = variableNamespace.Name;

                // Expression variables in the parent are rejected before any value is compared or
                // copied.
                if(serverVariable.ElementType == ElementType.Expression)
                {
                    message = new Message(MessageStatusType.Error, "{0} variable '%{1}%' is an expression variable and cannot be loaded with new value '{2}'", configurationnNamespace, name);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Failure;
                }

                // The raw stored value of the parent's variable, compared below with the build's
                // current value.
                var configurationVariableValue = serverVariable.Value;

                if(serverVariable.ExpandExpressions && serverVariable.ElementType == ElementType.Expression)
                {
                    DynamicDescriptor rootDescriptor = GetBuildDescriptorWithLogMessages(build);
                    configurationVariableValue = ExpandQueryExpression(variableNamespace, rootDescriptor, configurationVariableValue, true);
                }

                string serverNamespace = serverVariable.Namespace.Name;
                string buildVariableValue = buildVariable.Value;

                // With equal values, the method returns early only when no workspace refresh is
                // asked for. Otherwise it goes on to re-assign, save and update the workspace, and
                // the "nothing to load" message is not logged.
                if (configurationVariableValue == buildVariableValue)
                {
                    message = new Message(MessageStatusType.Information, "The value of server variable '%{0}%' has not changed. Nothing to load.", name);
                    if (!updateWorkspaceVariables)
                    {
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        return Result.Success;
                    }
                }
                else if (checkValue != null && buildVariableValue != checkValue)
                {
                    message = new Message(logWarningIfNotChanged ? MessageStatusType.Error : MessageStatusType.Warning, 
                        "Build variable '%{0}%' has been modified previously in during the build process. Not overwriting with new build variable value '{1}'.", name, buildVariable.Value);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Failure;
                }
                
                var oldBuildValue = buildVariableValue;

                // Assigning to the resolved object changes whichever variable was resolved, which
                // is the parent's own object when the build has not set a value.
                buildVariable.Value = configurationVariableValue;
                
                try
                {
                    _session.Database.SaveChanges();
                    if (updateWorkspaceVariables)
                    {
                        // Runs whenever asked for, even when the value did not change.
                        build.Workspace.UpdateVariables(build);
                    }

                    message = new Message(MessageStatusType.Information, serverNamespace + " variable '%" + name + "%' value '" + configurationVariableValue + "' has been loaded into the Build variable overwriting the previous value of '" + oldBuildValue + "'", true);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Success;
                }
                catch (Exception ex)
                {
                    _log.Error("Build Event Build Manager", "An error occurred while saving the Build variable '%{0}%' to the database: {1}. ", name, ex.ToDetailedString());
                    message = new Message(MessageStatusType.Error, "An error occurred while saving the Build variable '%{0}%' to the database: {1}. See the event log for further details.", name, ex.Message);
                    steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                    return Result.Failure;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Build Event Build Manager", "An error occurred while loading the variable '%{0}%': {1} ", name, ex.ToDetailedString());
                message = new Message(MessageStatusType.Error, "An error occurred while loading the variable '%{0}%': {1}" +
                                                               ". See the event log for further details.", name, ex.Message);
                steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                return Result.Failure;

            }
        }

        /// <summary>
        /// Applies newValue to the variable in one of two modes. AppendOrIncrement adds to numbers
        /// and appends to text, and every other operation replaces the value after a type-specific
        /// parse. Each outcome is logged, and parse failures return Failure without changing the
        /// variable.
        /// </summary>
        private static Result SetNewValue(ISteppingLog steppingLog, Variable buildVariable, string newValue, SetVariableOperation variableUpdateOperation)
        {
            Message message;
            string messageOutputValue;
            var buildVariableName = buildVariable.Name;
            
            if (variableUpdateOperation == SetVariableOperation.AppendOrIncrement)
            {
                switch (buildVariable.ElementType)
                {
                    case ElementType.Numeric:
                        var buildVariableValue = buildVariable.Value;
                        // Both the stored value and newValue must parse as decimal. A non-numeric
                        // stored value produces the same "new value is not numeric" error.
                        if (!decimal.TryParse(newValue, out var incrementBy) || !decimal.TryParse(buildVariableValue, out var buildVariableNumericalValue))
                        {
                            message = new Message(MessageStatusType.Error, "Variable '%{0}%' is a numeric variable and it could not be incremented as the new value '{1}' is not numeric.", buildVariableName, newValue);
                            steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                            return Result.Failure;
                        }

                        // Decimal addition, for example "10" incremented by "2.5" gives "12.5".
                        var incrementedValue = buildVariableNumericalValue + incrementBy;
                        buildVariable.Value = incrementedValue.ToString();

                        messageOutputValue = buildVariable.MaskValue ? "**********" : string.Format("now '{0}'", incrementedValue);

                        message = new Message(MessageStatusType.Information, "Variable '%{0}%' has been incremented by '{1}' and it's value is {2}.", buildVariableName, buildVariable.MaskValue ? "**********" : (object)incrementBy, messageOutputValue);
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        break;
                    case ElementType.DateTime:
                    case ElementType.Date:
                    case ElementType.Time:
                        // Date and time variables cannot be incremented; the type name fills both
                        // placeholders.
                        message = new Message(MessageStatusType.Error, "Variable '%{0}%' is a '{1}' variable and '{1}' variables cannot be incremented.", buildVariableName, buildVariable.ElementType.ToString());
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        return Result.Failure;
                    default:
                        // Any other type is treated as text and concatenated, for example "v1"
                        // with "-beta" gives "v1-beta".
                        var newBuildVariableValue = buildVariable.Value + newValue;
                        messageOutputValue = buildVariable.MaskValue ? "**********" : buildVariable.Value + newValue;
                        buildVariable.Value = newBuildVariableValue;

                        message = new Message(MessageStatusType.Information, "Variable '%{0}%' has had '{1}' appended to it and its value is now '{2}'.", buildVariableName, newValue, messageOutputValue);
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        break;
                }
            }
            else
            {
                switch (buildVariable.ElementType)
                {
                    case ElementType.DateTime:
                    case ElementType.Date:
                    case ElementType.Time:
                        // Picks the output pattern by type: Time keeps only the clock part, Date
                        // only the calendar part, and DateTime both, each with a literal Z
                        // appended.
                        var format = buildVariable.ElementType == ElementType.Time ? "HH:mm:ss'Z'" : 
                            buildVariable.ElementType == ElementType.Date ? "yyyy-MM-dd'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'";

                        // Parsed with DateTime.TryParse using the current culture's rules, so an
                        // input that does not parse fails here without changing the variable.
                        if (!DateTime.TryParse(newValue, out var parsedDateTime))
                        {
                            message = new Message(MessageStatusType.Error, "Variable '%{0}%' could not be set to the value '{1}' as that is not a valid {2}.", buildVariableName, newValue, buildVariable.ElementType);
                            steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                            return Result.Failure;
                        }

                        // Converted to UTC before formatting, and a value without a time zone is
                        // taken as local time, so the stored text is always the UTC rendering.
                        parsedDateTime = parsedDateTime.ToUniversalTime();
                        var newDateTime = parsedDateTime.ToString(format);
                        buildVariable.Value = newDateTime;

                        messageOutputValue = buildVariable.MaskValue ? "**********" : newDateTime;
                        message = new Message(MessageStatusType.Information, "Variable '%{0}%' has been set to '{1}' (UTC).", buildVariableName, messageOutputValue);
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        break;
                    case ElementType.Numeric:
                        if (!decimal.TryParse(newValue, out var number))
                        {
                            message = new Message(MessageStatusType.Error, "Variable '%{0}%' could not be set to the value '{1}' as that is not a valid Number.", buildVariableName, newValue);
                            steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                            return Result.Failure;
                        }

                        // The value is stored as the decimal's own text, which normalises the
                        // input, for example "007" becomes "7".
                        buildVariable.Value = number.ToString();

                        messageOutputValue = buildVariable.MaskValue ? "**********" : number.ToString();
                        message = new Message(MessageStatusType.Information, "Variable '%{0}%' has been set to '{1}'.", buildVariableName, messageOutputValue);
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        break;
                    default:
                        // Other types store newValue unchanged, without parsing.
                        buildVariable.Value = newValue;
                        messageOutputValue = buildVariable.MaskValue ? "**********" : newValue;
                        message = new Message(MessageStatusType.Information, "Variable '%{0}%' has been set to '{1}'.", buildVariableName, messageOutputValue);
                        steppingLog.OnMessage(message, false, MessageLocationType.Remote);
                        break;
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Expands each pattern against the build's variables without throwing on errors, anchors
        /// the result to the build's workspace path, and returns every file that matches any
        /// pattern.
        /// </summary>
        public IEnumerable<string> GetArtifactsMatchingPatterns(IEnumerable<string> patterns, int buildId)
        {
            var build = GetBuild(buildId);
            var variableNamespace = build.Variables;
            // This descriptor is built without log messages, unlike the one from
            // GetBuildDescriptorWithLogMessages.
            DynamicDescriptor rootDescriptor = RootDescriptorFactory.ForBuild(build, _serverInfo.HostUrl, _serverInfo.HostName);
            string workspacePath = build.Workspace.LocalLocation;
            List<string> fullFilePatterns = patterns
                                            .Select(pattern => PathUtilities.AnchorPathToWorkspace(ExpandQueryExpression( variableNamespace, rootDescriptor, pattern, false), workspacePath))
                                            .ToList();
            // Matching runs over all the anchored patterns at once, and the results are
            // materialised into a list before returning.
            return new FileMatcher().GetMatches(fullFilePatterns).ToList();
        }
    }
}
