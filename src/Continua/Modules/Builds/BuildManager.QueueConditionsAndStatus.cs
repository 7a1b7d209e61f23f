/*
 * Decides whether a queued build may run and records its progress. Configuration shared resource
 * locks are first checked, with acquire labels expanded against a server descriptor, and are then
 * acquired through `_sharedResourceLockController`. Queue and discard conditions are evaluated as
 * expressions over the build's variables and a root descriptor whose Configuration member comes
 * from `_buildUIDataCache`; the queue evaluator is stored on the build and reused. Build numbers
 * come from `_configurationManager`, and running action and state updates are saved through
 * `_session`, with running action writes made under the per-build lock in `_buildLockList`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autofac;
using Continua.Core.Entities;
using Continua.Modules.Builds.BuildUI;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Descriptors;
using Continua.Modules.Builds.Querying;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Querying;
using Continua.Shared;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Expressions;
using Continua.Stepping.Variables.Descriptors;
using NHibernate.Linq;
using ConfigurationSharedResourceLock = Continua.Modules.Builds.SharedResourceLocks.ConfigurationSharedResourceLock;
using SharedResourceLock = Continua.Modules.Builds.SharedResourceLocks.SharedResourceLock;

namespace Continua.Modules.Builds
{
    partial class BuildManager : IBuildManager
    {
        public EvaluationResult CheckConfigurationSharedResourceLocks(Configuration configuration, Build build)
        {
            // The lock list is widened to the base lock type so it can be passed to both the label
            // expansion and the controller check.
            var sharedResourceLockList = GetConfigurationSharedResourceLockList(configuration, build).ToList<SharedResourceLock>();
            if (sharedResourceLockList.Count == 0)
            {
                return new EvaluationResult(true);
            }

            // Labels are expanded before the controller is asked, so the check sees expanded
            // locks; if expansion fails, its error is returned and the controller is never
            // consulted.
            var result = ExpandServerSharedResourceLockAcquireExpressionLabels(build, sharedResourceLockList);
            if (!result.Success)
            {
                return new EvaluationResult(false, result.ErrorMessage);
            }

            // This is only a check keyed on `build.Id`; acquiring is left to
            // `AcquireConfigurationSharedResourceLocks`. Either way, the controller's message is
            // prefixed with a heading, or the result carries a null message when the controller
            // gave none.
            var acquireLockResult = _sharedResourceLockController.CanAcquireLocks(sharedResourceLockList, build.Id);
            if (acquireLockResult.CanAcquireLocks)
            {
                var message = !String.IsNullOrEmpty(acquireLockResult.Message) ? string.Format("Build has acquired the following shared resource locks:\r\n{0}", acquireLockResult.Message) : null;
                return new EvaluationResult(true, message);
            }

            var acquireLockMessage = !String.IsNullOrEmpty(acquireLockResult.Message) ? string.Format("Build is waiting to acquire shared resource locks:\r\n{0}", acquireLockResult.Message) : null;
            return new EvaluationResult(false, acquireLockMessage);
        }

        public FuncResult ExpandServerSharedResourceLockAcquireExpressionLabels(Build build, List<SharedResourceLock> sharedResourceLockList)
        {
            // Only Acquire locks whose `MatchingSharedResourceItems` is null or empty are
            // expanded; locks that already have matching items are left as they are.
            var acquireLabelsSharedResourceLockList = sharedResourceLockList
                .Where(x => x.Operation == Continua.Common.SharedResources.SharedResourceLockOperation.Acquire
                            && x.MatchingSharedResourceItems.IsNullOrEmpty(true)).ToList();
            
            // With nothing to expand, the method returns success without building a descriptor.
            if (acquireLabelsSharedResourceLockList.Count < 1)
            {
                return FuncResult.SucessfulResult;
            }

            // Labels are expanded against a descriptor built from the build and this server's host
            // URL and name, and the manager's result is returned as is.
            var descriptor = RootDescriptorFactory.ForServerSharedResourceLocks(build, _serverInfo.HostUrl, _serverInfo.HostName);
            return _sharedResourceLockManager.ExpandSharedResourceLockLabelsUsingDescriptor(_session, build, null, acquireLabelsSharedResourceLockList, descriptor);
        }

        public EvaluationResult AcquireConfigurationSharedResourceLocks(Configuration configuration, Build build)
        {
            // Label expansion is not repeated here, so the check method is expected to have run
            // first on these same locks.
            var sharedResourceLockList = GetConfigurationSharedResourceLockList(configuration, build);
            if (sharedResourceLockList.Count == 0)
            {
                return new EvaluationResult(true);
            }

            var serverLockList = new List<SharedResourceLock>();
            foreach (var configurationLock in sharedResourceLockList)
            {
                // Each lock takes its `HoldWhileWaitingPromotion` flag from the configuration
                // condition that owns it before the list goes to the controller.
                var serverLock = (SharedResourceLock)configurationLock;
                serverLock.HoldWhileWaitingPromotion = configurationLock.ConfigurationCondition.HoldSharedResourceLocksWhileWaitingPromotion;
                serverLockList.Add(serverLock);
            }

            var version = build.Version;
            var configurationName = configuration.Name;
            // The build id, version and configuration name are passed with the locks. The message
            // shaping that follows matches the check method.
            var acquireLockResult = _sharedResourceLockController.AcquireLocks(serverLockList, build.Id, version, configurationName);
            if (acquireLockResult.CanAcquireLocks)
            {
                var message = !String.IsNullOrEmpty(acquireLockResult.Message) 
                    ? string.Format("Build has acquired the following shared resource locks:\r\n{0}", acquireLockResult.Message) 
                    : null;
                
                return new EvaluationResult(true, message);
            }

            var acquireLockMessage = !String.IsNullOrEmpty(acquireLockResult.Message) 
                ? string.Format("Build is waiting to acquire shared resource locks:\r\n{0}", acquireLockResult.Message) 
                : null;
            
            return new EvaluationResult(false, acquireLockMessage);
        }

        public EvaluationResult EvaluateConfigurationQueueConditions(Configuration configuration, Build build)
        {
            // A configuration with no conditions at all never holds a build in the queue.
            if (configuration.Conditions.Count == 0)
            {
                return new EvaluationResult(true);
            }

            // A build with no starting trigger counts as user-started. Conditions apply when their
            // AppliedTo is Any or matches this origin.
            var appliedTo = build.StartedByTrigger == null
                ? ConfigurationConditionAppliedTo.User
                : ConfigurationConditionAppliedTo.Triggers;
            
            // Only enabled Expression conditions with Queue behaviour are evaluated; the filter is
            // lazy and is enumerated again by the loop below.
            var queueConditions = configuration.Conditions.Where(c => c.Enabled 
                                                                      && c.Type == ConfigurationQueueConditionType.Expression 
                                                                      && c.Behaviour == ConfigurationConditionBehaviour.Queue
                                                                      && (c.AppliedTo == ConfigurationConditionAppliedTo.Any || c.AppliedTo == appliedTo));
            
            if (queueConditions.Any())
            {
                var config = _buildUIDataCache.GetConfig(configuration.Id);
                // Without a cached view of the configuration, the result is not met and carries no
                // message.
                if (config == null)
                {
                    return new EvaluationResult(false);
                }

                //If eval engine is null build the expression evaluator and pass it into the build
                if (build.ExpressionEngine == null)
                {
                    // The evaluator is built only once per build object and kept in
                    // `build.ExpressionEngine`, so later queue checks reuse it and the descriptor
                    // set up here.
                    var rootDescriptor = RootDescriptorFactory.ForBuild(build, _serverInfo.HostUrl, _serverInfo.HostName);
                    
                    //Cache part of the build has the full configuration version (CurrentConfigurationVersion) but the ConfigurationCacheView
                    //doesnt have some details of the configuration - Name and Description so we merge it from the cached view
                    rootDescriptor.RemoveMember("Configuration");
                    rootDescriptor.RegisterMember("Configuration", new ConfigurationCacheDescriptor(config, configuration.Description));
                    
                    // Expressions can reference the build's variables through the namespace and
                    // the build, server and configuration through the root descriptor.
                    var queryEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(build.Variables), rootDescriptor);
                    build.ExpressionEngine = new ExpressionEvaluator(queryEngine);
                }

                var evalEngine = build.ExpressionEngine;

                var failureResults = new List<EvaluationResult>();
                var successResults = new List<EvaluationResult>();
                var queueCondition = true;
                var conditionResult = false;
                // Every condition must be met, because `queueCondition` is ANDed across them.
                // Within a condition, every expression is evaluated with no short circuit, and
                // every expression that is not met is recorded as a failure.
                foreach (var condition in queueConditions)
                {
                    switch (condition.ExpressionLogic)
                    {
                        case ConditionExpressionLogic.And:
                            // And starts true, so a condition with no expressions counts as met.
                            conditionResult = true;
                            foreach (var expression in condition.Expressions)
                            {
                                var evalResult = evalEngine.Evaluate(expression);
                                conditionResult = (conditionResult && evalResult.ConditionMet);
                                
                                if (!evalResult.ConditionMet)
                                {
                                    failureResults.Add(evalResult);
                                    continue;
                                }
                                
                                successResults.Add(evalResult);
                            }

                            break;
                        case ConditionExpressionLogic.Or:
                            // Or starts false, so a condition with no expressions is not met and
                            // adds no failure. For example, A false and B true give a met
                            // condition, yet A is still recorded in `failureResults`.
                            conditionResult = false;
                            foreach (var expression in condition.Expressions)
                            {
                                var evalResult = evalEngine.Evaluate(expression);
                                conditionResult = conditionResult || evalResult.ConditionMet;
                                if (!evalResult.ConditionMet)
                                {
                                    failureResults.Add(evalResult);
                                    continue;
                                }
                                
                                successResults.Add(evalResult);
                            }

                            break;
                    }

                    queueCondition &= conditionResult;
                }

                if (!queueCondition)
                {
                    // No failures alongside an unmet result happens when only empty Or conditions
                    // failed.
                    if (failureResults.Count == 0)
                    {
                        return new EvaluationResult(false, "Unknown condition results");
                    }

                    // A single failure yields one message plus that expression's expanded values;
                    // several failures are handed over as a list under a plural heading.
                    if (failureResults.Count == 1)
                    {
                        var result = failureResults.First();
                        return new EvaluationResult(false, 
                                                    string.Format("This build will execute once the following Queue Condition is met:\r\n{0}", 
                                                                  result.ExpressionMessage), result.ExpandedValuesMessage);
                    }

                    return new EvaluationResult(false, 
                                                failureResults, 
                                                "This build will execute once the following Queue Conditions are met:\r\n");
                }

                // The met result carries the expressions that passed.
                return new EvaluationResult(true, successResults);
            }

            // If no enabled queue expression applies to this build's origin, the build is free to
            // run.
            return new EvaluationResult(true);
        }

        public EvaluationResult CheckConfigurationDiscardConditions(Configuration configuration, Build build)
        {
            // With no conditions, the result is false, meaning the build is not discarded.
            if (configuration.Conditions.Count == 0)
            {
                return new EvaluationResult(false);
            }

            var appliedTo = build.StartedByTrigger == null
                ? ConfigurationConditionAppliedTo.User
                : ConfigurationConditionAppliedTo.Triggers;
            
            // Unlike queue conditions, this filter does not check the condition Type.
            var discardConditions = configuration.Conditions.Where(x => x.Enabled 
                                                                        && x.Behaviour == ConfigurationConditionBehaviour.Discard 
                                                                        && (x.AppliedTo == ConfigurationConditionAppliedTo.Any || x.AppliedTo == appliedTo));
            
            var discardBuildQueue = false;
            if (discardConditions.Any())
            {
                discardBuildQueue = true;
                var rootDescriptor = RootDescriptorFactory.ForBuild(build, _serverInfo.HostUrl, _serverInfo.HostName);
                // A fresh evaluator is built on every call and is not stored on the build.
                var evalEngine = new ExpressionEvaluator(new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(build.Variables), rootDescriptor));
                
                var successResults = new List<EvaluationResult>();
                var failureResults = new List<EvaluationResult>();
                var discardCondition = false;
                var conditionResult = false;
                var cleanupBuild = false;
                var config = _buildUIDataCache.GetConfig(configuration.Id);
                // A missing cached configuration means the build is not discarded.
                if (config == null)
                {
                    return new EvaluationResult(false);
                }

                // Configuration is replaced with the cached view as in queue evaluation, so
                // discard expressions see the same Configuration member.
                rootDescriptor.RemoveMember("Configuration");
                rootDescriptor.RegisterMember("Configuration", new ConfigurationCacheDescriptor(config, configuration.Description));
                
                foreach (var condition in discardConditions)
                {
                    switch (condition.ExpressionLogic)
                    {
                        // And keeps a running result, so once an expression fails, it and every
                        // later expression go to `failureResults`, even ones that pass. For
                        // example, A true, B false, C true gives successes [A] and failures [B,
                        // C].
                        case ConditionExpressionLogic.And:
                            conditionResult = true;
                            foreach (var expression in condition.Expressions)
                            {
                                var evalResult = evalEngine.Evaluate(expression);
                                conditionResult = (conditionResult && evalResult.ConditionMet);
                                if (conditionResult)
                                {
                                    successResults.Add(evalResult);
                                    continue;
                                }
                                
                                failureResults.Add(evalResult);
                            }

                            break;
                        case ConditionExpressionLogic.Or:
                            // For Or, each met expression is recorded as a success and each unmet
                            // one as a failure; the running result only decides whether the
                            // condition counts as met.
                            conditionResult = false;
                            foreach (var expression in condition.Expressions)
                            {
                                var evalResult = evalEngine.Evaluate(expression);
                                conditionResult = (conditionResult || evalResult.ConditionMet);
                                if (conditionResult && evalResult.ConditionMet)
                                {
                                    successResults.Add(evalResult);
                                    continue;
                                }

                                if (!evalResult.ConditionMet)
                                {
                                    failureResults.Add(evalResult);
                                }
                            }

                            break;
                    }

                    //Already met by one so set it to true
                    discardCondition |= conditionResult;
                    // Cleanup is requested only by a condition that was met and has
                    // `CleanupBuildOnDiscard` set; one such condition is enough.
                    cleanupBuild = cleanupBuild || (conditionResult && condition.CleanupBuildOnDiscard);
                }

                // A single met condition discards the build, and the result carries the passing
                // expressions. Otherwise the failures are returned with a false result.
                if (discardCondition)
                {
                    return new EvaluationResult(discardCondition, successResults, cleanupBuild: cleanupBuild);
                }

                return new EvaluationResult(discardCondition, failureResults);
            }

            // Reached only when no enabled discard condition applies, so both flags passed here
            // are false.
            return new EvaluationResult(false, discardBuildQueue);
        }

        private void ApplyVersioningToBuild(Configuration configuration, Build build)
        {
            // A null configuration leaves the build's number and version untouched.
            if (configuration == null)
            {
                return;
            }

            //Get Project versioning or Config versioning, which ever one is set at a higher level than the other
            //NOTE: Config has its own start number to persist the increments based on project version so 
            //we should use that to always apply the number to the configuration
            var project = configuration.Project;
            // A next build number counts as set only when it is non-null and at least zero.
            bool dailyNumberForProjectSet = (project != null && project.NextBuildNumber != null && project.NextBuildNumber >= 0);
            bool dailyNumberForConfigSet = (configuration.NextBuildNumber != null && configuration.NextBuildNumber >= 0);
            // The project's daily reset number is used only when the project has a next number set
            // and the configuration does not. For example, project 5 and configuration null uses
            // the project's reset number; project 5 and configuration 0 uses the configuration's.
            var dailyResetNumber = !dailyNumberForProjectSet || dailyNumberForConfigSet
                ? configuration.DailyBuildNumberResetNumber
                : project.DailyBuildNumberResetNumber;
            
            build.BuildNumber = _configurationManager.GetNextBuildNumber(configuration.Id, configuration.Project.Id, dailyResetNumber);
            
            // The version is "#" followed by the number, cut to at most 128 characters with an
            // ellipsis.
            build.Version = string.Format("#{0}", build.BuildNumber).Truncate(128, "…");
        }

        public void UpdateStatus(int buildId, string message)
        {
            // The build is reloaded and keeps its current state, so only the message changes.
            var build = GetBuildById(buildId, false, true);
            UpdateStatus(build, build.State, message);
        }

        public void UpdateStatus(int buildId, LogAction action, string message, bool completed = false)
        {
            // Up to five attempts are made. The build is reloaded on each attempt, and attempts
            // are 100 ms apart.
            var attempts = 0;
            var maxAttempts = 5;
            while (attempts < maxAttempts)
            {
                var build = GetBuildById(buildId, false, true);
                try
                {
                    // The running action fields are changed and saved under the same per-build
                    // lock that `WithBuildStatusLock` uses.
                    _buildLockList.WithLock(build.Id, x =>
                    {
                        // On completion, all running action fields are cleared; otherwise they
                        // describe the action, with its display name preferring `NameEx` over
                        // `Name`.
                        if (completed)
                        {
                            build.RunningActionId = null;
                            build.RunningActionName = string.Empty;
                            build.RunningActionType = string.Empty;
                            build.RunningActionMessage = string.Empty;
                        }
                        else
                        {
                            build.RunningActionId = action.Id;
                            build.RunningActionName = !string.IsNullOrEmpty(action.NameEx) ? action.NameEx : action.Name;
                            build.RunningActionType = action.TypeName;
                            // The message is truncated to 10240 characters in place, so any retry
                            // reuses the shortened text.
                            message = message?.Truncate(10240, "…"); //10K
                            build.RunningActionMessage = message;
                        }

                        _session.Database.SaveChanges();
                    });

                    break;
                }
                catch (Exception e)
                {
                    attempts++;
                    // After the fifth failure, the error is logged, the transaction is rolled back
                    // and the method returns without throwing.
                    if (attempts == maxAttempts)
                    {
                        _log.Error("BuildManager.UpdateStatus", "An error occurred while saving new state {0} and message '{1}' for build {2} with build number {3} and previous state {4}: {5}", build.State, message, build.Id, build.BuildNumber, build.State, e.ToDetailedString());
                        _session.Database.RollbackTransaction(true);
                        break;
                    }

                    Thread.Sleep(100);
                }
            }
        }

        public void UpdateStatus(Build build, BuildState newState, string message)
        {
            // This overload never forces the state change and always records the change in the
            // status history.
            UpdateStatus(build, newState, forceStateChange: false, updateStatusHistory: true, message: message);
        }

        public void WithBuildStatusLock(int buildId, Action<int> action)
        {
            // The given action runs while holding the lock for this build id.
            _buildLockList.WithLock(buildId, action);
        }

        public void UpdateStatus(Build build, BuildState newState, bool forceStateChange, bool updateStatusHistory, string message)
        {
            // The result of `TryUpdateStatus` is discarded, so callers are not told about
            // failures.
            TryUpdateStatus(build, newState, forceStateChange, updateStatusHistory, message);
        }

        /// <summary>
        /// Updates the status of a build, waiting for the database to come back online when the DB connection has been lost.
        /// </summary>
        /// <param name="build"></param>
        /// <param name="newState"></param>
        /// <param name="forceStateChange"></param>
        /// <param name="updateStatusHistory"></param>
        /// <param name="message"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="retryIntervalMs"></param>
        /// <returns>True if the updating was successful. False if it failed and cancellation occurred before DB came back.</returns>
        public bool UpdateStatusWaitingForDatabase(Build build, BuildState newState, bool forceStateChange, bool updateStatusHistory, string message, CancellationToken cancellationToken, int retryIntervalMs = 2000)
        {
            // Every result other than `DatabaseUnavailable` ends the loop with true, including
            // results that are not a success. Cancellation is checked only after the database was
            // unavailable, so an update that goes through is reported as true even when
            // cancellation was requested.
            while (true)
            {
                // The stopwatch starts before the update attempt, so the time spent on the update
                // and the reconnect both count toward the retry interval.
                var stopwatch = Stopwatch.StartNew();
                var result = TryUpdateStatus(build, newState, forceStateChange, updateStatusHistory, message);

                if (result != BuildStatusUpdateResult.DatabaseUnavailable)
                {
                    return true;
                }

                // The database is unavailable. Wait until the database is available again and try again.
                if (cancellationToken.IsCancellationRequested)
                {
                    // Operation has been cancelled, so exit early.
                    return false;
                }

                _log.Debug("BuildManager", "Waiting for the database before recording the final state of build {0}.", build?.Id);
                // Reconnecting waits for the database in steps of the retry interval and stops
                // early once cancellation is requested.
                _session.Database.ReconnectWaitingForDatabase(retryIntervalMs, () => cancellationToken.IsCancellationRequested);
                // Only the rest of the interval is waited out. For example, if 500 ms of a 2000 ms
                // interval have passed, the wait is 1500 ms, and it is cut short if the token is
                // cancelled.
                var millisecondsToWait = retryIntervalMs - (int)stopwatch.ElapsedMilliseconds;
                if (millisecondsToWait > 0)
                {
                    cancellationToken.WaitHandle.WaitOne(millisecondsToWait);
                }
            }
        }
    }
}
