/*
 * Adds a nullable channel-or-room column to subscriptions if it is absent, puts a unique index on
 * the preferences table's user id and plugin name pair, then copies each eligible user's email and
 * xmpp settings from the users table into serialized preference plugin rows. The old xmppid and
 * htmlemail columns are dropped last. Each copy exists as a Postgres and a SQL Server statement.
 * The copies must finish before the drops, because their SELECTs read those columns.
 */
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentMigrator;
using System;

namespace Continua.Migrations
{
	[Migration(182, "Add channel to subscriptions and move user preferences from each user to plugins.")]
	public class Continua_1_0182 : Migration
	{
		public override void Up()
		{
			// Skips the add when the column already exists, so a database that already has it does
			// not fail on a duplicate column.
			if (!Schema.Table(Database.TableNames.Subscriptions).Column(Database.ColumnNames.ChannelOrRoom).Exists())
			{
				Alter.Table(Database.TableNames.Subscriptions).AddColumn(Database.ColumnNames.ChannelOrRoom).AsString(128).Nullable();
			}

			//Create an index to defend against duplicating user preference plugin rows
			Create.Index()
						.OnTable(Database.TableNames.UserNotificationPreferences)
						.OnColumn("userid").Ascending()
						.OnColumn("pluginname").Ascending()
						.WithOptions().Unique();

			// Postgres builds each id from an md5 of a random value and the clock time, writing
			// '4' at hex position 13 and '8' at position 17 so the cast gives a uuid in version-4
			// form. Only non-archived users with a non-blank email are copied, and the system,
			// guest and anonymous users are left out. For example, email a@b with htmlemail true
			// gives an Email row holding <EmailAddress>a@b</EmailAddress> and
			// <UseHtmlFormat>true</UseHtmlFormat>.
			string pgCommand = $@"INSERT INTO {Database.TableNames.UserNotificationPreferences} (id, userid, pluginname, pluginvalue)
				SELECT overlay(overlay(md5(random()::text || ':' || clock_timestamp()::text) placing '4' from 13) placing '8' from 17)::uuid AS id,
					id AS userid,
					'Email' AS pluginname,
					'<?xml version=""1.0""?>
					<NotificationUserPreferencesPlugIn xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:type=""EmailUserPreferencesPlugIn"">
						<Enabled>true</Enabled>
						<EmailAddress>' || email || '</EmailAddress>
						<UseHtmlFormat>' || htmlemail || '</UseHtmlFormat>
					</NotificationUserPreferencesPlugIn>' AS pluginvalue
				FROM {
					Database.TableNames.Users
					} WHERE archived = false AND id <> '{WellKnownID.User.System}' AND id <> '{WellKnownID.User.Guest}' AND id <> '{WellKnownID.User.Anonymous}' AND email IS NOT NULL AND RTRIM(LTRIM(email)) <> ''";

			// SQL Server takes each id from newid(). The bit column htmlemail is mapped through
			// CASE to 'true' or 'false', so the XML matches what the Postgres statement writes.
			string sqlServerCommand = $@"INSERT INTO {Database.TableNames.UserNotificationPreferences} (id, userid, pluginname, pluginvalue)
				SELECT newid() AS id,
					id AS userid,
					'Email' AS pluginname,
					'<?xml version=""1.0""?>
					<NotificationUserPreferencesPlugIn xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:type=""EmailUserPreferencesPlugIn"">
						<Enabled>true</Enabled>
						<EmailAddress>' + email + '</EmailAddress>
						<UseHtmlFormat>' + CASE WHEN htmlemail=1 THEN 'true' ELSE 'false' END + '</UseHtmlFormat>
					</NotificationUserPreferencesPlugIn>' AS pluginvalue
				FROM {
					Database.TableNames.Users
					} WHERE archived = 0 AND id <> '{WellKnownID.User.System}' AND id <> '{WellKnownID.User.Guest}' AND id <> '{WellKnownID.User.Anonymous}' AND email IS NOT NULL AND RTRIM(LTRIM(email)) <> ''";

			// Only the statement for the engine in use runs. The unique index created above makes
			// the insert fail if a user already has an Email row.
			IfDatabase(Database.Engines.Postgres).Execute.Sql(pgCommand);
			IfDatabase(Database.Engines.SqlServer).Execute.Sql(sqlServerCommand);

			// Same pattern for Xmpp rows, which are created only for users whose xmppid is
			// non-blank. The value goes into a single XmppIds element.
			pgCommand = $@"INSERT INTO {Database.TableNames.UserNotificationPreferences} (id, userid, pluginname, pluginvalue)
				SELECT overlay(overlay(md5(random()::text || ':' || clock_timestamp()::text) placing '4' from 13) placing '8' from 17)::uuid AS id,
					id AS userid,
					'Xmpp' AS pluginname,
					'<?xml version=""1.0""?>
					<NotificationUserPreferencesPlugIn xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:type=""XmppUserPreferencesPlugIn"">
						<Enabled>true</Enabled>
						<XmppIds>' || xmppid || '</XmppIds>
					</NotificationUserPreferencesPlugIn>' AS pluginvalue
				FROM {
					Database.TableNames.Users
					} WHERE archived = false AND id <> '{WellKnownID.User.System}' AND id <> '{WellKnownID.User.Guest}' AND id <> '{WellKnownID.User.Anonymous}' AND xmppid IS NOT NULL AND RTRIM(LTRIM(xmppid)) <> ''";

			sqlServerCommand = $@"INSERT INTO {Database.TableNames.UserNotificationPreferences} (id, userid, pluginname, pluginvalue)
				SELECT newid() AS id,
					id AS userid,
					'Xmpp' AS pluginname,
					'<?xml version=""1.0""?>
					<NotificationUserPreferencesPlugIn xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:type=""XmppUserPreferencesPlugIn"">
						<Enabled>true</Enabled>
						<XmppIds>' + xmppid + '</XmppIds>
					</NotificationUserPreferencesPlugIn>' AS pluginvalue
				FROM {
					Database.TableNames.Users
					} WHERE archived = 0 AND id <> '{WellKnownID.User.System}' AND id <> '{WellKnownID.User.Guest}' AND id <> '{WellKnownID.User.Anonymous}' AND xmppid IS NOT NULL AND RTRIM(LTRIM(xmppid)) <> ''";

			IfDatabase(Database.Engines.Postgres).Execute.Sql(pgCommand);
			IfDatabase(Database.Engines.SqlServer).Execute.Sql(sqlServerCommand);

			// These drops must follow both copies, since the inserts read xmppid and htmlemail.
			Delete.Column("xmppid").FromTable(Database.TableNames.Users);
			Delete.Column("htmlemail").FromTable(Database.TableNames.Users);
		}

		public override void Down()
		{
		}
	}
}
