/*
 * Migration 122 moves versioning settings onto core_project. It adds versionformat,
 * nextbuildnumber and decrementbuildnumberondiscard there and drops the project's old version
 * column. It also makes versionformat and nextbuildnumber on builds_configuration nullable.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(122, "Add project versioning")]
	public class Continua_1_0122 : Migration
	{
		public override void Up()
		{
			if (!Schema.Table("core_project").Column("versionformat").Exists())
			{
				Create.Column("versionformat").OnTable("core_project").AsString(128).Nullable();
			}
			// These two Alter calls have no existence check, so both columns must already exist on
			// builds_configuration.
			Alter.Column("versionformat").OnTable("builds_configuration").AsString(128).Nullable();
			Alter.Column("nextbuildnumber").OnTable("builds_configuration").AsInt32().Nullable();

			if (Schema.Table("core_project").Column("version").Exists())
			{
				Delete.Column("version").FromTable("core_project");
			}

			// Either branch leaves core_project with a nullable integer nextbuildnumber, whether
			// the column existed before or not.
			if (Schema.Table("core_project").Column("nextbuildnumber").Exists())
			{
				Alter.Column("nextbuildnumber").OnTable("core_project").AsInt32().Nullable();
			}
			else
			{
				Create.Column("nextbuildnumber").OnTable("core_project").AsInt32().Nullable();
			}

			if (!Schema.Table("core_project").Column("decrementbuildnumberondiscard").Exists())
			{
				Create.Column("decrementbuildnumberondiscard").OnTable("core_project").AsBoolean().WithDefaultValue(false);
			}
			if (!Schema.Table("builds_configuration").Column("defaultforcerepositorycheck").Exists())
			{
				// Unlike the project flag above, this configuration flag defaults to true.
				Create.Column("defaultforcerepositorycheck").OnTable("builds_configuration").AsBoolean().WithDefaultValue(true);
			}
		}

		public override void Down()
		{
		}
	}
}
