/*
 * Maps the per-assembly unit test summary onto its view, keyed only by build and assembly. Each
 * assembly of a build gives one row of pass, fail, error, time and total counts. Like the
 * namespace and fixture mappings, the class is read-only and uses a read-only cache.
 */
using Continua.Shared.Constants;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    class UnitTestAssemblySummaryMapping : ClassMap<Continua.Modules.Builds.UnitTests.UnitTestAssemblySummary>
    {
        public UnitTestAssemblySummaryMapping()
        {
            Table(Continua.Shared.Constants.Database.TableNames.EscapeTableName("builds_unittestassemblysummaryv2_view"));
            ReadOnly();
            Cache.ReadOnly().IncludeAll();
            CompositeId()
                .KeyProperty(x => x.BuildId)
                .KeyProperty(x => x.AssemblyName);

            // The key columns are mapped again so they can be read as properties, with insert off
            // so each column is written from one place only.
            Map(x => x.BuildId).Not.Insert();
            Map(x => x.AssemblyName).Not.Insert();
            Map(x => x.Errors);
            Map(x => x.NotRun);
            Map(x => x.Failed);
            Map(x => x.Fixed);
            Map(x => x.NewFailures);
            Map(x => x.Passed);
            Map(x => x.Shelved);
            Map(x => x.Inconclusive);
            Map(x => x.TestTime);
            Map(x => x.Total);
        }
    }
}
