using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// Provides a common list of items for <see cref="IndexViewModel"/> and other views
    /// </summary>
    public class SectionModel
    {
        /// <summary>
        /// Constructor for <see cref="SectionModel"/>
        /// </summary>
        /// <param name="timeZoneOffsetInfo"></param>
        public SectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            // This constructor starts every collection empty rather than null, so views can
            // enumerate them without null checks.
            TimeZoneOffsetInfo = timeZoneOffsetInfo;
            RunningBuilds = new List<BuildDTO>();
            QueuedBuilds = new List<BuildDTO>();
            CompletedBuilds = new List<BuildDTO>();
            // The shared Empty instances stand for history and change sets when nothing has been
            // loaded for them.
            HistoryBuilds = PageableEnumeration<BuildDTO>.Empty;
            ChangeSets = PageableEnumeration<ChangesetDTO>.Empty;
        }

        /// <summary>
        /// Constructor for <see cref="SectionModel"/>
        /// </summary>
        /// <param name="timeZoneOffsetInfo">time zone offset information required to display times</param>
        /// <param name="summary">summary of latest build information</param>
        public SectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, GlobalSummaryDTO summary)
        {
            TimeZoneOffsetInfo = timeZoneOffsetInfo;
            // Running builds are shown in build-number order, lowest first.
            RunningBuilds = summary.SummaryBuilds.Where(x => x.SummaryState == BuildSummaryState.Running).OrderBy(x => x.BuildNumber);
            // A stopped build that was not cancelled is listed under queued builds, while a
            // cancelled stopped build falls into none of the three lists.
            QueuedBuilds = summary.SummaryBuilds.Where(x => x.SummaryState == BuildSummaryState.Queued || (x.SummaryState == BuildSummaryState.Stopped && x.State != BuildState.BuildStoppedByUser)).OrderBy(x => x.BuildNumber);
            // Crashed builds are grouped with completed ones, and the most recently finished build
            // comes first.
            CompletedBuilds = summary.SummaryBuilds.Where(x => x.SummaryState == BuildSummaryState.Crashed || x.SummaryState == BuildSummaryState.Finished).OrderByDescending(x => x.Finished);
            // This constructor leaves ChangeSets and Activities null because it does not chain to
            // the empty constructor. The three filters are deferred queries, so they read
            // SummaryBuilds again each time they are enumerated.
            HistoryBuilds = summary.HistoryBuilds;
        }

        /// <summary>
        /// Constructor for <see cref="SectionModel"/>
        /// </summary>
        /// <param name="timeZoneOffsetInfo">time zone offset information required to display times</param>
        /// <param name="summary">summary of latest build information</param>
        /// <param name="activities">activities</param>
        public SectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, GlobalSummaryDTO summary, IEnumerable<ActivityDTO> activities):this(timeZoneOffsetInfo, summary)
        {
            // The summary constructor runs first, so the build lists are already set when
            // Activities is assigned.
            Activities = activities;
        }

        /// <summary>
        /// Constructor for <see cref="SectionModel"/>
        /// </summary>
        /// <param name="timeZoneOffsetInfo">time zone offset information required to display times</param>
        /// <param name="historyBuilds">paged build history</param>
        public SectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, PageableEnumeration<BuildDTO> historyBuilds):this(timeZoneOffsetInfo)
        {
            // Chaining to the first constructor keeps the build lists and ChangeSets empty while
            // the given page replaces the empty history.
            HistoryBuilds = historyBuilds;
        }

        /// <summary>
        /// The activities associated with the project
        /// </summary>
        public IEnumerable<ActivityDTO> Activities { get; set; }

        /// <summary>
        /// The collection of running builds
        /// </summary>
        public IEnumerable<BuildDTO> RunningBuilds { get; set; }

        /// <summary>
        /// The collection of queued builds
        /// </summary>
        public IEnumerable<BuildDTO> QueuedBuilds { get; set; }

        /// <summary>
        /// The collection of completed builds
        /// </summary>
        public IEnumerable<BuildDTO> CompletedBuilds { get; set; }

        /// <summary>
        /// Paged list of build history
        /// </summary>
        public PageableEnumeration<BuildDTO> HistoryBuilds { get; set; }

        /// <summary>
        /// The change sets
        /// </summary>        
        public PageableEnumeration<ChangesetDTO> ChangeSets { get; set; }

        /// <summary>
        /// Time zone offset information required to display dates and time appropriately
        /// </summary>
        public TimeZoneOffsetInfo TimeZoneOffsetInfo { get; }
    }
}
