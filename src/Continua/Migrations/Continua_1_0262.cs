/*
 * Moves the expiration settings out of builds_expirationpolicy into a new
 * builds_expirationpolicyrule table. The new table is created with its foreign keys and indexes
 * first, then filled from the old table, and only after that are the copied columns dropped from
 * the old table; dropping earlier would lose the data. The id expression in the copy is chosen per
 * database dialect.
 */
using System;
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(262, "Split up build expiration policy table")]
	public class Continua_1_0262 : Migration
	{
		#region Public Methods

		public override void Up()
		{
			// projectid and configurationid are both nullable, so a rule can belong to a
			// configuration, a project, or neither.
			Create.Table("builds_expirationpolicyrule").WithGuidPrimaryKeyColumn().WithColumn("projectid").AsGuid().Nullable().ForeignKey().WithColumn("configurationid").AsGuid().Nullable().ForeignKey()
			.WithColumn("expirycount").AsInt32().WithDefaultValue(0).WithColumn("expirytype").AsInt32().WithDefaultValue(0).WithColumn("maximumbuilds").AsInt32().WithDefaultValue(0)
			.WithColumn("minimumbuilds").AsInt32().WithDefaultValue(0).WithColumn("options").AsInt32().WithDefaultValue(0).WithColumn("lastmodified").AsDateTime().Nullable();

			Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_expirationpolicyrule", "core_project")).FromTable("builds_expirationpolicyrule").ForeignColumn("projectid").ToTable("core_project").PrimaryColumn("id");
			Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_expirationpolicyrule", "builds_configuration")).FromTable("builds_expirationpolicyrule").ForeignColumn("configurationid").ToTable("builds_configuration").PrimaryColumn("id");
			
			Create.Index().OnTable("builds_expirationpolicyrule").OnColumn("projectid").Ascending();
			// Leads with configurationid so lookups by configuration, with or without a project,
			// can use it; the index above covers lookups by project alone.
			Create.Index().OnTable("builds_expirationpolicyrule").OnColumn("configurationid").Ascending().OnColumn("projectid").Ascending();

			// {0} is filled with a dialect-specific expression that produces a new id for each
			// inserted row.
			string insertSql = @"INSERT INTO builds_expirationpolicyrule (id, projectid, configurationid, expirycount, expirytype, maximumbuilds, minimumbuilds, options, lastmodified)
								SELECT DISTINCT {0} AS id, projectid, configurationid, expirycount, expirytype, maximumbuilds, minimumbuilds, options, lastmodified
								FROM builds_expirationpolicy";

			// We can't use the normal newguid SQL functions here as we need to insert all rows in a single query
			// so this code generates a pseudo-newguid for postgres.
			string newGuidSql = "overlay(overlay(md5(random()::text || ':' || clock_timestamp()::text) placing '4' from 13) placing '8' from 17)::uuid";

			// md5 yields 32 hex digits; overlay writes '4' at position 13 and '8' at position 17,
			// which are the version and variant digits of the standard UUID text layout, before
			// the cast to uuid.
			string finishedSql = string.Format(insertSql, newGuidSql);
			// IfDatabase limits each statement to its own dialect, so only one of the two inserts
			// runs on a given database.
			IfDatabase("postgres").Execute.Sql(finishedSql);

			finishedSql = string.Format(insertSql, "newid()");
			IfDatabase("sqlserver").Execute.Sql(finishedSql);

			// These drops depend on the insert above having already copied the values into the new
			// table.
			Delete.Column("expirycount").FromTable("builds_expirationpolicy");
			Delete.Column("expirytype").FromTable("builds_expirationpolicy");
			Delete.Column("maximumbuilds").FromTable("builds_expirationpolicy");
			Delete.Column("minimumbuilds").FromTable("builds_expirationpolicy");
			Delete.Column("options").FromTable("builds_expirationpolicy");
		}

		public override void Down()
		{
		}

		#endregion
	}
}
