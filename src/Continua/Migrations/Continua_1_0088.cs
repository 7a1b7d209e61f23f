using System.Diagnostics.CodeAnalysis;
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(88)]
	public class Continua_1_0088 : Migration
	{
		public override void Up()
		{
			// Version is the primary key, so each data update can be recorded once.
			Create.Table("core_dataupdateversion")
				.WithColumn("version").AsInt32().PrimaryKey()
				.WithColumn("appliedon").AsDateTime().NotNullable();
		}

		public override void Down()
		{
			// This is a core table - we don't want to delete it if we rollback
		}
	}
}
