using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// NHibernate mapping for the <see cref="BuildStatus"/> entity.
    /// </summary>
    internal class BuildStatusMapping : ClassMap<BuildStatus>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BuildStatusMapping"/> class.
        /// </summary>
        public BuildStatusMapping()
        {
            Table(TableNames.EscapeTableName("builds_buildstatus"));
            Cache.ReadWrite().IncludeNonLazy();
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.State).Not.Nullable();
            Map(x => x.Date).Not.Nullable().CustomType<UtcDateTimeType>();
            Map(x => x.Message).Length(1024).Nullable();
            // BuildId is a plain column, not a reference, so loading a status never loads its
            // build and the id is not checked by the mapping.
            Map(x => x.BuildId).Column("buildid").Not.Nullable();
        }
    }
}
