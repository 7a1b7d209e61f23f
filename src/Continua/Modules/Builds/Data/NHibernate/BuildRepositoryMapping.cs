/*
 * Maps the link between a build and one source repository, recording branch, tag, revision and
 * cache revision values and a count of commits since the latest branch tag.
 */
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// NHibernate mapping for the <see cref="BuildRepository"/> entity.
    /// </summary>
    internal class BuildRepositoryMapping : ClassMap<BuildRepository>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BuildRepositoryMapping"/> class.
        /// </summary>
        public BuildRepositoryMapping()
        {
            Table(TableNames.EscapeTableName("builds_buildrepository"));
            Cache.ReadWrite().IncludeNonLazy();
            Id(x => x.Id).Column("id").GeneratedBy.GuidComb();
            Map(x => x.CacheRevision).Column("CacheRevision").Length(256);
            Map(x => x.Branch).Column("Branch").Length(256).Nullable();
            Map(x => x.BranchDisplayName).Column("Branchdisplayname").Length(256).Nullable();
            Map(x => x.TagName).Column("Tagname").Length(256).Nullable();
            Map(x => x.Revision).Column("Revision").Length(256).Nullable();
            References(x => x.Repository).Column("RepositoryId").Cascade.None().Not.Nullable();
            // This reference is the owning side of the inverse BuildRepositories collection on
            // Build, so it must be set for BuildId to be written.
            References(x => x.Build).Column("BuildId").Cascade.None();
            Map(x => x.CommitsSinceLatestBranchTag).Not.Nullable();
            // The tag reference is nullable, but the commit count beside it is required, so the
            // count needs a value even when no tag is referenced.
            References(x => x.LatestBranchTag).Column("LatestBranchTagId").Cascade.None().Nullable();
        }
    }
}
