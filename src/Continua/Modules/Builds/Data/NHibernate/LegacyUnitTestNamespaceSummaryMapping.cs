/*
 * Maps the legacy namespace-level unit test summary onto a view, with one row per build, assembly
 * and namespace. It has the same counters as the fixture summary but no fixture column. Instances
 * are read-only and come from a read-only cache, and the three key columns appear again as
 * properties with insert turned off.
 */
using Continua.Shared.Constants;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    class LegacyUnitTestNamespaceSummaryMapping : ClassMap<Continua.Modules.Builds.UnitTests.LegacyUnitTestNamespaceSummary>
    {
        public LegacyUnitTestNamespaceSummaryMapping()
        {
            Table(Continua.Shared.Constants.Database.TableNames.EscapeTableName("builds_unittestnamespacesummary_view"));
            ReadOnly();
            Cache.ReadOnly().IncludeAll();
            CompositeId()
                .KeyProperty(x => x.BuildId)
                .KeyProperty(x => x.AssemblyName)
                .KeyProperty(x => x.Namespace);

            // This is marked Not.Insert because the composite id already supplies this column.
            Map(x => x.BuildId).Not.Insert();
            Map(x => x.AssemblyName).Not.Insert();
            Map(x => x.Errors);
            Map(x => x.NotRun);
            Map(x => x.Failed);
            Map(x => x.Fixed);
            Map(x => x.Namespace).Not.Insert();
            Map(x => x.NewFailures);
            Map(x => x.Passed);
            Map(x => x.Inconclusive);
            Map(x => x.Shelved);
            Map(x => x.TestTime);
            Map(x => x.Total);
        }
    }
}
