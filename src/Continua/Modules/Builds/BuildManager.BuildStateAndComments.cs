/*
 * Maintenance and bookkeeping routines for builds, run against the shared `_session.Database`.
 * Startup-style data migrations backfill missing repository-branch hash codes and remove orphaned
 * workspaces, logging their own failures instead of throwing. `GetPreviousStageDuration` relies on
 * those hash codes to find comparable past stages and estimate a stage's duration. Other members
 * change stage state, version text, comments and build numbers, release locks, validate variables
 * and work out trigger quiet periods. Methods that change a build call `SaveChanges` before
 * `_buildUIDataCache.UpdateBuild`, so the UI cache is refreshed from saved data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Continua.Comments;
using Continua.Common.Enums;
using Continua.Common.Services.Faults;
using Continua.Core.Entities;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Modules.Builds.Triggers;
using Continua.Modules.Builds.Variables;
using Continua.Properties;
using Continua.Querying;
using Continua.Shared;
using Continua.Shared.Collections;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Continua.Stepping.Variables.Descriptors;
using Continua.Variables;
using NHibernate.Criterion;

namespace Continua.Modules.Builds
{
    internal partial class BuildManager : IBuildManager
    {
        /// <summary>
        /// Gives every build whose `RepoBranchHashCode` is null a hash of its ordered (repository
        /// id, branch) pairs, writes the hashes in one batch, then evicts cached Build entities.
        /// The pairs use the same anonymous shape and `RepoId` ordering as
        /// `GetPreviousStageDuration`, so stored codes can be compared with codes computed later.
        /// Any exception is logged under "Migration" and swallowed, so a failure leaves the
        /// remaining builds with null hash codes.
        /// </summary>
        public void FillMissingBuildRepoBranchHashCodes()
        {
            try
            {
                _log.Debug("Migration", "Filling any missing build repo branch hash codes");
                _log.Debug("Migration", "Getting list of builds with missing rep branch hash codes");
                // This stopwatch is never restarted, so it also supplies the total time reported
                // at the end.
                var buildIdsWithMissingRepoBranchHashCodeWatch = Stopwatch.StartNew();
                var buildIdsWithMissingRepoBranchHashCode = _session.Database.Query<Build>(true)
                    .Where(b => b.RepoBranchHashCode == null)
                    .OrderByDescending(b =>b.Finished)
                    .Select(b =>b.Id)
                    .ToList();

                _log.Debug("Migration",
                    $"Number of builds with missing rep branch hash codes is {buildIdsWithMissingRepoBranchHashCode.Count}");

                var metrics = new StringBuilder();
                metrics.AppendLine($"Time taken to get list of {buildIdsWithMissingRepoBranchHashCode.Count} build ids was {buildIdsWithMissingRepoBranchHashCodeWatch.ElapsedMilliseconds}ms");

                if (buildIdsWithMissingRepoBranchHashCode.Count > 0)
                {
                    _log.Debug("Migration",
                   $"Getting build repository branch dictionary for {buildIdsWithMissingRepoBranchHashCode.Count} builds");
                    var repoBranchDictionaryWatch = Stopwatch.StartNew();
                    var repos = _session.Database.Query<BuildRepository>(true);
                    // Every `BuildRepository` row is projected and loaded with `ToList` before
                    // grouping, so the grouping by build id runs in memory. Each group is ordered
                    // by `RepoId` so that the hash does not depend on row order.
                    var buildRepoBranchesDictionary = repos.Select(br => new { BuildId = br.Build.Id, RepoId = br.Repository.Id, br.Branch }).ToList()
                   .GroupBy(br => br.BuildId)
                   .ToDictionary(g => g.Key,
                           g => g.ToList().Select(br => new { br.RepoId, br.Branch }).OrderBy(br => br.RepoId));


                    metrics.AppendLine($"Time taken to get dictionary of build repository branches was {repoBranchDictionaryWatch.ElapsedMilliseconds}ms");
                    repoBranchDictionaryWatch.Restart();

                    _log.Debug("Migration",
                        $"Got build repository branch dictionary with {buildRepoBranchesDictionary.Count} items. Calculating hash codes.");

                    var buildRepoHashCodeDictionary = new Dictionary<int, string>();

                    // Hash of an empty ordered sequence. It is used for builds that have no
                    // repository rows and so have no entry in the dictionary.
                    var noRepoBranchesHashCode = new List<BuildRepository>().OrderBy(x => 1).GetSequenceHashCode();
                    foreach (var buildId in buildIdsWithMissingRepoBranchHashCode)
                    {
                        // The dictionary is keyed by build id, so a repeated id would simply
                        // overwrite its earlier hash.
                        buildRepoHashCodeDictionary[buildId] = buildRepoBranchesDictionary.ContainsKey(buildId) ? buildRepoBranchesDictionary[buildId].GetSequenceHashCode() : noRepoBranchesHashCode;
                    }

                    _log.Debug("Migration", $"Calculated hash codes for each item in build repository branch dictionary. Updating build table in database");


                    metrics.AppendLine($"Time taken to calculate hash codes was {repoBranchDictionaryWatch.ElapsedMilliseconds}ms");
                    repoBranchDictionaryWatch.Restart();

                    // The batch update goes through a separate `BuildData` object built from
                    // `_databaseFactory` rather than through the session. That is why the Build
                    // cache is evicted afterwards, so later loads through the session read the new
                    // hash codes.
                    var buildData = new BuildData(_databaseFactory, _log);
                    buildData.BatchUpdateBuildRepoHashCodes(buildRepoHashCodeDictionary);
                    _log.Debug("Migration", $"Updated build table in database. Evicting build cache");

                    metrics.AppendLine($"Time taken to update database was {repoBranchDictionaryWatch.ElapsedMilliseconds}ms");
                    repoBranchDictionaryWatch.Restart();

                    ((IDatabaseNH)_session.Database).CacheEvict<Build>();

                    metrics.AppendLine($"Time taken to evict cache was {repoBranchDictionaryWatch.ElapsedMilliseconds}ms");
                    repoBranchDictionaryWatch.Restart();

                    _log.Debug("Migration",
                        "Evicted build cache");
                }


                // Measured by the first stopwatch, so the total spans the whole method, including
                // the initial id query.
                var totalElapsedMilliseconds = buildIdsWithMissingRepoBranchHashCodeWatch.ElapsedMilliseconds;
                var totalHuman = TimeSpan.FromMilliseconds(buildIdsWithMissingRepoBranchHashCodeWatch.ElapsedMilliseconds)
                    .ToHumanizedSummary(TimeFormat.Milliseconds);
                metrics.AppendLine($"Total time filling missing build repository branch hashes was {totalElapsedMilliseconds}ms or {totalHuman}");

                _log.Debug("Migration", metrics.ToString());
            }
            catch (Exception ex)
            {
                _log.Error("Migration",
                    "An error occurred while filling missing build repository branch hash codes: {0}", ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Estimates a stage's duration as a weighted average over up to ten of the most recently
        /// finished matching stages. A match has the same configuration id, the `StageCompleted`
        /// state and the same repository-branch hash as this stage's build. Returns null when no
        /// match has both start and finish times.
        /// </summary>
        public TimeSpan? GetPreviousStageDuration(Stage stage)
        {
            var watch = Stopwatch.StartNew();
            TimeSpan? previousAverageBuildTime = null;

            var build = stage.Build;
            var configurationVersionId = build.Configuration.Id;
            // Must be built exactly like the hashes stored by
            // `FillMissingBuildRepoBranchHashCodes`, or the equality filter below would match
            // nothing.
            var buildRepoHashCode = build.BuildRepositories.Select(br => new { RepoId = br.Repository.Id, br.Branch })
                .OrderBy(x => x.RepoId)
                .GetSequenceHashCode();

            _log.Debug("Build Manager",
                $"Time taken to get hash of build repositories was {watch.ElapsedMilliseconds}ms");
            watch.Restart();

            // get most recent builds made for the same stage
            var allStages = _session.Database.Query<Stage>(true)
                 .Where(s => s.Build.Configuration.Id == configurationVersionId)
                .Where(s => s.State == BuildState.StageCompleted)
                .Where(s => s.Build.RepoBranchHashCode == buildRepoHashCode);

            var stageEditId = stage.StageDefinition.StageEditId;
            // Without an edit id, stages are matched by name and stage order. With one, they are
            // matched by `StageEditId`, or by definition `Id` where a stored definition has an
            // empty `StageEditId`.
            if (stageEditId == Guid.Empty)
            {
                var stageName = stage.Name;
                var stageOrder = stage.StageDefinition.StageOrder;
                allStages = allStages.Where(x => x.Name == stageName && x.StageDefinition.StageOrder == stageOrder);
            }
            else
            {
                allStages = allStages.Where(x => x.StageDefinition.StageEditId == stageEditId || (x.StageDefinition.StageEditId == Guid.Empty && x.StageDefinition.Id == stageEditId));
            }

            var totalWeights = 0;
            var totalTicks = 0L;
            var weight = 1;

            // The newest ten are chosen by ordering on `Finished` descending. The loop below
            // re-sorts them ascending so that the newest stages receive the largest weights.
            var stageStartFinish = allStages.Select(x => new { x.Finished, x.Started })
                .OrderByDescending(x => x.Finished).Take(10).ToList();

            var stageStartFinishLog =
                $"Time taken to query previous stage duration was {watch.ElapsedMilliseconds}ms";

            _log.Debug("Build Manager", stageStartFinishLog);


            var ctr = 0;
            // The weight starts at 1 and rises after every second counted stage, giving
            // 1,1,2,2,3,3,... For three stages of 10, 20 and 30 minutes, oldest first, the result
            // is (10·1+20·1+30·2)/4 = 22.5 minutes. A stage missing either timestamp is skipped
            // and does not advance the counter.
            foreach (var stageStatus in stageStartFinish.OrderBy(x =>x.Finished))
            {
                if ( stageStatus.Finished.HasValue && stageStatus.Started.HasValue)
                {
                    var duration = stageStatus.Finished.Value - (stageStatus.Started.Value);
                    totalTicks += duration.Ticks * weight;
                    totalWeights += weight;
                    ctr++;
                    if (ctr % 2 == 0)
                    {
                        weight++;
                    }
                }
            }

            if (totalTicks > 0 && totalWeights > 0)
            {
                previousAverageBuildTime = new TimeSpan(totalTicks / totalWeights);
            }

            return previousAverageBuildTime;
        }

        #region Build State

        /// <summary>
        /// Sets the state in memory, then persists it. The build cache is refreshed through
        /// `SaveAndRefreshBuildCache` only when asked and the stage has a build; otherwise the
        /// change is just saved.
        /// </summary>
        public void UpdateStageStatus(Stage stage, BuildState newState, bool updateBuildCache)
        {
            _log.Debug("Build Manager", "Updating state of stage '{0}' of build {1} from {2} to {3}", stage.Name, stage.Build?.Id, stage.State, newState);
            stage.State = newState;
            if (updateBuildCache && stage.Build != null)
            {
                SaveAndRefreshBuildCache(stage.Build);
            }
            else
            {
                _session.Database.SaveChanges();
            }
        }

        /// <summary>
        /// Queued stages become `StageStopped` and running stages become `BuildStopping`. Each
        /// change is saved by its own `UpdateStageStatus` call.
        /// </summary>
        public void SetBuildStageStopStatus(Build build, bool updateBuildCache)
        {
            foreach (var stage in build.Stages)
            {
                if (stage.State.IsQueued())
                {
                    UpdateStageStatus(stage, BuildState.StageStopped, updateBuildCache);
                }
                if (stage.State.IsRunning())
                {
                    UpdateStageStatus(stage, BuildState.BuildStopping, updateBuildCache);
                }
            }
        }

        #endregion

        public void CleanupOrphanedBuildWorkspaces()
        {
            try
            {
                // Runs only while data version 11 is unrecorded. If the deletion throws, version
                // 11 is not inserted, so the cleanup is attempted again on the next call.
                if (!_versionData.CheckMaxDataUpdateVersion(11))
                {
                    _log.Debug("Build Manager", "Cleaning up any orphaned build workspaces");

                    var buildData = new BuildData(_databaseFactory, _log);
                    buildData.DeleteOrphanedBuildWorkspacesInBatches();

                    _log.Debug("Build Manager", "Updating data version to 11");
                    _versionData.InsertDataUpdateVersion(11);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Build Manager",
                    "An error occurred while cleaning up any orphaned build workspaces: {0}", ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Does nothing when the build is not found. A null value is stored as null; longer text is
        /// cut to 128 characters ending in "…".
        /// </summary>
        public void UpdateBuildVersion(int buildId, string value)
        {
            var build = GetBuildById(buildId, false, true);
            if (build != null)
            {
                build.Version = value?.Truncate(128, "…");
                _session.Database.SaveChanges();

                _buildUIDataCache.UpdateBuild(build.Configuration.Id, build.Id);
            }
        }



        #region Build Comments

        /// <summary>
        /// Adds a comment by the current session user, or replaces every existing comment when
        /// `appendComment` is false. A missing build or null text is silently ignored.
        /// </summary>
        public void AddBuildComment(int buildId, string text, bool appendComment = true)
        {
            var build = GetBuildById(buildId, false, true);
            if (build == null || text == null)
                return;

            // Trimming and converting CRLF to LF happen before the length check, so the
            // 10240-character limit applies to the normalised text.
            text = text.Trim().Replace("\r\n", "\n");

            if (text.Length > 10240)
                throw new ArgumentOutOfRangeException("Build comment is longer than maximum of 10240 characters");

            var comment = new Comment(_session.CurrentUser, text);

            if (!appendComment)
            {
                build.Comments.Clear();
            }

            build.Comments.Add(comment);
            _session.Database.SaveChanges();

            _buildUIDataCache.UpdateBuild(build.Configuration.Id, build.Id);
        }

        #endregion

        #region Build Status History

        /// <summary>
        /// Returns every status record of the build, newest first.
        /// </summary>
        public IList<BuildStatus> GetBuildStatusHistory(Build build)
        {
            return _session.Database.Query<BuildStatus>(true)
                   .Where(x => x.BuildId == build.Id)
                   .OrderByDescending(x => x.Date)
                   .ToList();
        }
        #endregion Build Status History

        #region Build Number

        /// <summary>
        /// Gives back a build number on the build's configuration or project when the applicable
        /// "decrement on discard" setting allows it, then sets the build's version text to "(#N)".
        /// Nothing is done for a null build, a succeeded or running build, a discarded or restarted
        /// build, or a build number below 1. Errors are logged, not thrown.
        /// </summary>
        public void DecrementBuildNumber(Build build)
        {
            var decrementBuildNumber = false;
            var buildId = -1;
            try
            {
                if (build == null || 
                    build.SummaryState == BuildSummaryState.Succeeded ||
                    build.SummaryState == BuildSummaryState.Running ||
                    build.State == BuildState.BuildDiscarded ||
                    build.State == BuildState.Restarted)
                    return;

                buildId = build.Id;

                var configuration = build.Configuration;
                if (configuration == null)
                    return;

                var project = configuration.Project;
                var projectHasNextBuildNumber = project != null && project.NextBuildNumber.HasValue && project.NextBuildNumber >= 0;
                var configurationHasNextBuildNumber = configuration.NextBuildNumber.HasValue && configuration.NextBuildNumber >= 0;

                // The project's setting is used only when the project has a non-negative
                // `NextBuildNumber` and the configuration does not. For example, project 5 with
                // configuration null uses the project's flag, while project 5 with configuration 3
                // uses the configuration's flag.
                decrementBuildNumber = !projectHasNextBuildNumber || configurationHasNextBuildNumber
                    ? configuration.DecrementBuildNumberOnDiscard
                    : project.DecrementBuildNumberOnDiscard;

                if (!decrementBuildNumber)
                    return;

                var buildNumber = build.BuildNumber;

                // If the build number is 0, we don't allow decrementation
                if (buildNumber < 1)
                    return;
                
                var configVersionId = configuration.Id;
                var projectId = configuration.Project.Id;

                _configurationManager.DecrementBuildNumber(configVersionId, projectId, buildNumber);

                build.Version = string.Format("(#{0})", build.BuildNumber).Truncate(128, "…");
                _session.Database.SaveChanges();

                _buildUIDataCache.UpdateBuild(build.Configuration.Id, build.Id);
            }
            catch (Exception ex)
            {
                // Braces are doubled inside the interpolated string so that {0} and {1} remain as
                // placeholders for `buildId` and the exception details. `buildId` stays -1 if the
                // failure happens before it is read.
                _log.Error("Build Manager",
                    $"An error occurred while {(decrementBuildNumber ? "decrementing build number" : "checking if build number needs to be decremented")} for build with id '{{0}}'. {{1}}", buildId, ex.ToDetailedString());
            }
        }

        /// <summary>
        /// The two releases are in separate try blocks, so a failure releasing variable locks still
        /// lets shared resource locks be released.
        /// </summary>
        public void ReleaseSharedResourceAndVariableLocks(int buildId)
        {
            try
            {
                _variableController.ReleaseLocks(buildId);
            }
            catch (Exception ex)
            {
                _log.Error("Build Manager",
                    "An error occurred while releasing variable locks for build with id '{0}'. {1}", buildId, ex.ToDetailedString());
            }

            try
            {
                _sharedResourceLockController.ReleaseLocks(buildId);
            }
            catch (Exception ex)
            {
                _log.Error("Build Manager",
                  "An error occurred while releasing shared resource locks for build with id '{0}'. {1}", buildId, ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Checks each name/value pair against the build's variables in a new system session and
        /// throws one `ValidationException` listing every failing field message. Pending changes
        /// are rolled back before throwing, so validation leaves nothing to save.
        /// </summary>
        public void ValidateVariables(int buildId, Dictionary<string, string> variables)
        {
            var isValid = true;
            var fails = new List<ValidatedField>();
            // A separate session is used and the build manager is resolved from it, so the build
            // and any changes validation makes belong to that session rather than to `_session`.
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var buildManager = session.Resolve<IBuildManager>();
                var build = buildManager.GetBuildById(buildId, false, true);
                var setter = new VariableSetter(build.Variables);
                foreach (var kvp in variables)
                {
                    if (!setter.ValidateVariableValues(kvp.Key, kvp.Value, false, false))
                    {
                        isValid = false;
                        foreach (var message in setter.ErrorOrWarningMessages)
                        {
                            fails.Add(new ValidatedField(kvp.Key, message.Text));
                        }
                    }
                }

                if (session.Database.IsDirty())
                {
                    session.Database.RollbackTransaction();
                }

                if (!isValid)
                {
                    throw new ValidationException(
                        message: $"The following fields are not valid: ",
                        innerExceptions: fails);
                }
            }
        }

        /// <summary>
        /// Returns a quiet period either as seconds with `MinDateTimeUtc`, or as -1 with a UTC end
        /// timestamp when the unit is `EndTime`. A trigger with no unit gets (0, `MinDateTimeUtc`).
        /// </summary>
        public (int seconds, DateTime timeStampUtc) GetExpandedQuietPeriod(Trigger trigger)
        {
            if (!trigger.QuietPeriodUnit.HasValue)
                return (0, Constants.MinDateTimeUtc);

            var quietPeriodUnit = trigger.QuietPeriodUnit.Value;

            if (quietPeriodUnit == QuietPeriodUnits.EndTime)
            {
                // Get last time trigger finished
                // If trigger has never finished before, then use the current time instead
                var timeSpan = trigger.LastExecuted ?? DateTime.UtcNow;
                var timeSpanDateLocal = timeSpan.ToLocalTime();
                var endTimeLocal = trigger.QuietPeriodEndTime.ToLocalTime();
                // If the End Time today is before the date that the trigger was last executed, then quiet period should end tomorrow instead of today
                var currDateLocal = DateTime.Now.Date;
                // Today's date is combined with the configured time of day. For example, with an
                // end time of 02:00 and a last run today at 14:00, today's 02:00 is earlier, so
                // the period ends at 02:00 tomorrow. The `Kind` comes from the local value, so
                // `ToUniversalTime` converts from local time.
                var endTime = new DateTime(currDateLocal.Year, currDateLocal.Month, currDateLocal.Day, endTimeLocal.Hour, endTimeLocal.Minute, endTimeLocal.Second, endTimeLocal.Millisecond, endTimeLocal.Kind);

                if (endTime < timeSpanDateLocal)
                {
                    var tomorrow = currDateLocal.AddDays(1);
                    endTime = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, endTimeLocal.Hour, endTimeLocal.Minute, endTimeLocal.Second, endTimeLocal.Millisecond, endTimeLocal.Kind);
                }

                var endTimeUtc = endTime.ToUniversalTime();
                
                // Pass the UTC time back up to the trigger execution so that quiet period recordings can be fired later.
                return (-1, endTimeUtc);
            }

            var serverInfo = new RootDescriptor(0, _serverInfo.HostUrl, _serverInfo.HostName);
            var quietPeriodExpansionEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(trigger.Configuration.VariableNamespace), serverInfo);
            var quietPeriod = trigger.QuietPeriod;

            // The quiet period may contain variable expressions, which are expanded in the
            // configuration's variable namespace before being parsed as an integer.
            var expandedQuietPeriod = quietPeriodExpansionEngine.Expand(quietPeriod, true).ToString();

            // The expanded text is named in the warning only when expansion changed the value.
            var inconsistentWarning = expandedQuietPeriod == quietPeriod ? string.Empty : $"expands to '{expandedQuietPeriod}' which ";

            if (!int.TryParse(expandedQuietPeriod, out var quietPeriodInt))
            {
                _log.Warning("Build Trigger",
                    $"The quiet period '{quietPeriod}' for trigger '{trigger.Name}' of configuration '{trigger.Configuration.Project?.Name}:{trigger.Configuration.Name}' {inconsistentWarning}is not a valid integer. A quiet period of 0 will be used.");
                quietPeriodInt = 0;
            }

            int quietPeriodInSeconds;
            if (quietPeriodUnit == QuietPeriodUnits.Default)
            {
                // With the `Default` unit the seconds come from this server property instead. Any
                // text that does not parse as an integer, including "Default", gives 0 and a
                // warning.
                var quietPeriodSetting = _serverPropertyManager.GetPropertyValue("Server.RepositoryTrigger.QuietPeriodInSeconds", "Default");
                if (!int.TryParse(quietPeriodSetting, out quietPeriodInSeconds))
                {
                    _log.Warning("Build Trigger", $"The server property 'Server.RepositoryTrigger.QuietPeriodInSeconds' has an invalid value '{quietPeriodSetting}'. A quiet period of 0 will be used.");
                    quietPeriodInSeconds = 0;
                }
            }
            else
            {
                // Only `Minutes` is scaled. For example, 5 gives 5 × `SecondsPerMinute`; any other
                // unit is taken as seconds.
                quietPeriodInSeconds = quietPeriodUnit == QuietPeriodUnits.Minutes ? quietPeriodInt * Constants.Time.SecondsPerMinute : quietPeriodInt;
            }

            var timeStampUtc = Constants.MinDateTimeUtc;
            return (quietPeriodInSeconds, timeStampUtc);
        }
        #endregion
    }
}
