/*
 * Fluent NHibernate mappings for unit test results, their messages and shelve records. Each
 * mapping uses a GUID-comb id and a read-write second-level cache. Tests hold build, configuration
 * and stage ids as plain columns. A message references its test, and a shelve record references a
 * project, a configuration and a user, without cascading to any of them.
 */
using System;
using Continua.Modules.Builds.UnitTests;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class UnitTestMapping : ClassMap<UnitTest>
	{
		public UnitTestMapping()
		{
			Table(TableNames.EscapeTableName("builds_unittestv2"));

			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.GuidComb();

			// These are mapped as plain Guid columns, not References, so no related entity is
			// loaded through them.
			Map(x => x.BuildId).Not.Nullable().Column("buildid");
			Map(x => x.ConfigurationId).Not.Nullable().Column("configurationid");
			Map(x => x.StageId).Not.Nullable().Column("stageid");

			// Each part of the test's name is required and limited to 256 characters.
			Map(x => x.AssemblyName).Not.Nullable().Column("assemblyname").Length(256);
			Map(x => x.Namespace).Not.Nullable().Column("namespace").Length(256);
			Map(x => x.Fixture).Not.Nullable().Column("fixture").Length(256);
			Map(x => x.Name).Not.Nullable().Column("name").Length(256);

			Map(x => x.Result).Column("result").Not.Nullable();
			Map(x => x.Success).Column("success").Not.Nullable();
			Map(x => x.Executed).Column("executed").Not.Nullable();
			Map(x => x.TestTime).Column("testtime").Not.Nullable();

			// The TestResultChanged property is stored in the column named "changed".
			Map(x => x.TestResultChanged).Column("changed").Not.Nullable();
			Map(x => x.IsNew).Column("isnew").Not.Nullable();
			Map(x => x.Shelved).Column("shelved").Not.Nullable();
			// These are nullable, so a test that has no first failure can leave them empty.
			Map(x => x.FirstFailedBuildId).Nullable().Column("firstfailedbuildid");
			Map(x => x.FirstFailedBuildVersion).Nullable().Column("firstfailedbuildversion").Length(128);

			Map(x => x.HasMessage).Column("hasmessage").Not.Nullable();
		}
	}

	internal class UnitTestMessageMapping : ClassMap<UnitTestMessage>
	{
		public UnitTestMessageMapping()
		{
			Table(TableNames.EscapeTableName("builds_unittestmessage"));

			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.GuidComb();

			// Unique limits each unit test to at most one message row.
			References(x => x.UnitTest).Unique();

			// 10485760 is 10 × 1024 × 1024. Text and StackTrace both get this length, so long
			// output fits.
			Map(x => x.Text).Column("text").Nullable().Length(10485760); // 10MB
			Map(x => x.StackTrace).Column("stacktrace").Nullable().Length(10485760); // 10MB
		}
	}

	internal class UnitTestShelveMapping : ClassMap<UnitTestShelve>
	{
		public UnitTestShelveMapping()
		{
			Table(TableNames.EscapeTableName("builds_unittestshelve"));

			Cache.ReadWrite().IncludeNonLazy();

			Id(x => x.Id).GeneratedBy.GuidComb();

			// Cascade.None means saving or deleting a shelve record leaves the referenced project
			// and configuration unchanged.
			References(x => x.Project).Column("ProjectId").Nullable().Cascade.None();
			References(x => x.Configuration).Column("ConfigurationId").Nullable().Cascade.None();

			Map(x => x.AssemblyName).Nullable().Column("assemblyname");
			Map(x => x.Namespace).Nullable().Column("namespace");
			Map(x => x.Fixture).Nullable().Column("fixture");
			Map(x => x.TestName).Nullable().Column("testname");
			Map(x => x.ItemHash).Nullable().Column("testhash");

			References(x => x.ShelvedBy).Column("shelvedby").Nullable().Cascade.None();
			// UtcDateTimeType reads and writes ShelvedOn as a UTC DateTime.
			Map(x => x.ShelvedOn).Column("shelvedon").Not.Nullable().CustomType<global::NHibernate.Type.UtcDateTimeType>();
			Map(x => x.Comment).Column("comment").Nullable().Length(10240);
			Map(x => x.ShelvedFor).Column("shelvedfor").Not.Nullable();
		}
	}
}
