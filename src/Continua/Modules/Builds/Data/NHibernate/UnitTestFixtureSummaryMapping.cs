/*
 * Maps the fixture-level summary onto its view, with one row for each build, assembly, namespace
 * and fixture. Its key and columns match the legacy fixture mapping, but it reads a different
 * view. The class is read-only and its cache is read-only with all properties included, so queries
 * only read these counts.
 */
using Continua.Shared.Constants;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    class UnitTestFixtureSummaryMapping : ClassMap<Continua.Modules.Builds.UnitTests.UnitTestFixtureSummary>
    {
        public UnitTestFixtureSummaryMapping()
        {
            Table(Continua.Shared.Constants.Database.TableNames.EscapeTableName("builds_unittestfituresummaryv2_view"));
            ReadOnly();
            Cache.ReadOnly().IncludeAll();
            CompositeId()
                .KeyProperty(x => x.BuildId)
                .KeyProperty(x => x.AssemblyName)
                .KeyProperty(x => x.Namespace)
                .KeyProperty(x => x.Fixture);

            Map(x => x.BuildId).Not.Insert();
            Map(x => x.AssemblyName).Not.Insert();
            Map(x => x.Errors);
            Map(x => x.NotRun);
            Map(x => x.Failed);
            Map(x => x.Fixed);
            // Fixture and Namespace are also parts of the key, so, like BuildId and AssemblyName,
            // they are left out of inserts.
            Map(x => x.Fixture).Not.Insert();
            Map(x => x.Namespace).Not.Insert();
            Map(x => x.NewFailures);
            Map(x => x.Passed);
            Map(x => x.Shelved);
            Map(x => x.Inconclusive);
            Map(x => x.TestTime);
            Map(x => x.Total);
        }
    }
}
