/*
 * Fills null lastmodified values in builds_triggerdata, then makes the column non-nullable with a
 * UTC default. Rows with a lasttriggered time get one millisecond before it, and the rest get the
 * current UTC time. SQL Server and PostgreSQL each get their own SQL text. The backfill comes
 * before the alter because NOT NULL cannot be applied while nulls remain.
 */
using FluentMigrator;


// ReSharper disable once CheckNamespace
namespace Continua.Migrations
{
	// ReSharper disable once IdentifierTypo
	[Migration(135, "Make trigger last modified date non-nullable.")]
	// ReSharper disable once InconsistentNaming
	public class Continua_1_0135 : Migration

	{
		/// <inheritdoc />
		public override void Up()
		{
			// ReSharper disable once IdentifierTypo

			IfDatabase("sqlserver").Execute.Sql(@"update builds_triggerdata
											set lastmodified = DATEADD(ms, -1, lasttriggered)
											where lastmodified IS NULL AND lasttriggered IS NOT NULL");
			// Runs after the backdating update, so it reaches only rows with no lasttriggered; for
			// example, 10:00:00.000 has already become 09:59:59.999.
			IfDatabase("sqlserver").Execute.Sql(@"update builds_triggerdata
											set lastmodified = GETUTCDATE()
											where lastmodified IS NULL");

			IfDatabase("postgres").Execute.Sql(@"update builds_triggerdata
											set lastmodified = lasttriggered  + (-1 * interval '1 milliseconds')
											where lastmodified IS NULL AND lasttriggered IS NOT NULL");

			// Converts now() to a UTC timestamp without time zone, the PostgreSQL counterpart of
			// GETUTCDATE.
			IfDatabase("postgres").Execute.Sql(@"update builds_triggerdata
											set lastmodified =  now() at time zone 'utc'
											where lastmodified IS NULL");
			Alter.Column("lastmodified").OnTable("builds_triggerdata").AsDateTime().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);
		}

		/// <inheritdoc />
		public override void Down()
		{

		}
	}
}
