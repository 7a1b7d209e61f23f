/*
 * Tells Fluent NHibernate how a Build is stored: its scalar columns go in the build table, and it
 * holds references to configuration, user, trigger, repository, variable and workspace rows. It
 * also has child collections of stages, metrics, comments, tags, changesets, repositories and
 * artifacts. Cascade settings decide which related rows are saved or deleted with the build, and
 * the inverse flags decide which side writes each BuildId key.
 */
using System.Linq.Expressions;
using Continua.Modules.Builds.Metrics;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Type;
using Continua.Comments;
using Continua.Core.Entities;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class BuildMapping : ClassMap<Build>
    {
        public BuildMapping()
        {
            Table(TableNames.EscapeTableName("builds_build"));
            // Builds use the second-level cache with read-write concurrency, and IncludeNonLazy
            // leaves lazy properties out of the cached entries.
            Cache.ReadWrite().IncludeNonLazy();
            // Updates write only the columns that changed since the build was loaded.
            DynamicUpdate();

            // Ids come from a hi/lo table: the hi value lives in core_nh_hilo.nexthi on the row
            // where tablekey is 'Build', and with a max lo of 100 each fetched hi serves a block
            // of ids from memory.
            Id(x => x.Id).GeneratedBy.HiLo("core_nh_hilo", "nexthi", "100", "tablekey = 'Build'");
            Map(x => x.BuildNumber).Not.Nullable();
            Map(x => x.Version).Length(128).Not.Nullable();
            // UtcDateTimeType returns dates with DateTimeKind.Utc, and so do the other timestamp
            // columns mapped with it.
            Map(x => x.Created).Nullable().CustomType<UtcDateTimeType>();
            Map(x => x.LastContinued).Nullable().CustomType<UtcDateTimeType>();
            Map(x => x.Started).Nullable().CustomType<UtcDateTimeType>();
            Map(x => x.Finished).Nullable().CustomType<UtcDateTimeType>();
            Map(x => x.Queued).Nullable().CustomType<UtcDateTimeType>();
            Map(x => x.Pinned).Nullable().CustomType<UtcDateTimeType>();
            Map(x => x.PinComment).Length(256).Nullable();
            Map(x => x.Priority).Not.Nullable();
            References(x => x.StartedFromBuild).Column("StartedFromBuildId").Nullable();
            Map(x => x.SummaryState).Column("SummaryState").Not.Nullable();
            Map(x => x.BuildSuccess).Column("BuildSuccess").Not.Nullable();
            Map(x => x.OnlyNotifyTriggeringUser).Column("OnlyNotifyTriggeringUsers").Not.Nullable();
            Map(x => x.QuietPeriodLength).Column("QuietPeriodLength").Nullable();
            Map(x => x.QuietPeriodExpiry).Column("QuietPeriodExpiry").Nullable().CustomType<UtcDateTimeType>();
            Map(x => x.TimeOnQueue).Column("TimeOnQueue").Not.Nullable();
            Map(x => x.AccumulateChanges).Not.Nullable();
            Map(x => x.IsFeatureBranchBuild).Not.Nullable();
            Map(x => x.UsesDefaultBranch).Not.Nullable();
            Map(x => x.CleanedUp).Not.Nullable();
            Map(x => x.Counted).Not.Nullable();
            Map(x => x.HasNewChanges).Not.Nullable();
            Map(x => x.Branches).Length(10240).Nullable();

            Map(x => x.State).Column("State").Not.Nullable();
            Map(x => x.StatusMessage).Column("status_message").Length(10240).Nullable();
            Map(x => x.StatusDateTime).Column("status_datetime").Not.Nullable().CustomType<UtcDateTimeType>();

            Map(x => x.RunningActionId).Column("runningactionid").Nullable();
            Map(x => x.RunningActionName).Column("runningactionname").Nullable();
            Map(x => x.RunningActionType).Column("runningactiontype").Nullable();
            Map(x => x.RunningActionMessage).Column("runningactionmessage").Length(10240).Nullable();

            // With no cascade, the configuration version and configuration must already be
            // persisted, because saving a build never saves them.
            References(x => x.ConfigurationVersion).Column("ConfigurationVersionId").Cascade.None().Not.Nullable();
            References(x => x.Configuration).Column("ConfigurationId").Cascade.None().Not.Nullable();
            // The workspace is saved and deleted with the build and loaded eagerly with it, and a
            // WorkspaceId with no matching row loads as null rather than throwing.
            References(x => x.Workspace)
                .Cascade.All()
                .Nullable()
                .NotFound.Ignore()
                .Not.LazyLoad()
                .ForeignKey("WorkspaceId");
            References(x => x.StartedByUser).Column("UserId").Nullable();
            Map(x => x.StartedFromIPAddress).Length(128).Nullable();
            References(x => x.PinUser).Column("PinUserId").Nullable();
            References(x => x.StartedByTrigger).Column("TriggerId").Nullable();
            References(x => x.TriggeringRepository).Column("TriggeringRepositoryId").Nullable();
            References(x => x.Variables).Column("VariableNamespaceId").Cascade.All().Not.Nullable();

            // The collection is inverse, so each Stage's own build reference writes BuildId and
            // must be set; stages removed from the list are deleted as orphans.
            HasMany(x => x.Stages).Inverse().KeyColumn("BuildId").Not.KeyNullable().Cascade.AllDeleteOrphan();

            // Metrics are value components with no identity of their own; they are stored in
            // builds_buildmetric and returned sorted by Category.
            HasMany(x => x.Metrics)
                .Table("builds_buildmetric")
                .OrderBy("Category")
                .Cascade.AllDeleteOrphan()
                .Component(x =>
                    {
                        x.Map(m => m.Category).Length(128).Not.Nullable();
                        x.Map(m => m.Name).Length(128).Not.Nullable();
                        x.Map(m => m.Value).Not.Nullable();
                        x.Map(m => m.Type).Not.Nullable();
                    });

            HasMany(x => x.Comments)
                .Table("builds_buildcomments")
                .Cascade.AllDeleteOrphan()
                .Component(c =>
                {
                    c.Map(x => x.Hash).Not.Nullable();
                    c.References(x => x.User).Column("userid").Not.Nullable();
                    c.Map(x => x.PostDate).Column("postdate").Not.Nullable().CustomType<UtcDateTimeType>();
                    c.Map(x => x.LastEditedDate).Column("lastediteddate").Nullable().CustomType<UtcDateTimeType>();
                    c.References(x => x.LastEditedBy).Column("lasteditedbyid").Nullable();
                    c.Map(x => x.Message).Column("message").Length(10240).Not.Nullable();
                });

            // Tag membership is cached along with the build, and each BuildTag's own Build
            // reference writes BuildId.
            HasMany(x => x.Tags).Table("builds_buildtag").Inverse().KeyColumn("BuildId").Not.KeyNullable().Cascade.AllDeleteOrphan().Cache.ReadWrite().IncludeNonLazy();

            HasMany(x => x.Changesets)
                .Table("builds_buildchangeset")
                .KeyColumn("BuildId")
                .KeyNullable()
                .Inverse()
                .Cascade.AllDeleteOrphan();

            HasMany(x => x.BuildRepositories)
                .Table("builds_buildrepository")
                .KeyColumn("BuildId")
                .Not.KeyNullable()
                .Inverse()
                .Cascade.AllDeleteOrphan();

            // The collection is not inverse, so the build side owns BuildId; NHibernate may insert
            // an artifact and set its BuildId in a later update, which the nullable key allows.
            HasMany(x => x.Artifacts).Table("builds_artifact").KeyColumn("BuildId").KeyNullable().Cascade.AllDeleteOrphan();
            
            Map(x => x.RepoBranchHashCode).Nullable();
        }
    }
}
