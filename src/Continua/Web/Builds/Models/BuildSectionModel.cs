using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// A build with what one tab of the build page shows of it.
    /// </summary>
    public class BuildSectionModel
    {
        public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            TimeZoneOffsetInfo = timeZoneOffsetInfo;
            Issues = new List<IssueDTO>();
            Artifacts = PageableEnumeration<ArtifactDTO>.Empty;
            Comments = new List<CommentModel>();
        }

        public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, BuildDTO build) : this(timeZoneOffsetInfo)
        {
            Build = build;
        }

        public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, BuildDTO build, IEnumerable<IssueDTO> issues) : this(timeZoneOffsetInfo, build)
        {
            Issues = issues ?? new List<IssueDTO>();
        }

        public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, BuildDTO build, PageableEnumeration<ArtifactDTO> artifacts) : this(timeZoneOffsetInfo, build)
        {
            Artifacts = artifacts ?? PageableEnumeration<ArtifactDTO>.Empty;
        }

        /// <summary>
        /// stageId is the stage the log tab opens at, or null for the whole build.
        /// </summary>
        public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, BuildDTO build, Guid? stageId) : this(timeZoneOffsetInfo, build)
        {
            StageId = stageId;
        }

        public TimeZoneOffsetInfo TimeZoneOffsetInfo { get; }

        public BuildDTO Build { get; set; }

        public IEnumerable<IssueDTO> Issues { get; set; }

        public PageableEnumeration<ArtifactDTO> Artifacts { get; set; }

        public Guid? StageId { get; set; }

        public IEnumerable<CommentModel> Comments { get; set; }

        /// <summary>
        /// Whether a successful stage with warnings is shown as such.
        /// </summary>
        public bool ShowStageWarnings { get; set; }

        public UnitTestsSummary UnitTestSummary => new UnitTestsSummary(Build?.Metrics ?? new List<MetricTotalDTO>());

        public IEnumerable<BuildStatusDTO> StatusHistory => Build?.StatusHistory ?? Enumerable.Empty<BuildStatusDTO>();
    }
}
