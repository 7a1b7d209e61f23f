/*
 * Gives one repository run access to that repository's RepositoryData. The changeset and check
 * fields read and write through to that data, and when no data object was given reads return
 * defaults (-1, null or the minimum SQL date) and writes are ignored. The class owns two
 * cancellation token sources, which SetCancellationTokens creates and RequestTerminate cancels. It
 * builds query expansion engines from the variable namespace inside short system sessions.
 * SaveRepoData copies the in-memory values onto a freshly loaded repository record and saves it,
 * logging failures instead of throwing, and every instance gets a new ExecutionId.
 */
namespace Continua.Modules.Builds.Repositories
{
    using Continua.Modules.Builds.API.Repositories;
    using Continua.Modules.Builds.Repositories.Branches;
    using Continua.Modules.Builds.Repositories.Changesets;
    using Continua.Querying;
    using Continua.Shared;
    using Continua.Shared.Descriptors;
    using Continua.Shared.Exceptions;
    using Continua.Shared.Extensions;
    using Continua.Shared.Logging;
    using Continua.Shared.Variables;
    using Continua.Stepping.Variables.Descriptors;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    public sealed class RepositoryExecutionContext : IRepositoryExecutionContext, IRepositoryExpansionContext, IDisposable
    {
        /// <summary>
        /// repository must not be null because its Name is read here. The changeset and branch
        /// factories are bound to this repository, while the tag factories are not. hostUrl and
        /// hostName default to empty strings and are used only to build the RootDescriptor for
        /// expanding and validating expressions.
        /// </summary>
        public RepositoryExecutionContext(Repository repository, IDictionary<string, string> properties,
            bool isAgent, RepositoryData repoData, Guid repositoryId,
            string repoShortId, int repoTimeout, VariableNamespace variableNamespace, bool checkoutFiles,
            ISessionFactory sessionFactory, string hostUrl = "", string hostName = "")
        {
            _repository = repository;
            _repoName = repository.Name;
            ServerProperties = properties;
            IsOnAgent = isAgent;
            _repoData = repoData;
            _repositoryId = repositoryId;
            _repositoryShortId = repoShortId;
            _repoTimeout = repoTimeout;
            _variableNamespace = variableNamespace;
            _serverHostUrl = hostUrl;
            _serverHostName = hostName;
            _sessionFactory = sessionFactory;
            ChangesetFactory = new ChangesetFactory(repository);
            BranchFactory = new RepositoryBranchFactory(repository);
            TagInfoFactory = new TagInfoFactory();
            RevisionTagFactory = new TagFactory();
            CheckoutFiles = checkoutFiles;
            ExecutionId = Guid.NewGuid();
        }

        public Guid ExecutionId { get; private set; }

        public bool IsOnAgent { get; }

        public IDictionary<string, string> ServerProperties { get; }

        /// <summary>
        /// Cancels the main source whenever it exists; the reset source is cancelled only when
        /// resetting is true, so a reset cancels both. Before SetCancellationTokens, or after
        /// Dispose, both sources are null and nothing happens.
        /// </summary>
        public void RequestTerminate(bool resetting = false)
        {
            if (_cancellationTokenSource != null)
                _cancellationTokenSource.Cancel();
            if (!resetting)
                return;
            if (_resetCancellationTokenSource != null)
                _resetCancellationTokenSource.Cancel();
        }

        public void Dispose()
        {
            DisposeCancellationTokens();
        }

        /// <summary>
        /// Nulling the fields after disposal makes later RequestTerminate calls do nothing, and
        /// CancelTokenSource and ResetCancelTokenSource then return null.
        /// </summary>
        private void DisposeCancellationTokens()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
            if (_resetCancellationTokenSource != null)
            {
                _resetCancellationTokenSource.Dispose();
                _resetCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Each call disposes the previous pair first, so tokens taken from an earlier pair belong
        /// to sources that have been disposed.
        /// </summary>
        public void SetCancellationTokens()
        {
            DisposeCancellationTokens();
            _cancellationTokenSource = new CancellationTokenSource();
            _resetCancellationTokenSource = new CancellationTokenSource();
        }

        public int LastChangeSetID
        {
            get
            {
                // -1 matches the initial LastChangeSetID that the RepositoryData constructor sets.
                if (_repoData == null)
                    return -1;
                return _repoData.LastChangeSetID;
            }
            set
            {
                if (_repoData == null)
                    return;
                _repoData.LastChangeSetID = value;
            }
        }

        public string LastChangeSetRevision
        {
            get
            {
                if (_repoData == null)
                    return null;
                return _repoData.LastChangeSetRevision;
            }
            set
            {
                if (_repoData == null)
                    return;
                _repoData.LastChangeSetRevision = value;
            }
        }

        public string LastChangeSetBranch
        {
            get { return _repoData?.LastChangeSetBranch; }
            set
            {
                if (_repoData == null)
                {
                    return;
                }

                // Truncate cuts the branch to 1024 with an "…" marker, in line with the
                // StringLength(1024) declared on RepositoryData.LastChangeSetBranch.
                _repoData.LastChangeSetBranch = value.Truncate(1024, "…");
            }
        }

        /// <summary>
        /// This is the same dictionary instance that the RepositoryData holds, so entries added
        /// here are what SaveRepoData copies out.
        /// </summary>
        public Dictionary<string, string> RepositoryState => _repoData.RepositoryState;

        public DateTime? LastChangeSetDateTime
        {
            // A null stored date also falls back to the minimum SQL date, because ?? applies to
            // the whole expression, so this getter never returns null.
            get => _repoData?.LastChangeSetDateTime ?? Constants.MinSqlDateTimeUtc;
            set
            {
                if (_repoData == null)
                    return;
                _repoData.LastChangeSetDateTime = value;
            }
        }

        public DateTime LatestCachedUpdate
        {
            get
            {
                // The stored value is nullable, but both a missing data object and a null date
                // come back as the minimum SQL date.
                return _repoData?.LatestCachedUpdate ?? Constants.MinSqlDateTimeUtc;
            }
            set
            {
                if (_repoData == null)
                    return;
                _repoData.LatestCachedUpdate = value;
            }
        }
        public DateTime LastChecked
        {
            get => _repoData?.LastChecked ?? Constants.MinSqlDateTimeUtc;
            set
            {
                if (_repoData == null)
                    return;
                _repoData.LastChecked = value;
            }
        }

        public Guid RepositoryId
        {
            get { return _repositoryId; }
        }

        public string RepositoryShortId
        {
            get
            {
                return _repositoryShortId;
            }
        }

        public int RepositoryTimeout
        {
            get { return _repoTimeout; }
        }

        public string RepositoryName
        {
            get { return _repoName; }
        }

        public ITagInfoFactory TagInfoFactory { get; }

        public ITagFactory RevisionTagFactory { get; }

        public IChangesetFactory ChangesetFactory { get; }

        public IRepositoryBranchFactory BranchFactory { get; }

        public string OpenBranchListHashCode { get; set; }

        public bool CheckoutFiles { get; private set; }

        public CancellationTokenSource CancelTokenSource => _cancellationTokenSource;

        public CancellationTokenSource ResetCancelTokenSource => _resetCancellationTokenSource;

        public string PathExcludePatterns { get; set; }

        public string PathIncludePatterns { get; set; }

        public int PreviousLastChangeSetID { get; set; }

        public string PreviousLastChangeSetRevision { get; set; }

        public DateTime? PreviousLastChangeSetDateTime { get; set; }

        public string PreviousLastChangeSetBranch { get; set; }

        public bool? IsFullClone { get; set; }

        /// <summary>
        /// Without a session factory this logs an error and returns the expression unchanged.
        /// Otherwise it loads the VariableNamespace by Id in a new system session rather than using
        /// the instance held since construction, wraps it with a RootDescriptor built from the host
        /// URL and name, and expands the expression, passing throwOnError to the engine.
        /// </summary>
        public string ExpandQueryExpression(string expression, bool throwOnError = true)
        {
            if (_sessionFactory == null)
            {
                Log.Write.Error("Repository Context", "_sessionFactory is null");
                return expression;
            }

            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var varNamespace = session.Database.Get<VariableNamespace>(_variableNamespace.Id);
                var descriptor = new RootDescriptor(0, _serverHostUrl, _serverHostName, false);
                var engine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(varNamespace), descriptor);
                return engine.Expand(expression, throwOnError).ToString();
            }
        }

