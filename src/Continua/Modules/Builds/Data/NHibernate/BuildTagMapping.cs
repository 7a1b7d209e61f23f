using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// NHibernate mapping for the <see cref="BuildTag"/> entity.
    /// </summary>
    internal class BuildTagMapping : ClassMap<BuildTag>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BuildTagMapping"/> class.
        /// </summary>
        public BuildTagMapping()
        {
            Table(TableNames.EscapeTableName("builds_buildtag"));
            Cache.ReadWrite().IncludeNonLazy();
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.Name).Not.Nullable().Length(128);
            Map(x => x.Type).Not.Nullable();
            
            // Both references are required; a tag saved without its build and configuration fails
            // on insert.
            References(x => x.Build).Column("buildid").Not.Nullable();
            References(x => x.Configuration).Column("configurationid").Not.Nullable();
        }
    }
}
