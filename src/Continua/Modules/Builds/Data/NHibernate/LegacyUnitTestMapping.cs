/*
 * Maps one unit test result row in builds_unittest. Build, configuration and stage are held as
 * plain id columns rather than references, so loading a result joins and loads none of those
 * entities and no association is mapped for them.
 */
using Continua.Modules.Builds.UnitTests;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class LegacyUnitTestMapping : ClassMap<LegacyUnitTest>
    {
        public LegacyUnitTestMapping()
        {
            Table(TableNames.EscapeTableName("builds_unittest"));
            Cache.ReadWrite().IncludeNonLazy();
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.BuildId).Not.Nullable().Column("buildid");
            Map(x => x.ConfigurationId).Not.Nullable().Column("configurationid");
            Map(x => x.StageId).Not.Nullable().Column("stageid");
            Map(x => x.AssemblyName).Not.Nullable().Column("assemblyname").Length(256);
            Map(x => x.Namespace).Not.Nullable().Column("namespace").Length(256);
            Map(x => x.Fixture).Not.Nullable().Column("fixture").Length(256);
            Map(x => x.Name).Not.Nullable().Column("name").Length(256);
            // The Message property maps to a column named messages; it and the stack trace allow
            // up to 10485760 characters and are nullable by default.
            Map(x => x.Message).Column("messages").Length(10485760);
            Map(x => x.StackTrace).Column("stacktrace").Length(10485760);
            Map(x => x.Result).Column("result").Not.Nullable();
            Map(x => x.Success).Column("success").Not.Nullable();
            Map(x => x.Executed, "executed").Not.Nullable();
            Map(x => x.TestTime, "testtime").Not.Nullable();
            // TestResultChanged is stored in a column named changed.
            Map(x => x.TestResultChanged, "changed").Not.Nullable();
            Map(x => x.IsNew, "isnew").Not.Nullable();
            Map(x => x.Shelved, "shelved").Not.Nullable();
            // Both first-failed fields are nullable, so a row can be saved without them.
            Map(x => x.FirstFailedBuildId, "firstfailedbuildid").Nullable();
            Map(x => x.FirstFailedBuildVersion, "firstfailedbuildversion").Nullable().Length(128);
        }
    }
}
