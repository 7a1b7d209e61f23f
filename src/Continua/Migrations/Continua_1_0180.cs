using System;
using FluentMigrator;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
	/// <summary>
	/// Turns the integer template format into text in place via a temporary column, then reworks
	/// publishers so subscriptions point at a publisher row instead of a type name.
	/// </summary>
	[Migration(180, "Change TemplateFormat to string field.")]
	public class Continua_1_0180 : Migration
	{
		/// <summary>
		/// Serialized plugin body stored for the Private Message publisher row inserted below; it
		/// has no Port element, so the port rule further down skips internal notification plugins.
		/// </summary>
		private const string _pmPlugin = "<?xml version=\"1.0\"?><PublisherPlugIn xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:type=\"InternalNotificationPlugin\"></PublisherPlugIn>";

		/// <summary>
		/// Steps run in order: indexes touching the format column go first, and the Private Message
		/// publisher must exist before subscriptions are mapped to it.
		/// </summary>
		public override void Up()
		{
			//Add a new temporary field on the notification template table to act as a temporary holder for the new string field
			Delete.Index().OnTable(Database.TableNames.NotificationTemplates).OnColumns("notificationtype");
			// Dropped here and not recreated; only the notificationtype index comes back at the
			// end.
			Delete.Index("notiftplpubproj").OnTable(Database.TableNames.NotificationTemplates);
			// Nullable so existing rows can take the column before the copy fills it.
			Alter.Table(Database.TableNames.NotificationTemplates).AddColumn("templateformatx").AsString(128).Nullable();

			//Copy the existing values of the original field to the new field
			Execute.Sql("UPDATE core_notificationtemplate SET templateformatx =" +
										"	(CASE templateformat" +
										"		 WHEN 0 THEN 'Plain Email'" +
										"		 WHEN 1 THEN 'Html Email'" +
										"		 WHEN 2 THEN 'Xmpp'" +
										"	   END)");

			//Delete the original field and re-add it as a string type
			Delete.Column("templateformat").FromTable(Database.TableNames.NotificationTemplates);
			// Re-added under the original name so code reading templateformat keeps working;
			// values outside 0 to 2 became NULL in the copy and stay NULL.
			Alter.Table(Database.TableNames.NotificationTemplates).AddColumn("templateformat").AsString(128).Nullable();

			//Transfer the values back to the modified original field
			Execute.Sql("UPDATE core_notificationtemplate SET templateformat = templateformatx");

			//Delete the temporary field
			Delete.Column("templateformatx").FromTable(Database.TableNames.NotificationTemplates);
			Create.Index().OnTable(Database.TableNames.NotificationTemplates).OnColumn("notificationtype").Ascending();

			// rename Publisher.PublisherType to Publisher.Name
			if (Schema.Table(Database.TableNames.Publishers).Column("publishertype").Exists())
			{
				// Guarded so a database where the column was already renamed still runs this step.
				Rename.Column("publishertype").OnTable(Database.TableNames.Publishers).To("name");
			}

			// prepend 'Default-' to the name of all publishers
			IfDatabase(Database.Engines.Postgres).Execute.Sql("UPDATE core_publisher SET name = CONCAT('Default-', name)");
			// SQL Server uses + for concatenation; each engine gets its own statement and only the
			// matching one runs. Example: 'Email' becomes 'Default-Email'.
			IfDatabase(Database.Engines.SqlServer).Execute.Sql("UPDATE core_publisher SET name = 'Default-' + name");

			// add new column to Core.Publisher: Enabled (boolean)
			Alter.Table(Database.TableNames.Publishers).AddColumn("enabled").AsBoolean().WithDefaultValue(true);

			// clean-up indexes
			Delete.Index("pubtypeproj").OnTable(Database.TableNames.Publishers);
			// Old indexes on the renamed column are removed before the unique index on name is
			// added.
			Delete.Index("ix_core_publisher_publishertype").OnTable(Database.TableNames.Publishers);
			// Unique, so every publisher name must differ; the 'Default-' prefix and the new
			// 'Private Message' row have to keep that true.
			Create.Index("ix_core_publisher_name").OnTable(Database.TableNames.Publishers).OnColumn("name").Ascending().WithOptions().Unique();

			// add new initial data to Core.Publisher
			IfDatabase(Database.Engines.Postgres).Execute.Sql(string.Format("INSERT INTO {0} VALUES('{1}','Private Message', NULL, '{2}', true)",
				Database.TableNames.Publishers,
				WellKnownID.Publisher.PrivateMessage,
				_pmPlugin
			));

			// Positional insert: values must follow the publisher table's column order, with
			// enabled last after the rename and the new column.
			IfDatabase(Database.Engines.SqlServer).Execute.Sql(string.Format("INSERT INTO {0} VALUES('{1}','Private Message', NULL, '{2}', 1)",
				Database.TableNames.Publishers,
				WellKnownID.Publisher.PrivateMessage,
				_pmPlugin
			));

			// Guid.Empty default lets existing rows take the NOT NULL column; rows whose type
			// matches none of the three updates below keep it.
			Alter.Table(Database.TableNames.Subscriptions)
				.AddColumn("publisherid").AsGuid().NotNullable().WithDefaultValue(Guid.Empty);

			// Maps each subscription's old type name to the well-known publisher id; this runs
			// before publishertype is dropped.
			Execute.Sql(string.Format("UPDATE {0} SET publisherid = '{1}' WHERE publishertype = 'Email'",
				Database.TableNames.Subscriptions,
				WellKnownID.Publisher.Email
			));

			Execute.Sql(string.Format("UPDATE {0} SET publisherid = '{1}' WHERE publishertype = 'Xmpp'",
				Database.TableNames.Subscriptions,
				WellKnownID.Publisher.Xmpp
			));

			Execute.Sql(string.Format("UPDATE {0} SET publisherid = '{1}' WHERE publishertype = 'Private Message'",
				Database.TableNames.Subscriptions,
				WellKnownID.Publisher.PrivateMessage
			));

			// disable all Xmpp publishers with missing/empty config
			IfDatabase(Database.Engines.Postgres).Execute.Sql("UPDATE core_publisher SET enabled = false WHERE plugin LIKE '%XmppPublisherPlugIn%' AND (plugin LIKE '%<XmppId></XmppId>%' OR plugin NOT LIKE '%<XmppId>%')");
			// A publisher is disabled when the element is empty or absent; either Xmpp check alone
			// is enough.
			IfDatabase(Database.Engines.SqlServer).Execute.Sql("UPDATE core_publisher SET enabled = 0 WHERE plugin LIKE '%XmppPublisherPlugIn%' AND (plugin LIKE '%<XmppId></XmppId>%' OR plugin NOT LIKE '%<XmppId>%')");
			IfDatabase(Database.Engines.Postgres).Execute.Sql("UPDATE core_publisher SET enabled = false WHERE plugin LIKE '%XmppPublisherPlugIn%' AND (plugin LIKE '%<Server></Server>%' OR plugin NOT LIKE '%<Server>%')");
			IfDatabase(Database.Engines.SqlServer).Execute.Sql("UPDATE core_publisher SET enabled = 0 WHERE plugin LIKE '%XmppPublisherPlugIn%' AND (plugin LIKE '%<Server></Server>%' OR plugin NOT LIKE '%<Server>%')");

			// disable all Email publishers with missing/empty config
			IfDatabase(Database.Engines.Postgres).Execute.Sql("UPDATE core_publisher SET enabled = false WHERE plugin LIKE '%EmailPublisherPlugIn%' AND (plugin LIKE '%<ServerAddress></ServerAddress>%' OR plugin NOT LIKE '%<ServerAddress>%')");
			// Same rule for Email publishers: server address and sender address must both be set.
			IfDatabase(Database.Engines.SqlServer).Execute.Sql("UPDATE core_publisher SET enabled = 0 WHERE plugin LIKE '%EmailPublisherPlugIn%' AND (plugin LIKE '%<ServerAddress></ServerAddress>%' OR plugin NOT LIKE '%<ServerAddress>%')");
			IfDatabase(Database.Engines.Postgres).Execute.Sql("UPDATE core_publisher SET enabled = false WHERE plugin LIKE '%EmailPublisherPlugIn%' AND (plugin LIKE '%<FromEmail></FromEmail>%' OR plugin NOT LIKE '%<FromEmail>%')");
			IfDatabase(Database.Engines.SqlServer).Execute.Sql("UPDATE core_publisher SET enabled = 0 WHERE plugin LIKE '%EmailPublisherPlugIn%' AND (plugin LIKE '%<FromEmail></FromEmail>%' OR plugin NOT LIKE '%<FromEmail>%')");

			// disable all (non-internal) publishers with empty/missing port
			IfDatabase(Database.Engines.Postgres).Execute.Sql("UPDATE core_publisher SET enabled = false WHERE (plugin LIKE '%<Port></Port>%' OR plugin NOT LIKE '%<Port>%') AND plugin NOT LIKE '%InternalNotificationPlugin%'");
			// Applies to every publisher type except internal notification plugins, which have no port.
			IfDatabase(Database.Engines.SqlServer).Execute.Sql("UPDATE core_publisher SET enabled = 0 WHERE (plugin LIKE '%<Port></Port>%' OR plugin NOT LIKE '%<Port>%') AND plugin NOT LIKE '%InternalNotificationPlugin%'");

			// dropping old stuff
			Delete.Index("ix_core_subscription_publishertype").OnTable(Database.TableNames.Subscriptions);
			// Safe to drop only after all three id mappings above have run.
			Delete.Column("publishertype").FromTable(Database.TableNames.Subscriptions);

			// Any subscription still holding Guid.Empty must match a publisher id, or creating
			// this key fails.
			Create.ForeignKey(Database.TableNames.ForeignKeyNamer(Database.TableNames.Subscriptions, Database.TableNames.Publishers)).FromTable(Database.TableNames.Subscriptions).ForeignColumn("publisherid").ToTable(Database.TableNames.Publishers).PrimaryColumn("id");
		}

		/// <summary>
		/// Left empty; this step cannot be rolled back.
		/// </summary>
		public override void Down()
		{
		}
	}
}
