using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Core.Entities;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Issues;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Expression = Continua.Shared.Expressions.Expression;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    ///   Encapsulates a version control source and provides an abstraction for working with it in a version control system agnostic fashion
    /// </summary>
    public class Repository : Entity<Repository>, IRepository
    {
        /// <summary>
        /// Static dictionary to store the current state of a repository and provides lookup functionality to the current state of a repository by its Id
        /// </summary>
        private static readonly Dictionary<Guid, RepositoryState> _states = new Dictionary<Guid, RepositoryState>();

        /// <summary>
        /// Static dictionary to store the current operation state of repository and provides lookup functionality to the current operation state of a repository by its Id
        /// </summary>
        private static readonly Dictionary<Guid, string> _currentOperations = new Dictionary<Guid, string>();

        /// <summary>
        /// Static dictionary to store whether or not a repository is ignoring changes/builds as part of a downtime period and provides lookup functionality to check whether or a not a repository is in a downtime period by its Id
        /// </summary>
        private static readonly Dictionary<Guid, bool> _inDowntimePeriod = new Dictionary<Guid, bool>();

        /// <summary>
        /// Static dictionary to store the time at which a repository enter an Errored state and provides lookup functionality for the time at which a repository entered an Errored state.
        /// </summary>
        private static readonly Dictionary<Guid, DateTime> _erroredTimes = new Dictionary<Guid, DateTime>();

        /// <summary>
        /// Downtime, current-operation and state data each have their own lock. _erroredTimes
        /// shares _stateLock so that state and error time change together.
        /// </summary>
        private static readonly object _currentOperationLock = new object();
        private static readonly object _stateLock = new object();
        private static readonly object _inDowntimePeriodLock = new object();

        /// <summary>
        /// Interval -1 and Timeout 3600 are the defaults. The Id is generated here and keys all the
        /// static per-process dictionaries.
        /// </summary>
        public Repository()
        {
            Mappings = new List<RepositoryUserMap>();
            DisabledTimes = new List<RepositoryDisabledTime>();
            Enabled = true;
            CheckoutFiles = true;
            Id = Guid.NewGuid();
            Interval = -1;
            Timeout = 3600;
            RepoData = new RepositoryData();
            SkipValidation = false;
        }

        public Repository(string name, RepositoryPlugIn plugIn)
            : this()
        {
            Name = name;
            PlugIn = plugIn;
            SkipValidation = false;
        }

        [StringLength(8)]
        public virtual string ShortId { get; set; }

        [Required]
        [StringLength(128)]
        [RegularExpression("^[\\w\\d\\-]+$",
            ErrorMessage = "Repository Name  can only contain alphanumeric characters without spaces.")]
        public virtual string Name { get; set; }

        [StringLength(1024)]
        public virtual string Description { get; protected set; }

        public virtual int Interval { get; set; }

        public virtual Project Project { get; set; }

        public virtual Configuration Configuration { get; set; }

        public virtual IList<RepositoryUserMap> Mappings { get; protected set; }

        [StringLength(10240)]
        public virtual string ChangesetExcludePatterns { get; set; }

        [StringLength(10240)]
        public virtual string PathIncludePatterns { get; set; }

        [StringLength(10240)]
        public virtual string PathExcludePatterns { get; set; }

        public virtual bool SkipValidation { get; set; }

        public virtual bool CheckoutFiles { get; set; }

        public virtual bool Enabled { get; set; }

        public virtual int Timeout { get; set; }

        public virtual IList<RepositoryDisabledTime> DisabledTimes { get; set; }

        /// <summary>
        /// The plug-in is stored in RepoData, so RepoData must be non-null before this is read or
        /// set.
        /// </summary>
        public virtual RepositoryPlugIn PlugIn
        {
            get
            {
                return RepoData.PlugIn;
            }
            set
            {
                RepoData.PlugIn = value;
            }
        }

        public virtual RepositoryPollingType PollingType { get; set; }

        /// <summary>
        ///   Contains issue connector configuration for finding and linking issues to builds.
        /// </summary>
        public virtual IssueConnector IssueConnector { get; set; }

        /// <summary>
        ///   Contains states, the cached changesets and other operational data.
        /// </summary>
        [Required]
        public virtual RepositoryData RepoData { get; set; }

        /// <summary>
        ///   The url for the repository.
        /// </summary>
        public virtual string RepositoryUrl
        {
            get
            {
                var plugIn = RepoData?.PlugIn;
                return plugIn?.GetRepoUrl();
            }
        }

        /// <summary>
        ///   Sets the current operation of the repository.
        /// </summary>
        /// <param name = "currentOperation">The current operation of the repository.</param>
        public virtual void SetCurrentOperation(string currentOperation)
        {
            lock (_currentOperationLock)
            {
                _currentOperations[Id] = currentOperation;
            }
        }

        /// <summary>
        ///   Sets the current state of the repository.
        /// </summary>
        /// <param name = "state">The current state of the repository.</param>
        public virtual void SetState(RepositoryState state)
        {
            lock (_stateLock)
            {
                if (state == RepositoryState.Errored)
                {
                    if (!_erroredTimes.ContainsKey(Id))
                    {
                        // The first Errored time is kept, so repeated Errored calls do not push
                        // back the 10-minute reset in IsErrored.
                        _erroredTimes.Add(Id, DateTime.Now);
                    }
                }
                else if (_erroredTimes.ContainsKey(Id))
                {
                    _erroredTimes.Remove(Id);
                }
                // Any state other than Errored clears the error time.
                _states[Id] = state;
            }
        }

        /// <summary>
        ///   Gets the current state of the repository.
        /// </summary>
        /// <returns>The current state of the repository.</returns>
        public virtual RepositoryState GetState()
        {
            lock (_stateLock)
            {
                // A repository never given a state in this process reads as Uninitialised.
                return _states.ContainsKey(Id) ? _states[Id] : RepositoryState.Uninitialised;
            }
        }

        public virtual DateTime GetErroredTime()
        {
            lock (_stateLock)
            {
                // With no error time recorded, this returns the minimum SQL date instead of
                // throwing.
                return _erroredTimes.ContainsKey(Id) ? _erroredTimes[Id] : Constants.MinSqlDateTimeLocal;
            }
        }

        /// <summary>
        ///   Sets whether or not the repository is currently in a downtime period and thus ignoring changes/builds
        /// </summary>
        /// <param name = "value">true if the repository is in a downtime period.</param>
        public virtual void SetInDowntimePeriod(bool value)
        {
            lock (_inDowntimePeriodLock)
            {
                if (_inDowntimePeriod.ContainsKey(Id))
                {
                    _inDowntimePeriod[Id] = value;
                }
                else
                {
                    _inDowntimePeriod.Add(Id, value);
                }
            }
        }

        /// <summary>
        ///   Is this repository currently in a downtime period
        /// </summary>
        /// <value>
        ///   True if this repository is in a downtime period otherwise false.
        /// </value>
        public virtual bool IsInDowntimePeriod
        {
            get
            {
                var result = false;
                lock (_inDowntimePeriodLock)
                {
                    if (_inDowntimePeriod.ContainsKey(Id))
                    {
                        result = _inDowntimePeriod[Id];
                    }
                }
                return result;
            }
        }

        /// <summary>
        ///   The current status of the repository.
        /// </summary>
        public virtual string Status
        {
            get
            {
                return StringEnum.GetStringValue(GetState());
            }
        }

        /// <summary>
        /// The current operation of the repository, depending on state.
        /// </summary>
        public virtual string CurrentOperation
        {
            get
            {
                string currentOperation;
                lock (_currentOperationLock)
                {
                    // A set operation text takes precedence. Only a null or blank one falls
                    // through to the derived messages below.
                    currentOperation = _currentOperations.ContainsKey(Id) ? _currentOperations[Id] : string.Empty;
                }
                if (string.IsNullOrWhiteSpace(currentOperation))
                {
                    // Checks run in priority order: errored or busy, then disabled, then downtime,
                    // then initialised.
                    if (IsErrored || IsBusy)
                    {
                        return Status;
                    }
                    if (!Enabled)
                    {
                        return "Disabled. Status is " + Status.ToLower();
                    }
                    if (IsInDowntimePeriod)
                    {
                        return "In downtime period. Status is " + Status.ToLower();
                    }
                    if (IsInitialised)
                    {
                        return "Initialised and ready to build";
                    }
                    return Status;
                }
                return currentOperation;
            }
        }

        /// <summary>
        /// This getter has a side effect. Once an Errored state is 10 minutes old, reading it
        /// resets the repository to Uninitialised and returns false. ErroredInitialising never
        /// resets here.
        /// </summary>
        public virtual bool IsErrored
        {
            get
            {
                lock (_stateLock)
                {
                    if (!_states.ContainsKey(Id))
                    {
                        return false;
                    }
                    var repoState = _states[Id];
                    switch (repoState)
                    {
                        case (RepositoryState.Errored):
                            if (!_erroredTimes.ContainsKey(Id))
                            {
                                return true;
                            }

                            if (!_erroredTimes.TryGetValue(Id, out var erroredTime))
                            {
                                return true;
                            }

                            if ((DateTime.Now - erroredTime).TotalMinutes < 10)
                            {
                                return true; //wait 10 minutes before resetting an errored repo
                            }
                            //reset errored repo
                            _erroredTimes.Remove(Id);
                            _states[Id] = RepositoryState.Uninitialised;
                            return false;
                        case (RepositoryState.ErroredInitialising):
                            return true;
                        default:
                            return false;
                    }
                }
            }
        }

        public virtual bool IsResetting
        {
            get
            {
                lock (_stateLock)
                {
                    if (!_states.ContainsKey(Id))
                    {
                        return false;
                    }
                    return _states[Id].In(RepositoryState.WaitingToReset, RepositoryState.Resetting);
                }
            }
        }
        public virtual bool IsResettingOrInitialising
        {
            get
            {
                lock (_stateLock)
                {
                    if (!_states.ContainsKey(Id))
                    {
                        return false;
                    }
                    return _states[Id].In(RepositoryState.WaitingToReset, RepositoryState.Resetting, RepositoryState.Initialising);
                }
            }
        }

        public virtual void ResolveErrorState()
        {
            lock (_stateLock)
            {
                if (!_states.ContainsKey(Id))
                {
                    return;
                }
                var state = _states[Id];
                // An error during initialisation returns to Uninitialised so the repository
                // initialises again. Any other state becomes Initialised, including states that
                // are not errors.
                _states[Id] = state == RepositoryState.ErroredInitialising
                    ? RepositoryState.Uninitialised
                    : RepositoryState.Initialised;
            }
        }

        /// <summary>
        /// Gets the local location of the cached files for this repository agent.
        /// </summary>
        public virtual string LocalCacheLocation
        {
            get
            {
                return Path.Combine(BuildConstants.LocalDataPath, RelativeCachePath);
            }
        }

        /// <summary>
        /// Gets the central location of the cached files for this repository agent.
        /// </summary>
        public virtual string UncCacheLocation
        {
            get
            {
                return Path.Combine(BuildConstants.DataSharePath, RelativeCachePath);
            }
        }

        /// <summary>
        /// Gets the relative location of the cached files for this repository agent.
        /// </summary>
        public virtual string RelativeCachePath
        {
            get
            {
                // ShortId names the cache folder, such as Rc\abc12345, so it must be set before
                // any cache location is used.
                return Path.Combine("Rc", ShortId);
            }
        }

        public virtual IEnumerable<Expression> GetRequirements()
        {
            if (PlugIn is VersionControlPlugIn p)
            {
                // Each plug-in requirement becomes an agent property expression, so x becomes
                // $Agent.x$.
                return p.GetRequirements().Select(x => new Expression("$Agent." + x + "$"));
            }
            return Array.Empty<Expression>();
        }

        /// <summary>
        /// Returns true if the type of version control repository being used supports the ability to download changeset files in a delayed fashion
        /// e.g. whilst a build is running.
        /// </summary>
        public virtual bool SupportsDelayedCacheCommit
        {
            get
            {
                if (PlugIn == null)
                {
                    return false;
                }
                return PlugIn.SupportsDelayedCacheCommit;
            }
        }

        /// <summary>
        /// Returns true if the type of version control repository being used supports the ability to list all file changes.
        /// </summary>
        public virtual bool SupportsListingAllChangesetFiles
        {
            get
            {
                if (PlugIn == null)
                {
                    return false;
                }
                return PlugIn.SupportsListingAllChangesetFiles;
            }
        }

        public virtual void UpdateDescription()
        {
            if (PlugIn != null)
            {
                Description = PlugIn.GetDescription();
            }
        }

        /// <summary>
        /// Does this repository have its cache initalised
        /// </summary>
        /// <value>
        /// True if this repository has it cache initalised.
        /// </value>
        public virtual bool IsInitialised
        {
            get
            {
                var result = false;
                lock (_stateLock)
                {
                    if (_states.ContainsKey(Id))
                    {
                        result = _states[Id] == RepositoryState.Initialised;
                    }
                }
                return result;
            }
        }

        public virtual bool IsBusy
        {
            get
            {
                var result = false;
                lock (_stateLock)
                {
                    if (_states.ContainsKey(Id))
                    {
                        result = _states[Id] == RepositoryState.Initialising || _states[Id] == RepositoryState.Resetting || 
                            _states[Id] == RepositoryState.WaitingToReset || _states[Id] == RepositoryState.GettingChangesets || 
                            _states[Id] == RepositoryState.UpdatingCache || _states[Id] == RepositoryState.SavingChangesets;
                    }
                }
                return result;
            }
        }

        public virtual bool IsUninitialised
        {
            get
            {
                var result = false;
                lock (_stateLock)
                {
                    // A repository with no recorded state counts as uninitialised, unlike the
                    // other checks, which return false.
                    if (!_states.ContainsKey(Id))
                    {
                        return true;
                    }
                    result = _states[Id] == RepositoryState.Uninitialised;
                }
                return result;
            }
        }

        public virtual bool Validate(IRepositoryExecutionContext context, bool fieldsOnly)
        {
            // Field validation runs first. The plug-in's own check, which takes the context, runs
            // only when fieldsOnly is false.
            if (PluginValidation<RepositoryPlugIn>.Validate(PlugIn, context.ValidateExpression))
            {
                if (!fieldsOnly)
                {
                    return PlugIn.Validate(context);
                }
                return true;
            }
            return false;
        }

        public virtual string DefaultBranchPath
        {
            get
            {
                // A multi-branch monitor reports its default branch and a single-branch monitor
                // reports its one branch. If branches are ignored, the check falls through to the
                // single-branch interface.
                if (PlugIn is BranchAwareVersionControlPlugIn branchAgentPlugIn && !branchAgentPlugIn.IgnoreBranches)
                {
                    if (branchAgentPlugIn.BranchMonitorType != BranchMonitorType.SingleBranch)
                    {
                        return branchAgentPlugIn.DefaultBranch;
                    }

                    return branchAgentPlugIn.Branch;
                }

                if (PlugIn is ISingleBranchRepositoryPlugIn singleBranchAgentPlugIn)
                {
                    return singleBranchAgentPlugIn.Branch;
                }

                return null;
            }
        }

        /// <summary>
        /// Throws if no plug-in is set.
        /// </summary>
        public virtual bool UseBranch => PlugIn.UseBranch;

        public virtual bool DetectCaseOnlyRenames => PlugIn is ICaseSensitiveRepositoryPlugIn;

        /// <summary>
        /// Patterns prefixed "re:" are kept as written so regex backslashes survive. All other
        /// patterns switch backslashes to forward slashes.
        /// </summary>
        private string FixUpPattern(string pattern)
        {
            pattern = pattern.Trim();
            if (pattern.StartsWith("re:"))
            {
                return pattern;
            }

            return pattern.Replace("\\", "/");
        }

        public virtual List<string> GetCacheIgnorePatterns()
        {
            if(PlugIn == null)
            {
                return new List<string>();
            }

            // The configured patterns are added to the list the plug-in returns, and only patterns
            // not already in it are added.
            var patterns = PlugIn.GetCacheIgnorePatterns();
                
            //Add patterns based on configured exclusion patterns
            if (!string.IsNullOrWhiteSpace(PathExcludePatterns))
            {
                // Splitting on both CR and LF, with empty lines removed, handles either
                // line-ending style.
                IEnumerable<string> configPatterns = PathExcludePatterns.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x=>FixUpPattern(x));
                patterns.AddRangeUnique(configPatterns);
            }

            return patterns;
        }

        public virtual List<string> GetCacheIncludePatterns()
        {
            if (PlugIn == null || string.IsNullOrWhiteSpace(PathIncludePatterns))
            {
                return new List<string>();
            }

            var patterns = new List<string>();
            
            //Add patterns based on configured inclusion patterns
            if (!string.IsNullOrWhiteSpace(PathIncludePatterns))
            {
                // Leading slashes are trimmed so include patterns are relative to the cache root.
                IEnumerable<string> configPatterns = PathIncludePatterns.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x=>FixUpPattern(x).TrimStart('/','\\'));
                patterns.AddRangeUnique(configPatterns);
            }

            return patterns;
        }
    }
}
