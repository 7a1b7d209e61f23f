/*
 * Maps unit test totals per assembly within a build: error, failure, pass, shelved and other
 * counts, plus test time. The entity is read-only and cached, and it has no single id column.
 */
using Continua.Modules.Builds.UnitTests;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class LegacyUnitTestAssemblySummaryMapping : ClassMap<LegacyUnitTestAssemblySummary>
    {
        public LegacyUnitTestAssemblySummaryMapping()
        {
            Table(TableNames.EscapeTableName("builds_unittestassemblysummary_view"));
            ReadOnly();

            Cache.ReadOnly().IncludeAll();
            // A row is identified by BuildId and AssemblyName together, so one build can have many
            // rows that differ only by assembly name.
            CompositeId()
                .KeyProperty(x => x.BuildId)
                .KeyProperty(x => x.AssemblyName);

            // The key columns are mapped again as plain properties with inserts turned off, so
            // each is written only through the composite key.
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
