using Continua.Modules.Builds.Metrics;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Reads the metrics of builds; a metric is keyed by its build, category and name. The rows are
    /// written as the metrics of their build (BuildMapping).
    /// </summary>
    internal class BuildsMetricMap : ClassMap<BuildsMetric>
    {
        public BuildsMetricMap()
        {
            Table(Database.TableNames.EscapeTableName("builds_buildmetric"));
            ReadOnly();
            CompositeId().KeyProperty(x => x.BuildId).KeyProperty(x => x.Category).KeyProperty(x => x.Name);
            Map(x => x.Type).Not.Nullable();
            Map(x => x.Value).Not.Nullable();
        }
    }
}
