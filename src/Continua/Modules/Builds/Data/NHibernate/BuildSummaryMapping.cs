/*
 * Maps BuildSummary onto builds_buildsummary_view with the same properties as
 * BuildSummaryHistoryMapping. Only the table name differs. The entity is immutable and kept in
 * NHibernate's read-only second-level cache, so sessions only ever read it.
 */
using Continua.Core.Entities;
using Continua.Modules.Builds.BuildUI;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class BuildSummaryMapping : ClassMap<BuildSummary>
    {
        public BuildSummaryMapping()
        {
            Table("builds_buildsummary_view");
            ReadOnly();
            // IncludeAll puts lazy properties into the cache as well, so touching them on a cached
            // summary needs no extra query.
            Cache.ReadOnly().IncludeAll();
            Id(x => x.Id);

            Map(x => x.Finished);
            Map(x => x.Started);
            Map(x => x.Created);
            Map(x => x.BuildNumber);
            Map(x => x.Version);
            Map(x => x.BuildState);
            Map(x => x.SummaryState);
            Map(x => x.TimeOnQueue);
            Map(x => x.ConfigurationName);
            Map(x => x.ConfigurationId);
            Map(x => x.ArtifactCount);
            Map(x => x.ChangesetCount);
            Map(x => x.UserName);
            Map(x => x.FirstName);
            Map(x => x.LastName);
            Map(x => x.TriggerName);
            Map(x => x.Pinned);
            Map(x => x.PinComment);
            References(x => x.PinUser);
            Map(x => x.TotalTags);
            Map(x => x.FirstTagName);
            Map(x => x.FirstTagType);
            Map(x => x.Branches);
            Map(x => x.QuietPeriodExpiry);
        }
    }
}
