/*
 * Holds an in-memory view of one configuration's builds, split into lists by summary state and by
 * outcome, along with derived statistics, the current and last finished build, and a securable
 * identity whose parent is its project. UpdateBuilds rebuilds every list from a full snapshot,
 * while UpdateBuild, RemoveBuild, BuildPinnedUnPinned and BuildTagged apply single-build changes
 * in place. UpdateBuilds, UpdateBuild and RemoveBuild then call UpdateLastBuild and the private
 * UpdateStatistics in that order and stamp LastUpdated, which alongside LastHit records when the
 * item last changed and was last hit. Clone hands out a copy whose lists are new but whose
 * BuildSummary objects are shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Constants;

namespace Continua.Modules.Builds.BuildUI.Cache
{
    public class ConfigCacheItem : ISecurable
    {
        public ConfigCacheItem(Guid id, string name)
        {
            Id = id;
            Name = name;
            // LastHit starts at creation, while LastUpdated starts at Constants.MinDateTimeLocal
            // and keeps it until a list or statistics change stamps the current time.
            LastHit = DateTime.Now;
            LastUpdated = Constants.MinDateTimeLocal;

            InitialisingBuilds = new List<BuildSummary>();
            QueuedBuilds = new List<BuildSummary>();
            RunningBuilds = new List<BuildSummary>();
            CompletedBuilds = new List<BuildSummary>();
            PendingPromotionBuilds = new List<BuildSummary>();
            SuccessfulBuilds = new List<BuildSummary>();
            FailedBuilds = new List<BuildSummary>();
            StoppedBuilds = new List<BuildSummary>();
            
            Statistics = new ConfigurationStatisticsDTO();
        }

        public Guid Id { get; }

        public string Name { get; }

        /// <summary>
        /// Each count property recounts its list on every read, so it reflects the list as it is at
        /// that moment.
        /// </summary>
        public int RunningCount => RunningBuilds.Count();

        public int QueuedCount => QueuedBuilds.Count();

        public int InitialisingCount => InitialisingBuilds.Count();

        public int PendingPromotionCount => PendingPromotionBuilds.Count();

        public bool EnableQueueBuildButton { get; set; }
        public bool EnableQuickStartBuildButton { get; set; }

        public Guid ProjectId { get; set; }

        public BuildSummary LastBuild { get; set; }

        public BuildSummary LastFinishedBuild { get; set; }

        public List<BuildSummary> InitialisingBuilds { get; private set; }

        public List<BuildSummary> QueuedBuilds { get; private set; }

        public List<BuildSummary> RunningBuilds { get; private set; }

        public List<BuildSummary> CompletedBuilds { get; private set; }

        public List<BuildSummary> PendingPromotionBuilds { get; private set; }

        public List<BuildSummary> SuccessfulBuilds { get; private set; }

        public List<BuildSummary> StoppedBuilds { get; private set; }

        public List<BuildSummary> FailedBuilds { get; private set; }

        /// <summary>
        /// Builds a new list in a fixed order: running, queued, initialising, then completed; the
        /// pending-promotion and outcome lists are not included.
        /// </summary>
        public List<BuildSummary> SummaryBuilds()
        {
            var builds = new List<BuildSummary>();
            builds.AddRange(RunningBuilds);
            builds.AddRange(QueuedBuilds);
            builds.AddRange(InitialisingBuilds);
            builds.AddRange(CompletedBuilds);
            return builds;
        }

        /// <summary>
        /// The copy gets new lists via ToList, so adding or removing builds in one item does not
        /// affect the other, but the BuildSummary objects are the same instances, so pin and tag
        /// edits made through either item show in both.
        /// </summary>
        public ConfigCacheItem Clone()
        {
            var clone = new ConfigCacheItem(Id, Name)
                            {
                                InitialisingBuilds = InitialisingBuilds.ToList(),
                                RunningBuilds = RunningBuilds.ToList(),
                                QueuedBuilds = QueuedBuilds.ToList(),
                                CompletedBuilds = CompletedBuilds.ToList(),
                                SuccessfulBuilds = SuccessfulBuilds.ToList(),
                                StoppedBuilds = StoppedBuilds.ToList(),
                                FailedBuilds = FailedBuilds.ToList(),
                                PendingPromotionBuilds = PendingPromotionBuilds.ToList(),
                                LastBuild = LastBuild,
                                LastFinishedBuild = LastFinishedBuild,
                                EnableQueueBuildButton = EnableQueueBuildButton,
                                EnableQuickStartBuildButton = EnableQuickStartBuildButton,
                                ProjectId = ProjectId
                            };

            // Statistics are cloned and then recomputed from the copy's CompletedBuilds;
            // LastUpdated is reassigned afterwards because UpdateStatistics stamps the current
            // time, which would otherwise make the copy look newer than its source.
            clone.UpdateStatistics((ConfigurationStatisticsDTO)Statistics.Clone());
            clone.LastUpdated = LastUpdated;
            return clone;
        }

        /// <summary>
        /// Replaces the statistics object, then overwrites its BuildTimes, TimeOnQueue and
        /// HasBuildsToStop from the current lists, so those fields in the passed value are not
        /// kept.
        /// </summary>
        public void UpdateStatistics(ConfigurationStatisticsDTO value)
        {
            Statistics = value;
            UpdateStatistics();
            LastUpdated = DateTime.Now;
        }

        private void UpdateStatistics()
        {
            // Clearing first makes each recompute start fresh; without it the per-build entries
            // would pile up on every update.
            Statistics.TimeOnQueue.Clear();
            Statistics.BuildTimes.Clear();

            foreach (var build in CompletedBuilds)
            {
                // A build with no Started time gets 0 ms. Otherwise its time is the sum of its
                // stages' durations, with a stage that started but has not finished counted up to
                // DateTime.UtcNow, and stages not started adding nothing. Example: stages of 2 and
                // 3 minutes give 300000 ms.
                TimeSpan? buildTime = null;
                if (build.Started != null)
                {
                    buildTime = new TimeSpan(0);
                    foreach (var stage in build.Stages)
                    {
                        if (stage.Started != null && stage.Finished != null)
                            buildTime += stage.Finished.Value - stage.Started.Value;
                        else if (stage.Started != null)
                            buildTime += DateTime.UtcNow - stage.Started.Value;
                    }
                }
                var timeInMilli = !buildTime.HasValue ? 0 : (long) buildTime.Value.TotalMilliseconds;

                // The sign carries the outcome: a Finished build whose state is a failure or stop
                // is stored negative, so the 300000 ms build above becomes -300000, while
                // successful and Completing builds stay positive.
                if (build.SummaryState == BuildSummaryState.Finished && build.BuildState.IsFailureOrStopped())
                {
                    timeInMilli = timeInMilli*-1;
                }
                Statistics.BuildTimes.Add(timeInMilli);
                Statistics.TimeOnQueue.Add(build.TimeOnQueue);
            }

            // CompletedBuilds is kept newest-first, so reversing puts both series in
            // oldest-to-newest order, and index i of BuildTimes and TimeOnQueue still refers to
            // the same build.
            Statistics.BuildTimes = Statistics.BuildTimes.Reverse().ToList();
            Statistics.TimeOnQueue = Statistics.TimeOnQueue.Reverse().ToList();

            // True when any build is initialising, queued, running or pending promotion.
            Statistics.HasBuildsToStop = RunningCount + QueuedCount + InitialisingCount + PendingPromotionCount > 0;
        }

        /// <summary>
        /// Picks the build to show as current: the most recently started running build, else the
        /// newest queued one by Started then Created, else the newest initialising one that is not
        /// Resumed; if none is found, the last finished build stands in.
        /// </summary>
        private void UpdateLastBuild()
        {
            BuildSummary lastBuild = null;
            if (RunningCount > 0)
            {
                lastBuild = RunningBuilds.Where(x => x.SummaryState == BuildSummaryState.Running).OrderByDescending(x => x.Started).FirstOrDefault();
            }
            else if (QueuedCount > 0)
            {
                lastBuild = QueuedBuilds.Where(x => x.SummaryState == BuildSummaryState.Queued).OrderByDescending(x => x.Started).ThenByDescending(x => x.Created).FirstOrDefault();
            }
            else if (InitialisingCount > 0)
            {
                lastBuild = InitialisingBuilds.Where(x => x.SummaryState == BuildSummaryState.Initial && x.BuildState != BuildState.Resumed).OrderByDescending(x => x.Created).FirstOrDefault();
            }

            // Only Finished builds count, not Completing ones; when CompletedBuilds holds no
            // Finished build, the previous LastFinishedBuild is kept rather than cleared, which is
            // why RemoveBuild clears it itself.
            var lastFinishedBuild = CompletedBuilds.Where(x => x.SummaryState == BuildSummaryState.Finished).OrderByDescending(x => x.Finished).FirstOrDefault();
            if (lastFinishedBuild != null)
            {
                LastFinishedBuild = lastFinishedBuild;
            }

            LastBuild = lastBuild ?? LastFinishedBuild;
        }

        public void UpdateBuild(BuildSummary build)
        {
            // The build is first removed from every list by Id, so a build that changes state ends
            // up only in the lists matching its new state instead of its old ones as well.
            InitialisingBuilds.RemoveAll(x => x.Id == build.Id);
            QueuedBuilds.RemoveAll(x => x.Id == build.Id);
            RunningBuilds.RemoveAll(x => x.Id == build.Id);
            CompletedBuilds.RemoveAll(x => x.Id == build.Id);
            PendingPromotionBuilds.RemoveAll(x => x.Id == build.Id);
            SuccessfulBuilds.RemoveAll(x => x.Id == build.Id);
            FailedBuilds.RemoveAll(x => x.Id == build.Id);
            StoppedBuilds.RemoveAll(x => x.Id == build.Id);

            switch (build.SummaryState)
            {
                case BuildSummaryState.Initial:
                    // New entries go to the front; the Initial, Queued and Running lists are not
                    // re-sorted or capped here.
                    InitialisingBuilds.Insert(0, build);
                    break;
                case BuildSummaryState.Queued:
                    QueuedBuilds.Insert(0, build);
                    break;
                case BuildSummaryState.Running:
                    RunningBuilds.Insert(0, build);
                    break;
                case BuildSummaryState.Finished:
                case BuildSummaryState.Completing:
                    
                    // Finished and Completing builds go into CompletedBuilds, which is then sorted
                    // by Finished newest-first and cut to 10, so a build older than the ten
                    // already held drops out at once; the same instance also goes into at most one
                    // outcome list below.
                    CompletedBuilds.Insert(0, build);
                    CompletedBuilds = CompletedBuilds.OrderByDescending(x => x.Finished).Take(10).ToList();
                    switch (build.BuildState)
                    {
                        // Unlike the other outcome lists, pending promotion is neither re-sorted
                        // nor capped.
                        case BuildState.StagePendingPromotion:
                            // Add the item to the front of our list
                            PendingPromotionBuilds.Insert(0, build);
                            break;
                        case BuildState.BuildCompleted:
                            SuccessfulBuilds.Insert(0, build);
                            SuccessfulBuilds = SuccessfulBuilds.OrderByDescending(x => x.Finished).Take(10).ToList();
                            break;
                        case BuildState.BuildFailed:
                        case BuildState.BuildError:
                            FailedBuilds.Insert(0, build);
                            FailedBuilds = FailedBuilds.OrderByDescending(x => x.Finished).Take(10).ToList();
                            break;
                        case BuildState.BuildStopping:
                        case BuildState.BuildStoppedByUser:
                            StoppedBuilds.Insert(0, build);
                            StoppedBuilds = StoppedBuilds.OrderByDescending(x => x.Finished).Take(10).ToList();
                            break;
                    }
                    break;
            }
            UpdateLastBuild();
            UpdateStatistics();
            LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// Copies the pin details onto the cached summary when one is found; LastUpdated is stamped
        /// even when the build is not cached.
        /// </summary>
        public void BuildPinnedUnPinned(int buildId, DateTime? pinned, Guid? pinUserId, string firstName, string lastName, string comment, string userName, string email)
        {
            BuildSummary item = FindBuildSummaryInLists(buildId);

            if (item != null)
            {
                item.Pinned = pinned;
                item.PinUserId = pinUserId;
                item.PinFirstName = firstName;
                item.PinLastName = lastName;
                item.PinComment = comment;
                item.PinUserName = userName;
                item.PinEmail = email;
            }
            LastUpdated = DateTime.Now;
        }

        public void BuildTagged(int buildId, string firstTag, int tagCount)
        {
            BuildSummary item = FindBuildSummaryInLists(buildId);

            if (item != null)
            {
                item.FirstTagName = firstTag;
                item.TotalTags = tagCount;
            }
            LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// Searches the lists in a fixed order and returns the first match or null. Because a
        /// completed build is the same object in CompletedBuilds and in its outcome list, changing
        /// the first match updates both.
        /// </summary>
        private BuildSummary FindBuildSummaryInLists(int buildId)
        {
            BuildSummary item = RunningBuilds.FirstOrDefault(x => x.Id == buildId)
                                ?? InitialisingBuilds.FirstOrDefault(x => x.Id == buildId)
                                ?? QueuedBuilds.FirstOrDefault(x => x.Id == buildId)
                                ?? CompletedBuilds.FirstOrDefault(x => x.Id == buildId)
                                ?? PendingPromotionBuilds.FirstOrDefault(x => x.Id == buildId)
                                ?? SuccessfulBuilds.FirstOrDefault(x => x.Id == buildId)
                                ?? FailedBuilds.FirstOrDefault(x => x.Id == buildId)
                                ?? StoppedBuilds.FirstOrDefault(x => x.Id == buildId);
            return item;
        }

        /// <summary>
        /// Replaces every list from a full snapshot rather than merging: Initial and Queued are
        /// ordered by BuildNumber, Running by Started, and completed lists by Finished, newest
        /// first. CompletedBuilds and the outcome lists keep at most 10, but PendingPromotionBuilds
        /// draws on all completed builds without a cap.
        /// </summary>
        public void UpdateBuilds(IList<BuildSummary> builds)
        {
            InitialisingBuilds = builds.Where(x => x.SummaryState == BuildSummaryState.Initial).OrderByDescending(x => x.BuildNumber).ToList();
            QueuedBuilds = builds.Where(x => x.SummaryState == BuildSummaryState.Queued).OrderByDescending(x => x.BuildNumber).ToList();
            RunningBuilds = builds.Where(x => x.SummaryState == BuildSummaryState.Running).OrderByDescending(x => x.Started).ToList();
            var completed = builds.Where(x => x.SummaryState == BuildSummaryState.Finished || x.SummaryState == BuildSummaryState.Completing);
            CompletedBuilds = completed.OrderByDescending(x => x.Finished).Take(10).ToList();

            PendingPromotionBuilds = completed.Where(x => x.BuildState == BuildState.StagePendingPromotion).OrderByDescending(x => x.Finished).ToList();
            // LastFinishedBuild is set straight from the snapshot and becomes null when it holds
            // no Finished build, unlike UpdateLastBuild, which keeps an older value.
            LastFinishedBuild = builds.Where(x => x.SummaryState == BuildSummaryState.Finished).OrderByDescending(x => x.Finished).FirstOrDefault();

            SuccessfulBuilds = completed.Where(x => x.BuildState == BuildState.BuildCompleted).OrderByDescending(x => x.Finished).Take(10).ToList();
            FailedBuilds = completed.Where(x => x.BuildState == BuildState.BuildFailed || x.BuildState == BuildState.BuildError).OrderByDescending(x => x.Finished).Take(10).ToList();
            StoppedBuilds = completed.Where(x => x.BuildState == BuildState.BuildStoppedByUser).OrderByDescending(x => x.Finished).Take(10).ToList();

            UpdateLastBuild();
            UpdateStatistics();
            LastUpdated = DateTime.Now;
        }

        public void RemoveBuild(int buildId)
        {
            InitialisingBuilds.RemoveAll(x => x.Id == buildId);
            QueuedBuilds.RemoveAll(x => x.Id == buildId);
            RunningBuilds.RemoveAll(x => x.Id == buildId);
            CompletedBuilds.RemoveAll(x => x.Id == buildId);
            PendingPromotionBuilds.RemoveAll(x => x.Id == buildId);
            SuccessfulBuilds.RemoveAll(x => x.Id == buildId);
            FailedBuilds.RemoveAll(x => x.Id == buildId);
            StoppedBuilds.RemoveAll(x => x.Id == buildId);
            // Clearing this before UpdateLastBuild matters because UpdateLastBuild keeps the old
            // LastFinishedBuild when it finds no replacement, which would leave the removed build
            // in place.
            if (LastFinishedBuild != null && LastFinishedBuild.Id == buildId)
            {
                LastFinishedBuild = null;
            }
            UpdateLastBuild();
            UpdateStatistics();
            LastUpdated = DateTime.Now;
        }

        public ConfigurationStatisticsDTO Statistics { get; private set; }

        public DateTime LastHit { get; set; }

        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Marks the item as hit without changing LastUpdated.
        /// </summary>
        public void RecordHit()
        {
            LastHit = DateTime.Now;
        }

        public void RecordUpdate()
        {
            LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// A new LiteSecurable is built on every read from the current ProjectId, making the owning
        /// project this configuration's parent.
        /// </summary>
        public virtual ISecurable ParentSecurable
        {
            get { return new LiteSecurable(ProjectId, SecurableType.Project); }
        }

        public virtual SecurableType GetSecurableType()
        {
            return SecurableType.Configuration;
        }

        public virtual string GetSecurableName()
        {
            return Name;
        }

    }
}
