/*
 * Migration 123 removes the hash column and its index from builds_unittest, and each step runs
 * only when the object exists.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(123, "Remove unittest hash from database. Its now calculated")]
	public class Continua_1_0123 : Migration
	{
		public override void Up()
		{
			// The index is dropped before the column it covers.
			if (Schema.Table("builds_unittest").Index("IX_builds_unittest_hash").Exists())
			{
				Delete.Index("IX_builds_unittest_hash").OnTable("builds_unittest");
			}
			if (Schema.Table("builds_unittest").Column("hash").Exists())
			{
				Delete.Column("hash").FromTable("builds_unittest");
			}
		}

		public override void Down()
		{
		}
	}
}
