/*
 * Maps activity stream entries onto the core_activity table, storing each date through
 * UtcDateTimeType and letting the parent entity, user and project stay empty.
 */
using Continua.ActivityStream;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Maps the activity stream entries (core_activity).
    /// </summary>
    internal class ActivityMap : ClassMap<Activity>
    {
        public ActivityMap()
        {
            Table(TableNames.EscapeTableName("core_activity"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.EntityId).Not.Nullable();
            Map(x => x.ParentEntityId).Nullable();
            Map(x => x.Date).Not.Nullable().CustomType<UtcDateTimeType>();
            // A length this large leads NHibernate's schema tools to choose a long text column
            // type for Action and Message.
            Map(x => x.Action).Not.Nullable().Length(10485760);
            Map(x => x.Message).Not.Nullable().Length(10485760);
            Map(x => x.UserId).Nullable();
            Map(x => x.ProjectId).Nullable();
        }
    }
}