        public (bool, string) ValidateExpression(string text)
        {
            try
            {
                var expression = text;
                // Blank text, or text that IsExpression does not recognise, is reported as valid
                // with no message and does not open a session.
                if (string.IsNullOrWhiteSpace(expression) || !expression.IsExpression())
                {
                    return (true, null);
                }

                var namespaceId = _variableNamespace.Id;
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var varNamespace = session.Database.Get<VariableNamespace>(namespaceId);
                    var descriptor = new RootDescriptor(0, _serverHostUrl, _serverHostName, false);
                    var engine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(varNamespace), descriptor);
                    var result = engine.ValidateExpression(expression, out var message);
                    return (result, message);
                }
            }
            catch (Exception e)
            {
                // Every exception, including one from opening the session, becomes an invalid
                // result whose message quotes the text and the exception message.
                return (false, "An error occurred while validating '" + text + "': " + e.Message);
            }
        }


        /// <summary>
        /// Does nothing when there is no session factory. Values are read through this context's
        /// getters, so when _repoData is null the defaults (-1, null, the minimum date) are
        /// written.
        /// </summary>
        public void SaveRepoData()
        {
            if (_sessionFactory == null)
                return;
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var repoManager = session.Resolve<IRepositoryManager>();
                    var repository = repoManager.GetRepositoryById(_repositoryId);
                    repository.RepoData.LastChangeSetID = LastChangeSetID;
                    repository.RepoData.LastChangeSetRevision = LastChangeSetRevision;
                    repository.RepoData.LastChangeSetDateTime = LastChangeSetDateTime;
                    repository.RepoData.LastChangeSetBranch = LastChangeSetBranch.Truncate(1024, "…");
                    repository.RepoData.LastChecked = LastChecked;
                    // The loaded record's dictionary is cleared and refilled rather than replaced,
                    // so it keeps its own instance; keys come from a dictionary and are unique, so
                    // Add cannot hit a duplicate.
                    repository.RepoData.RepositoryState.Clear();
                    foreach (var item in RepositoryState)
                    {
                        repository.RepoData.RepositoryState.Add(item.Key, item.Value);
                    }
                    session.Database.SaveChanges();
                }
            }
            catch (Exception e) when (e.IsDatabaseUnavailable())
            {
                // An unavailable database is logged only at debug level, and nothing is rethrown,
                // so the caller carries on and the values are saved again on a later call.
                Log.Write.Debug("Repository Context",
                    $"Could not save data for repository '{_repoName}' ({_repositoryId}) - database unavailable. It will be checked again at the next polling interval.");
            }
            catch (Exception e)
            {
                // Any other failure is logged as an error with full exception details and is also
                // swallowed.
                Log.Write.Error("Repository Context", $"An error occurred while saving data for repository with name '{_repoName}'" +
                    $" and id '{_repositoryId}'. The repository will be checked again at the next polling interval. Details:{e.ToDetailedString()}");
            }
        }

        public void ResetCurrentOperation()
        {
            // Clears the repository's current operation by setting it to an empty string.
            _repository.SetCurrentOperation(string.Empty);
        }

        public void SetCurrentOperation(string currentOperation)
        {
            _repository.SetCurrentOperation(currentOperation);
        }

        private CancellationTokenSource _cancellationTokenSource;
        private CancellationTokenSource _resetCancellationTokenSource;
        private readonly RepositoryData _repoData;
        private readonly Guid _repositoryId;
        private readonly string _repositoryShortId;
        private readonly int _repoTimeout;
        private readonly string _repoName;
        private readonly Repository _repository;
        private readonly string _serverHostUrl;
        private readonly string _serverHostName;
        private readonly VariableNamespace _variableNamespace;
        private readonly ISessionFactory _sessionFactory;
    }
}
