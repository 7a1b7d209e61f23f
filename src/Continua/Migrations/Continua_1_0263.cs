/*
 * Adds a self-referencing overridespolicyruleid column to expiration policy rules, sets bit 64 in
 * every rule's options, and then links each rule to the rule above it. Project rules point to the
 * global rule, which has no project and no configuration. Configuration rules point to their
 * project's rule. Any configuration rule still unlinked after that falls back to the global rule.
 * The last update depends on the one before it.
 */
using System;
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(263, "Add override policy id to build policy rules and set agent workspace cleanup default")]
	public class Continua_1_0263 : Migration
	{
		#region Public Methods

		public override void Up()
		{
			// The guard means the column and its foreign key are added only once, but the updates
			// below run every time.
			if (!Schema.Table("builds_expirationpolicyrule").Column("overridespolicyruleid").Exists())
			{
				Alter.Table("builds_expirationpolicyrule").AddColumn("overridespolicyruleid").AsGuid().Nullable().ForeignKey();
				Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_expirationpolicyrule", "builds_expirationpolicyrule")).FromTable("builds_expirationpolicyrule").ForeignColumn("overridespolicyruleid").ToTable("builds_expirationpolicyrule").PrimaryColumn("id");
			}
			// Bitwise OR sets bit 64 without touching the other bits; options 3 becomes 67, and a
			// value that already has the bit stays the same.
			string sql = string.Format(@"UPDATE {0} SET options = options | {1}", "builds_expirationpolicyrule", 64);
			Execute.Sql(sql);

			// fix overrides for project configurations
			sql = @"UPDATE builds_expirationpolicyrule  
									SET overridespolicyruleid =
									(SELECT r2.id FROM builds_expirationpolicyrule r2 WHERE r2.configurationid IS NULL AND r2.projectid IS NULL)
									WHERE builds_expirationpolicyrule.configurationid IS NULL AND builds_expirationpolicyrule.projectid IS NOT NULL";
			// The scalar subquery must return at most one row; if no global rule exists, the
			// project rules get NULL.
			Execute.Sql(sql);

			// fix overrides for build configurations
			sql = @"UPDATE builds_expirationpolicyrule  
									SET overridespolicyruleid =
									(SELECT r2.id FROM builds_expirationpolicyrule r2 WHERE r2.configurationid IS NULL AND r2.projectid = builds_expirationpolicyrule.projectid)
									WHERE builds_expirationpolicyrule.configurationid IS NOT NULL AND builds_expirationpolicyrule.projectid IS NOT NULL";
			// Correlated on projectid; when a project has no project-level rule, the subquery
			// returns NULL and the row stays unlinked.
			Execute.Sql(sql);

			// fix overrides for personal build configurations
			sql = @"UPDATE builds_expirationpolicyrule  
									SET overridespolicyruleid =
									(SELECT r2.id FROM builds_expirationpolicyrule r2 WHERE r2.configurationid IS NULL AND r2.projectid IS NULL)
									WHERE overridespolicyruleid IS NULL AND builds_expirationpolicyrule.configurationid IS NOT NULL AND builds_expirationpolicyrule.projectid IS NOT NULL";
			// Matches only rows the previous step left NULL and points them at the global rule.
			Execute.Sql(sql);
		}
		public override void Down()
		{
		}

		#endregion
	}
}
