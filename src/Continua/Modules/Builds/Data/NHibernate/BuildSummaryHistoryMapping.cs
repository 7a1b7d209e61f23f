/*
 * Maps BuildSummaryHistory rows from builds_buildsummaryhistory_view onto an immutable entity.
 * Each property gets one column, and the pinning user is loaded as a many-to-one reference. The
 * column list matches BuildSummaryMapping property for property; the two differ only in the table
 * they read.
 */
using Continua.Core.Entities;
using Continua.Modules.Builds.BuildUI;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class BuildSummaryHistoryMapping : ClassMap<BuildSummaryHistory>
    {
        public BuildSummaryHistoryMapping()
        {
            Table("builds_buildsummaryhistory_view");
            Cache.ReadOnly().IncludeAll();
            // ReadOnly marks the entity immutable, so NHibernate issues no UPDATE for changed
            // properties, which fits the read-only cache strategy above.
            ReadOnly();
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
            // PinUser is loaded as a reference to another mapped entity rather than copied as
            // plain columns, so it follows that entity's own mapping.
            References(x => x.PinUser);
            Map(x => x.TotalTags);
            Map(x => x.FirstTagName);
            Map(x => x.FirstTagType);
            Map(x => x.Branches);
            Map(x => x.QuietPeriodExpiry);
        }
    }
}
