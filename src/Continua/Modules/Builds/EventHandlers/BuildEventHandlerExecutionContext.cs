/*
 * Gives build event handlers on the server access to one build: its event state, variables,
 * per-handler cache, status, workspace path and log, mostly by forwarding to managers resolved
 * from the session. The short constructor leaves the build id at -1 and the handler and
 * configuration ids empty, so build-specific members throw MissingFieldException. The long
 * constructor chains to it and then fills in those ids and the default log action. Clone carries
 * that state onto a new session and log. ValidateServerVariable checks that a variable exists and
 * may be overwritten, and checks namespace permissions when an authorization manager was supplied.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Continua.Shared.Utils;
using Continua.Membership;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Data;
using Continua.Modules.Builds.EventHandlers.Interfaces;
using Continua.Shared.Exceptions;
using Continua.Common.Expressions;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using Continua.Modules.Builds.Variables;
using Continua.Modules.Builds.API.EventHandlers;

namespace Continua.Modules.Builds.EventHandlers
{
  /// <summary>
  /// Provide a means of interaction to event handlers (from the server). Note: DON'T override ToString() as it is used by Finalizer
  /// </summary>
  public class BuildEventHandlerExecutionContext : IBuildEventHandlerExecutionContext, IStoppable
  {
    private readonly IVariableController _variableController;
    private readonly IBuildEventHandlerController _buildEventHandlerController;
    private readonly IAuthorizationManager _authorizationManager;
    private readonly Guid _buildEventHandlerId;
    /// <summary>
    /// -1 marks a context made with the short constructor; most build members test for it before
    /// calling the manager.
    /// </summary>
    private readonly int _buildId;

    private readonly IBuildEventBuildManager _buildManager;

    private readonly CancellationToken _cancellationToken;

    private readonly Guid _configurationVersionId;
    private readonly ISteppingLog _log;
    //represents the default LogAction for log messages logged via this context
    private readonly LogAction _logAction;

    private readonly IBuildEventRepositoryManager _repositoryManager;
    private readonly ISession _session;

    /// <summary>
    /// Resolves both managers from the given session and passes the log, possibly null, to the
    /// repository manager. The build and handler ids stay at their sentinel values, so only the
    /// cancellation, repository, stage-name and logging members are usable without the long
    /// constructor.
    /// </summary>
    public BuildEventHandlerExecutionContext(ISession session,
                                             IBuildEventHandlerController buildEventHandlerController,
                                             IVariableController variableController,
                                             CancellationToken cancellationToken = default(CancellationToken),
                                             ISteppingLog log = null,
                                             IAuthorizationManager authorizationManager = null)
    {
      _session = session;
      _repositoryManager = _session.Resolve<IBuildEventRepositoryManager>();
      _log = log;
      _repositoryManager.SetUpSteppingLog(log);

      _buildManager = _session.Resolve<IBuildEventBuildManager>();

      _cancellationToken = cancellationToken;

      _buildId = -1;
      _buildEventHandlerId = Guid.Empty;
      _configurationVersionId = Guid.Empty;

      _buildEventHandlerController = buildEventHandlerController;
      _variableController = variableController;
      _authorizationManager = authorizationManager;
    }

    /// <summary>
    /// The authorization manager is not passed on, so contexts built here leave it null and
    /// ValidateServerVariable stops before its permission checks.
    /// </summary>
    public BuildEventHandlerExecutionContext(ISession session,
                                             IBuildEventHandlerController buildEventHandlerController,
                                             IVariableController variableController,
                                             Guid configurationVersionId,
                                             Guid buildEventHandlerId,
                                             int buildId,
                                             CancellationToken cancelToken,
                                             LogAction logAction,
                                             ISteppingLog log = null) :
      this(session, buildEventHandlerController, variableController, cancelToken, log)
    {
      _buildId = buildId;
      _buildEventHandlerId = buildEventHandlerId;
      _configurationVersionId = configurationVersionId;
      _logAction = logAction;
    }

    /// <summary>
    /// Guards members keyed on both build and handler; for example, a context with buildId 7 but an
    /// empty handler id still throws.
    /// </summary>
    private void CheckBuildConstructorCalled()
    {
      if (_buildId == -1 || _buildEventHandlerId == Guid.Empty)
        throw new MissingFieldException("This method requires that buildId and buildEventHandlerId are supplied in the constructor");
    }

    #region IBuildEventHandlerExecutionContext Members

    /// <summary>
    /// The copy keeps the build, handler and configuration ids, cancellation token and log action,
    /// but uses the given session and log, so its managers are resolved afresh from that session;
    /// it has no authorization manager.
    /// </summary>
    public IBuildEventHandlerExecutionContext Clone(ISession session, ISteppingLog log)
    {
      return new BuildEventHandlerExecutionContext(
        session,
        _buildEventHandlerController,
        _variableController,
        _configurationVersionId,
        _buildEventHandlerId,
        _buildId,
        _cancellationToken,
        _logAction,
        log);
    }

    /// <summary>
    /// Only the build id is checked because the manager is queried without a handler id.
    /// </summary>
    public List<string> GetAllBuildEventStatesForBuild(string key)
    {
      if (_buildId == -1)
        throw new MissingFieldException("This method requires that buildId is supplied in the constructor");
      return _buildManager.GetAllBuildEventStatesForBuild(_buildId, key);
    }

    public string GetBuildEventState(string key)
    {
      this.CheckBuildConstructorCalled();
      return _buildManager.GetBuildEventState(_buildId, _buildEventHandlerId, key);
    }

    public string GetCurrentConfigurationVariableValue(string name)
    {
      if (_buildId == -1)
        throw new MissingFieldException("This method requires that buildId is supplied in the constructor");
      return _buildManager.GetCurrentConfigurationVariableValue(this._log, _buildId, name);
    }

    public string GetCurrentBuildVariableValue(string name)
    {
      if (_buildId == -1)
        throw new MissingFieldException("This method requires that buildId is supplied in the constructor");
      return _buildManager.GetCurrentBuildVariableValue(this._log, _buildId, name);
    }
    /// <summary>
    /// Entries are scoped by both handler id and build id; key and cacheDuration go to the
    /// controller as given, nulls included.
    /// </summary>
    public T GetItemFromBuildEventHandlerCache<T>(string key = null, TimeSpan? cacheDuration = null)
    {
      this.CheckBuildConstructorCalled();
      return _buildEventHandlerController.GetItemFromCache<T>(_buildEventHandlerId, _buildId, key, cacheDuration);
    }

    /// <summary>
    /// Unlike the build members there is no guard: with the short constructor the empty
    /// configuration version id is passed to the lookup. A missing stage gives null.
    /// </summary>
    public string GetStageName(Guid stageDefinitionEditId)
    {
      var configManager = _session.Resolve<IConfigurationManager>(false);
      var stageDefinition = configManager.GetStageDefinitionByEditId(stageDefinitionEditId, this._configurationVersionId);

      return stageDefinition == null ? null : stageDefinition.Name;
    }

    /// <summary>
    /// Throws ValidationException at the first failed check, in this order: configuration found,
    /// variable namespace present, variable resolvable, owning namespace named, variable not an
    /// expression, then namespace permissions.
    /// </summary>
    public void ValidateServerVariable(string variableName)
    {
      // The configuration is reached through the version this context was built with, so a
      // short-constructor context (empty id) fails here unless the database returns something for
      // that id.
      var configurationVersion = _session.Database.Get<ConfigurationVersion>(_configurationVersionId);
      var configuration = configurationVersion?.Configuration;
      if (configuration == null)
        throw new ValidationException($"Could not resolve server variable '{variableName}' as the current configuration was not found.");

      if (configuration.VariableNamespace == null)
        throw new ValidationException($"Could not resolve server variable '{variableName}' as the configuration variable namespace was not found.");

      // A successful TryResolve that yields a null variable is treated the same as a failed one.
      if (!configuration.VariableNamespace.TryResolve(variableName, out Variable variable) || null == variable)
        throw new ValidationException($"Could not resolve server variable '{variableName}' as it does not exist.");

      string namespaceName = variable?.Namespace?.Name;

      if (string.IsNullOrEmpty(namespaceName))
        throw new ValidationException($"Variable namespace is missing in the database for server variable '{variableName}'.");

      if (variable.ElementType == ElementType.Expression)
        throw new ValidationException($"{namespaceName} variable '{variableName}' is an expression variable and cannot be overwritten with new build variable");

      // Without an authorization manager the checks end here, so any existing, non-expression
      // variable in a recognised or unrecognised namespace passes.
      if (_authorizationManager == null)
        return;

      // Configuration variables need no extra permission, Project ones need Projects.Edit and
      // Application ones Administration.ManageCIServer; Environment variables and any other
      // namespace name are always rejected.
      switch (namespaceName)
      {
        case "Configuration":
          break;
        case "Project":
          if (!_authorizationManager.HasAllPermissions(configuration, new[] { "Projects.Edit" }))
            throw new ValidationException($"The Projects.Edit permission is required to save a build event handler which sets the project-level server variable '{variableName}'");
          break;
        case "Application":
          if (!_authorizationManager.HasAllPermissions(configuration, new[] { "Administration.ManageCIServer" }))
            throw new ValidationException($"The Administration.ManageCIServer permission is required to save a build event handler which sets the application-level server variable '{variableName}'");
          break;
        case "Environment":
          throw new ValidationException($"Server variable '{variableName}' is an environment variable cannot be set or persisted to");
        default:
          throw new ValidationException($"Server variable not found with name: '{variableName}'");
      }
    }

    /// <summary>
    /// Expansion is done against this build before persisting; a null or empty newValue skips it
    /// and is passed on unchanged. The out values set first are then overwritten by the manager's
    /// call.
    /// </summary>
    public Result PersistVariable(string variableName, bool failIfNotChanged, string checkValue, string newValue, SetVariableOperation newValueOperation, bool expandNewValue, bool updateWorkspaceVariables, out bool locked, out string lockedMessage)
    {
      locked = false;
      lockedMessage = null;
      if (_buildId == -1)
        throw new MissingFieldException("This method requires that buildId is supplied in the constructor");
      if (expandNewValue && !string.IsNullOrEmpty(newValue))
        newValue = _buildManager.ExpandQueryExpressionForBuild(_buildId, newValue);
      return _buildManager.PersistVariable(this._log, _buildId, variableName, failIfNotChanged, checkValue, newValue, newValueOperation, updateWorkspaceVariables, out locked, out lockedMessage);
    }

    /// <summary>
    /// Requires only the build id; the log, which may be null, goes to the manager with the
    /// request.
    /// </summary>
    public Result LoadVariable(string variableName, bool logWarningIfNotChanged, string checkValue, bool updateWorkspaceVariables)
    {
      if (_buildId == -1)
        throw new MissingFieldException("This method requires that buildId is supplied in the constructor");
      return _buildManager.LoadVariable(this._log, _buildId, variableName, logWarningIfNotChanged, checkValue, updateWorkspaceVariables);
    }

    /// <summary>
    /// isSecure starts false and is then set by the manager; the return value comes straight from
    /// the manager.
    /// </summary>
    public bool SetBuildVariableValue(string variableName, string value, out bool isSecure)
    {
      isSecure = false;
      if (_buildId == -1)
        throw new MissingFieldException("This method requires that buildId is supplied in the constructor");
      return _buildManager.SetBuildVariableValue(this._log, _buildId, variableName, value, out isSecure);
    }

    public IBuildEventBuildManager BuildManager { get { return _buildManager; } }

    public CancellationToken CancellationToken { get { return _cancellationToken; } }

    /// <summary>
    /// Reflects the token given at construction; the default token never reports a stop.
    /// </summary>
    public bool IsStopRequested { get { return _cancellationToken.IsCancellationRequested; } }

    public IBuildEventRepositoryManager RepositoryManager { get { return _repositoryManager; } }

    /// <summary>
    /// Reset the build event state for the current event handler in the current build, including any additional chained build events
    /// </summary>
    public void ResetBuildEventState()
    {
      this.CheckBuildConstructorCalled();
      _buildManager.ResetBuildEventState(_buildId, _buildEventHandlerId);
    }

    /// <summary>
    /// Messages are silently dropped when the context was built without a log.
    /// </summary>
    public void SendLogMessage(Message message)
    {
      if (this._log != null)
        _buildManager.SendLogMessage(message, this._log);
    }

    public void SetBuildEventState(Dictionary<string, string> states)
    {
      this.CheckBuildConstructorCalled();
      _buildManager.SetBuildEventState(_buildId, _buildEventHandlerId, states);
    }

    /// <summary>
    /// Wraps the single pair in a dictionary so the same constructor check and manager call apply.
    /// </summary>
    public void SetBuildEventState(string name, string value)
    {
      var states = new Dictionary<string, string>
      {
        { name, value }
      };

      this.SetBuildEventState(states);
    }

    public void StoreItemInBuildEventHandlerCache<T>(T item, string key = null)
    {
      this.CheckBuildConstructorCalled();
      _buildEventHandlerController.StoredItemInCache(item, _buildEventHandlerId, _buildId, key);
    }

    /// <summary>
    /// A short-constructor context always throws here, so when the manager is reached the log
    /// action is the one supplied to the long constructor.
    /// </summary>
    public void UpdateBuildStatus(string message, bool completed)
    {
      if (_buildId == -1)
        throw new MissingFieldException("This method requires that buildId is supplied in the constructor");
      // Use the default Log Action
      _buildManager.UpdateBuildStatus(_buildId, _logAction, message, completed);
    }

    /// <summary>
    /// There is no guard here: a context from the short constructor asks the manager for the
    /// workspace of build -1.
    /// </summary>
    public string GetBuildWorkspacePath()
    {
      return _buildManager.GetBuildWorkspacePathById(_buildId);
    }

    #endregion IBuildEventHandlerExecutionContext Members
  }
}
