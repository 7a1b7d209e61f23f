/*
 * Decides whether a build-completed trigger may fire for a given build state change, and works out
 * which branch and revision each repository of the triggered build should use.
 * BuildCompletedTriggerCanRun keeps a process-wide list of keys, one per trigger name and build
 * id, under a lock. In once-per-build mode, this list stops the trigger from firing both while the
 * build awaits stage promotion and again when it finally completes. AutoMatchBranches reads the
 * plug-in's hidden matching setting and fills a branch map and a revision map.
 * GetTriggeringRevision finds each revision through a chain of fallbacks over the build's
 * changesets.
 */
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.Triggers.PlugIns
{
    public static class BuildCompletedTriggerHelper
    {
        /// <summary>
        /// Keys have the form "{triggerName}__Build__{buildId}" and are shared by every trigger in
        /// the process. A key is present only while a once-per-build trigger has already been
        /// counted for a build that is still in the promotion cycle.
        /// </summary>
        private static readonly List<string> _triggeredBuilds = new List<string>();
        /// <summary>
        /// All three accessors below take this lock, so the check-then-change steps inside each one
        /// are atomic. Calls across separate accessors are not atomic.
        /// </summary>
        private static readonly object _triggeredBuildsLock = new object();

        /// <summary>
        /// Adds the key only if it is absent, so the list never holds duplicates.
        /// </summary>
        private static void SetBuildTriggerAsTriggered(string key)
        {
            lock (_triggeredBuildsLock)
            {
                if (!_triggeredBuilds.Contains(key))
                    _triggeredBuilds.Add(key);
            }
        }

        private static void ClearBuildTriggerTriggered(string key)
        {
            lock (_triggeredBuildsLock)
            {
                if (_triggeredBuilds.Contains(key))
                    _triggeredBuilds.Remove(key);
            }
        }

        private static bool BuildTriggerHasTriggered(string key)
        {
            lock (_triggeredBuildsLock)
            {
                return _triggeredBuilds.Contains(key);
            }
        }

        /// <summary>
        /// Returns true when the trigger should fire, with message set to a short reason phrase.
        /// When a check refuses before the switch without setting message, message stays null. The
        /// key is also updated as a side effect, so call order across state changes matters.
        /// </summary>
        public static bool BuildCompletedTriggerCanRun(string triggerName, BuildCompletedTriggerPlugIn plugIn, Build build, BuildState previousState, out string message)
        {
            message = null;

            var buildState = build.State;
            int buildId = build.Id;

            // Because the trigger name is part of the key, two triggers watching the same build
            // are tracked independently.
            var key = $"{triggerName}__Build__{buildId}";

            var isPendingPromotion = build.State == BuildState.StagePendingPromotion;
            var isCancellingPromotion = previousState == BuildState.BuildCancellingPromotion;
            var wasPendingPromotion = previousState == BuildState.StagePendingPromotion;

            // Unset nullable options count as false here. Loaded normally fills them in before
            // this runs.
            bool allowMultipleTriggerEvents = plugIn.AllowMultipleTriggerEvents ?? false;
            bool triggerWhenBuildAwaitsPromotion = plugIn.TriggerWhenBuildAwaitsPromotion;
            bool triggerWhenStagePromotionTimesOut = plugIn.TriggerWhenStagePromotionTimesOut ?? false;

            // If the plugin is triggering once per build, mark the build as triggered once it has been in a pending promotion state
            // or has signed off at least 1 stage
            if (triggerWhenBuildAwaitsPromotion && !allowMultipleTriggerEvents && (previousState == BuildState.BuildCancellingPromotion ||
                                                                                previousState == BuildState.StagePendingPromotion ||
                                                                                build.Stages.Any(s => s.PromotedBy != null)))
            {
                // Example: a once-per-build trigger sees the build go from StagePendingPromotion
                // to a finished state. The key is set here whether or not the earlier pending
                // event fired, and the later check at the "already triggered" step then refuses
                // the completion event.
                SetBuildTriggerAsTriggered(key);
            }

            // This check runs after the marking above, so even a refused in-progress event can
            // record the key.
            if (!buildState.IsFinished())
            {
                message = "is not finished";
                return false;
            }

            // A change from one finished state to another, other than leaving pending promotion,
            // is not a new completion. The key is dropped so the list does not keep it.
            if (!wasPendingPromotion && previousState.IsFinished())
            {
                message = $"is has already finished";
                ClearBuildTriggerTriggered(key);
                return false;
            }

            // Reaching a pending-promotion state only counts when the plug-in opts in to firing on
            // it.
            if (isPendingPromotion && !triggerWhenBuildAwaitsPromotion)
            {
                message = $"is pending promotion";
                return false;
            }

            if (isCancellingPromotion && !triggerWhenStagePromotionTimesOut)
            {
                message = $"is cancelling promotion";
                ClearBuildTriggerTriggered(key);
                return false;
            }

            // If a once-per-build trigger that watches promotion sees the promotion cancelled, it
            // never fires for the cancellation itself. The key is removed because the build's
            // cycle is over.
            if (isCancellingPromotion && triggerWhenBuildAwaitsPromotion && !allowMultipleTriggerEvents)
            {
                ClearBuildTriggerTriggered(key);
                return false;
            }

            bool canTrigger = false;

            // There is no default branch. Any other TriggerOn value leaves canTrigger false.
            switch (plugIn.TriggerOn)
            {
                case TriggerOn.OnSuccess:
                    // A cancelled promotion counts as a match for OnSuccess as well as for
                    // OnFailure. This is reached only when TriggerWhenStagePromotionTimesOut is
                    // true.
                    if (isCancellingPromotion)
                    {
                        message = "finished after cancelling promotion";
                        canTrigger = true;
                    }
                    else if (buildState.IsSuccess())
                    {
                        message = isPendingPromotion ? "successfully pending promotion" : "successful";
                        canTrigger = true;
                    }
                    else
                    {
                        message = "was not successful";
                        canTrigger = false;
                    }
                    break;

                case TriggerOn.OnFailure:
                    if (isCancellingPromotion)
                    {
                        message = "finished after cancelling promotion";
                        canTrigger = true;
                    }
                    else if (buildState.IsFailureOrStopped())
                    {
                        message = "failed or stopped";
                        canTrigger = true;
                    }
                    else
                    {
                        message = isPendingPromotion ? "did not fail and is pending promotion" : "did not fail ";
                        canTrigger = false;
                    }
                    break;
                case TriggerOn.OnEither:
                    message = isCancellingPromotion ? "finished after cancelling promotion" : "finished";
                    canTrigger = true;
                    break;
            }

            // This blocks only a result that would otherwise fire. For example, the pending event
            // fires and stores the key, and then the completion event finds the key and is
            // refused.
            if (canTrigger
                && !allowMultipleTriggerEvents
                && BuildTriggerHasTriggered(key))
            {
                message = "has already triggered a build";
                canTrigger = false;
            }

            // Any event that is not pending promotion ends the cycle, so the key is removed even
            // when this call refused to fire. Only a pending event that fires in once-per-build
            // mode stores the key for later.
            if (!isPendingPromotion)
            {
                ClearBuildTriggerTriggered(key);
            }
            else if (canTrigger && !allowMultipleTriggerEvents)
            {
                SetBuildTriggerAsTriggered(key);
            }

            return canTrigger;
        }

        private enum AutoRepoMatch
        {
            Ignore = 0,
            Branch = 1,
            Revision = 2
        }

        /// <summary>
        /// Returns repository id to branch for every repository set to Branch or Revision that
        /// exists on the build. repoRevisions receives a revision only for Revision entries where
        /// one could be found. A blank setting, an empty array or a null parse result gives two
        /// empty maps.
        /// </summary>
        public static Dictionary<Guid, string> AutoMatchBranches(ILogger log, BuildCompletedTriggerPlugIn plugIn, Build build, out Dictionary<Guid, string> repoRevisions)
        {
            repoRevisions = new Dictionary<Guid, string>();
            var vcsBranches = new Dictionary<Guid, string>();

            if (string.IsNullOrWhiteSpace(plugIn.RepoAutoBranchMatches))
            {
                return vcsBranches;
            }

            log.Debug($"AutoMatchBranches", $"Repository auto-matching details are: { plugIn.RepoAutoBranchMatches }");

            // The setting holds a JSON array of repository-id and mode pairs. If an id repeats,
            // the later pair overwrites the earlier one in both maps.
            var matchRepoKVP = ObjectToJson.FromJson<KeyValuePair<Guid, string>[]>(plugIn.RepoAutoBranchMatches);

            if (matchRepoKVP == null || matchRepoKVP.Length < 1)
            {
                return vcsBranches;
            }

            foreach (var kvp in matchRepoKVP)
            {
                var repositoryId = kvp.Key;

                AutoRepoMatch autoRepoMatch;

                // Parsing ignores case, so "revision" and "Revision" both work. Values that fail
                // to parse are skipped just like Ignore.
                if (Enum.TryParse(kvp.Value, true, out autoRepoMatch) && autoRepoMatch != AutoRepoMatch.Ignore)
                {
                    log.Debug($"AutoMatchBranches", $"Matching changeset for repository with id {repositoryId} by {autoRepoMatch}");
                    
                    var matchRepo = build.BuildRepositories.FirstOrDefault(r => r.Repository.Id == repositoryId);

                    if (matchRepo == null)
                    {
                        log.Debug($"AutoMatchBranches", $"Build repository with id {repositoryId} not found");
                        continue;
                    }

                    log.Debug($"AutoMatchBranches", $"Branch to match for repository with id {repositoryId} is: { matchRepo.Branch }");

                    // The branch is recorded before the revision lookup, so a Revision entry whose
                    // lookup returns nothing still matches by branch.
                    vcsBranches[repositoryId] = matchRepo.Branch;

                    if (autoRepoMatch == AutoRepoMatch.Revision)
                    {
                        var rev = GetTriggeringRevision(log, build, matchRepo);
                        if (!string.IsNullOrWhiteSpace(rev))
                        {
                            log.Debug("AutoMatchBranches", $"Revision to match for repository with id {repositoryId} is: { rev }");
                            repoRevisions[repositoryId] = rev;
                        }
                    }
                }
            }

            return vcsBranches;
        }

        /// <summary>
        /// Tries each source in turn and returns the first hit. The order is a pinned revision,
        /// then a to-build changeset with the same cache revision, then any build changeset with
        /// the same cache revision, then the last to-build changeset, then the last build
        /// changeset. If none match, it returns null.
        /// </summary>
        private static string GetTriggeringRevision(ILogger log, Build build, BuildRepository triggeringRepo)
        {
            // We need to find the triggering changeset. Which one this is unfortunately is not obvious, because there might be multiple triggering changesets from the same build, or
            // multiple pending revisions that correspond to the same build. We match on the repository, branch and cache revision here to find the changeset.

            // Someone specified a revision in the trigger settings itself, and it is meant to override everything else. We can just use it directly.
            var pinnedRevision = triggeringRepo.Revision;
            if (!string.IsNullOrWhiteSpace(pinnedRevision))
            {
                return pinnedRevision;
            }

            var triggeringRepository = triggeringRepo.Repository.Name;
            var triggeringRepositoryId = triggeringRepo.Repository.Id;
            var triggeringBranch = triggeringRepo.Branch;
            var triggeringCacheRevision = triggeringRepo.CacheRevision;

            var repNameAndId = $"repository '{triggeringRepository}' with id {triggeringRepositoryId}";
            log.Debug("AutoMatchBranches", $"Revision not specified for repository '{triggeringRepository}' with id {triggeringRepositoryId}");

            //some changes cause builds to trigger but don't pass them in to be built. (An example is the updated lastknownbuild fields from the agent)
            var changesInTriggeringBuild = build.Changesets.Where(bcs => bcs.ToBuild).Select(bcs => bcs.Changeset).ToList();

            // A changeset with no repository never matches the id. Filtering by branch path as
            // well keeps changes from other branches of the same repository out.
            var associatedChangesets = changesInTriggeringBuild.Where(cs => cs.Repository?.Id == triggeringRepositoryId && cs.Branch?.Path == triggeringBranch).ToList();

            log.Debug("AutoMatchBranches", $"There are {associatedChangesets.Count} build changesets are marked 'to build' with matching repo and branch");
            
            Changeset possibleTriggeringChangeset = null;

            // If the changeset that triggered the build is associated with the build, the repository id, branch and the cache revision are going to match that one
            // The revision won't match because it is the triggering revision for which we are trying to find a value.
            if (!string.IsNullOrWhiteSpace(triggeringCacheRevision))
            {
                // When several changesets share the cache revision, the last one in OrderByLatest
                // order is taken.
                possibleTriggeringChangeset = associatedChangesets                                    
                                              .Where(cs => cs.CacheRevision == triggeringCacheRevision)
                                              .OrderByLatest()
                                              .LastOrDefault();

                if (possibleTriggeringChangeset != null)
                {
                    log.Debug("AutoMatchBranches", $"Changeset marked 'to build' found for { repNameAndId } with matching repo, branch '{ triggeringBranch }' and cache revision { triggeringCacheRevision }");
                    return possibleTriggeringChangeset.VCSRevision;
                }
            }

            // In theory there should be a changeset that triggered the build
            // Get all changesets that are in the build
            var changesOnBuild = build.Changesets.Select(bcs => bcs.Changeset).Where(cs => cs.Repository?.Id == triggeringRepositoryId && cs.Branch?.Path == triggeringBranch).ToList();

            log.Debug("AutoMatchBranches", $"There are {changesOnBuild.Count} build changesets with matching {repNameAndId} and branch '{ triggeringBranch }'");

            // If the triggering cache revision matches any of the changeset cache revisions on the build
            if (!string.IsNullOrWhiteSpace(triggeringCacheRevision))
            {
                // This second pass widens the search to changesets not marked to build, still
                // matching on repository, branch and cache revision.
                possibleTriggeringChangeset = changesOnBuild.Where(cs => cs.CacheRevision == triggeringCacheRevision)
                                                            .OrderByLatest()
                                                            .LastOrDefault();

                if (possibleTriggeringChangeset != null)
                {
                    log.Debug("AutoMatchBranches", $"Changeset found for { repNameAndId } with matching repo id, branch '{ triggeringBranch }' and cache revision { triggeringCacheRevision }");
                    return possibleTriggeringChangeset.VCSRevision;
                }
            }

            // Otherwise pick the latest changeset marked 'to build', falling back to the latest changeset on the build.

            possibleTriggeringChangeset = associatedChangesets.OrderByLatest().LastOrDefault();
            if (possibleTriggeringChangeset != null)
            {
                log.Debug("AutoMatchBranches", $"Latest changeset marked 'to build' used as revision for { repNameAndId } with matching repo id and branch '{ triggeringBranch }'");
                return possibleTriggeringChangeset.VCSRevision;
            }

            // This is the final fallback and ignores the cache revision entirely.
            possibleTriggeringChangeset = changesOnBuild.OrderByLatest().LastOrDefault();
            if (possibleTriggeringChangeset != null)
            {
                log.Debug("AutoMatchBranches", $"Latest changeset used as revision for { repNameAndId } with matching repo id and branch '{ triggeringBranch }'");
                return possibleTriggeringChangeset.VCSRevision;
            }

            log.Debug("AutoMatchBranches", $"No changeset with matching repo id and branch '{ triggeringBranch }' found for { repNameAndId }");

            return null;
        }
    }
}
