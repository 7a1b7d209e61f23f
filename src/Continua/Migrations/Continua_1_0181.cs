using FluentMigrator;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	/// <summary>
	/// Creates the table that holds one serialized preference plugin per user and plugin name.
	/// </summary>
	[Migration(181, "Add user preferences plugins.")]
	public class Continua_1_0181 : Migration
	{
		public override void Up()
		{
			// pluginvalue allows up to 10 MB of serialized XML per row.
			Create.Table(Database.TableNames.UserNotificationPreferences)
				.WithGuidPrimaryKeyColumn()
				.WithColumn("userid").AsGuid().NotNullable().ForeignKey()
				.WithColumn("pluginname").AsString(128).NotNullable()
				.WithColumn("pluginvalue").AsString(10 * 1024 * 1024).NotNullable();

			// Links userid in the preferences table to users, under a name built from the
			// preferences and users tables.
			Create.ForeignKey(Database.TableNames.ForeignKeyNamer(Database.TableNames.UserNotificationPreferences, Database.TableNames.Users)).FromTable(Database.TableNames.UserNotificationPreferences).ForeignColumn("userid").ToTable(Database.TableNames.Users).PrimaryColumn("id");
		}

		public override void Down()
		{
		}
	}
}
