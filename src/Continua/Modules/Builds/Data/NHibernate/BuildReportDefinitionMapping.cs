/*
 * Maps a BuildReportDefinition to the builds_buildreportdef table, with a GUID key, a required
 * configuration reference, and columns for its name, file and settings.
 */
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// NHibernate mapping for the <see cref="BuildReportDefinition"/> entity.
    /// </summary>
    internal class BuildReportDefinitionMapping : ClassMap<BuildReportDefinition>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BuildReportDefinitionMapping"/> class.
        /// </summary>
        public BuildReportDefinitionMapping()
        {
            Table(TableNames.EscapeTableName("builds_buildreportdef"));
            Cache.ReadWrite().IncludeNonLazy();
            // GuidComb generates sequentially ordered GUIDs in the application, so inserts need no
            // key from the database.
            Id(x => x.Id, "id").GeneratedBy.GuidComb();
            Map(x => x.Name, "name").Not.Nullable().Length(128);
            Map(x => x.Description, "description").Length(256);
            Map(x => x.Enabled, "enabled");
            Map(x => x.Archived, "archived").Not.Nullable();
            Map(x => x.Filename, "filename").Not.Nullable().Length(1024);
            References(x => x.Configuration).Cascade.None().Not.Nullable();
            Map(x => x.RunOrder);
            Map(x => x.Created).CustomType<UtcDateTimeType>();
            // 10485760 is 10 × 1024 × 1024 characters; no nullability is set, so the default
            // nullable column applies.
            Map(x => x.IncludeFiles).Length(10485760);
        }
    }
}
