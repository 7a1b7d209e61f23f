/*
 * Migration 125 adds two nullable boolean columns, syncnamewithldap and syncemailwithldap, to
 * core_user when they are absent.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(125, "Add syncnamewithldap and syncemailwithldap fields to user table")]
	public class Continua_1_0125 : Migration
	{
		public override void Up()
		{
			if (!Schema.Table("core_user").Column("syncnamewithldap").Exists())
			{
				// No default is set, so existing users hold null rather than true or false.
				Create.Column("syncnamewithldap").OnTable("core_user").AsBoolean().Nullable();
			}
			if (!Schema.Table("core_user").Column("syncemailwithldap").Exists())
			{
				Create.Column("syncemailwithldap").OnTable("core_user").AsBoolean().Nullable();
			}
		}

		public override void Down()
		{
		}
	}
}
