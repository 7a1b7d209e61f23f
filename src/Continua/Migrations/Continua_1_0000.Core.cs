/*
 * Builds the core schema for this migration. Core_Up creates the security, user, role,
 * access-control, variable, project, notification, messaging, activity, event and server-property
 * tables, with their foreign keys and indexes, and Core_Down drops them again. Both methods are
 * private parts of the partial Continua_1_0000 class, so they run only when other members of that
 * class call them. Each table is created before any table whose constraint points at it, and each
 * Create.ForeignKey call comes after both of its tables exist, so no constraint ever names a table
 * that has not been created yet.
 */
using System;
using FluentMigrator;
using Continua.Shared.Constants.Database;
using Continua.Shared.Extensions;
using Continua.Core.Entities;

namespace Continua.Migrations
{
    public partial class Continua_1_0000 : Migration
    {
        /// <summary>
        /// Only queues expressions on FluentMigrator's Create builder. The runner executes them in
        /// the order they were added, so the order of statements below is the order of the DDL.
        /// </summary>
        private void Core_Up()
        {
            // core_securityentity holds nothing but an id. Users and groups use that id as their
            // own primary key through the constraints below, so a user or group row with id X can
            // be inserted only after a core_securityentity row with id X exists.
            Create.Table("core_securityentity").WithGuidPrimaryKeyColumn();
            
            // The argument-less ForeignKey() calls in these column chains name no target table;
            // the real constraints come from the separate Create.ForeignKey calls after each
            // table. Username, names and email are required, while password and ldapsid may be
            // null.
            Create.Table("core_user")
                .WithGuidPrimaryKeyColumn().ForeignKey()
                .WithColumn("firstname").AsString(128).NotNullable()
                .WithColumn("lastname").AsString(128).NotNullable()
                .WithColumn("email").AsString(256).NotNullable()
                .WithColumn("htmlemail").AsBoolean()
                .WithColumn("username").AsString(128).NotNullable()
                .WithColumn("password").AsString(256).Nullable()
                .WithColumn("ldapsid").AsString(128).Nullable()
                .WithColumn("xmppid").AsString().Nullable();
            // The constraint goes from core_user.id to core_securityentity.id, so the same column
            // is both the key and the reference. A security entity row cannot be deleted while a
            // user row still uses its id.
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_user", "core_securityentity")).FromTable("core_user").ForeignColumn("id").ToTable("core_securityentity").PrimaryColumn("id");
            // Groups follow the same pattern as users, with their id also referencing
            // core_securityentity. ldapsid and ldapname are nullable, so a group need not be tied
            // to a directory entry.
            Create.Table("core_group")
                .WithGuidPrimaryKeyColumn().ForeignKey().WithNameColumn().WithDescriptionColumn()
                .WithColumn("ldapsid").AsString(128).Nullable()
                .WithColumn("ldapname").AsString(256).Nullable();
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_group", "core_securityentity")).FromTable("core_group").ForeignColumn("id").ToTable("core_securityentity").PrimaryColumn("id");

            // A role is only an id, a name and a description. Its permissions and its nesting are
            // kept in the two link tables that follow.
            Create.Table("core_role")
                .WithGuidPrimaryKeyColumn().WithNameColumn().WithDescriptionColumn();
            // Each row grants one permission string, up to 256 characters, to one role, so a role
            // with three permissions has three rows here.
            Create.Table(TableNames.RolePermission)
                .WithColumn("roleid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("permission").AsString(256).NotNullable();
            Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.RolePermission, "core_role")).FromTable(TableNames.RolePermission).ForeignColumn("roleid").ToTable("core_role").PrimaryColumn("id");
            // Role nesting: each row links a role to a parent role, and both columns point into
            // core_role.
            Create.Table(TableNames.RoleRole)
                .WithColumn("parentroleid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("roleid").AsGuid().NotNullable().ForeignKey();
            // Both constraints on this table go to core_role. The first passes the literal
            // "roleparentrole" to ForeignKeyNamer instead of TableNames.RoleRole, so the two calls
            // get different arguments.
            Create.ForeignKey(TableNames.ForeignKeyNamer("roleparentrole", "core_role")).FromTable(TableNames.RoleRole).ForeignColumn("parentroleid").ToTable("core_role").PrimaryColumn("id");
            Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.RoleRole, "core_role")).FromTable(TableNames.RoleRole).ForeignColumn("roleid").ToTable("core_role").PrimaryColumn("id");
            
            // securityentityid references core_securityentity, not core_user. Any security entity
            // can therefore be placed in a group, and because a group's id is itself a security
            // entity id, that includes another group.
            Create.Table(TableNames.SecurityEntityGroup)
                .WithColumn("securityentityid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("groupid").AsGuid().NotNullable().ForeignKey();
            Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.SecurityEntityGroup, "core_securityentity")).FromTable(TableNames.SecurityEntityGroup).ForeignColumn("securityentityid").ToTable("core_securityentity").PrimaryColumn("id");
            Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.SecurityEntityGroup, "core_group")).FromTable(TableNames.SecurityEntityGroup).ForeignColumn("groupid").ToTable("core_group").PrimaryColumn("id");

            // securableid is indexed further down but has no foreign key, so a list can be
            // attached to a record of any table by its id alone.
            Create.Table("core_accesscontrollist")
                .WithGuidPrimaryKeyColumn().WithColumn("securableid").AsGuid().NotNullable();
            // An entry ties one security entity to one access control list. Its permissions and
            // roles are held in the two child tables below, which are keyed by the entry's id.
            Create.Table("core_accesscontrollistentry")
                .WithGuidPrimaryKeyColumn()
                .WithColumn("securityentityid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("accesscontrollistid").AsGuid().NotNullable();
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_accesscontrollistentry", "core_securityentity")).FromTable("core_accesscontrollistentry").ForeignColumn("securityentityid").ToTable("core_securityentity").PrimaryColumn("id");
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_accesscontrollistentry", "core_accesscontrollist")).FromTable("core_accesscontrollistentry").ForeignColumn("accesscontrollistid").ToTable("core_accesscontrollist").PrimaryColumn("id");
            // assignmenttype is required text of up to 256 characters, stored beside each
            // permission. The schema places no limit on which values it may hold.
            Create.Table(TableNames.AccessControlListEntryPermission).WithColumn("accesscontrollistentryid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("permission").AsString(256).NotNullable()
                .WithColumn("assignmenttype").AsString(256).NotNullable();
            Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.AccessControlListEntryPermission, "core_accesscontrollistentry")).FromTable(TableNames.AccessControlListEntryPermission).ForeignColumn("accesscontrollistentryid").ToTable("core_accesscontrollistentry").PrimaryColumn("id");
            // Assigns roles to an entry. With both constraints in place, neither the entry nor the
            // role can be deleted while a row here still refers to it.
            Create.Table(TableNames.AccessControlListEntryRole).WithColumn("accesscontrollistentryid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("roleid").AsGuid().NotNullable().ForeignKey();
            Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.AccessControlListEntryRole, "core_accesscontrollistentry")).FromTable(TableNames.AccessControlListEntryRole).ForeignColumn("accesscontrollistentryid").ToTable("core_accesscontrollistentry").PrimaryColumn("id");
            Create.ForeignKey(TableNames.ForeignKeyNamer(TableNames.AccessControlListEntryRole, "core_role")).FromTable(TableNames.AccessControlListEntryRole).ForeignColumn("roleid").ToTable("core_role").PrimaryColumn("id");
            
            // Stores name/value pairs for each user. propertyname is required, and propertyvalue
            // may be null or hold up to 10240 characters.
            Create.Table("core_userproperty")
                .WithGuidPrimaryKeyColumn().WithColumn("userid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("propertyname").AsString(128).NotNullable()
                .WithColumn("propertyvalue").AsString(10240).Nullable();
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_userproperty", "core_user")).FromTable("core_userproperty").ForeignColumn("userid").ToTable("core_user").PrimaryColumn("id");
            

            // Namespaces form a tree. parentnamespaceid is nullable so that a root namespace has
            // no parent, and the constraint just after points the column back at this same table.
            Create.Table("core_variablenamespace").WithGuidPrimaryKeyColumn().WithNameColumn()
                .WithColumn("parentnamespaceid").AsGuid().Nullable().ForeignKey();
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_variablenamespace", "core_variablenamespace")).FromTable("core_variablenamespace").ForeignColumn("parentnamespaceid").ToTable("core_variablenamespace").PrimaryColumn("id");
            // A variable belongs to exactly one namespace because variablenamespaceid is required.
            // elementtype defaults to 0 and environment to false when an insert leaves them out.
            Create.Table("core_variable").WithGuidPrimaryKeyColumn().WithNameColumn()
                .WithColumn("value").AsString(10240)
                .WithColumn("elementtype").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("environment").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("description").AsString(256).Nullable()
                .WithColumn("variablenamespaceid").AsGuid().NotNullable().ForeignKey();
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_variable", "core_variablenamespace")).FromTable("core_variable").ForeignColumn("variablenamespaceid").ToTable("core_variablenamespace").PrimaryColumn("id");

            // Each project needs its own variable namespace row, which must be inserted before the
            // project. namelower and slug are required and have no default, so every insert must
            // supply them; namesortcode may be null.
            Create.Table("core_project").WithGuidPrimaryKeyColumn().WithNameColumn().WithDescriptionColumn().WithArchivedColumn()
                .WithColumn("variablenamespaceid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("slug").AsString(256).NotNullable()
                .WithColumn("namelower").AsString(128).NotNullable()
                .WithColumn("namesortcode").AsString(256).Nullable();
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_project", "core_variablenamespace")).FromTable("core_project").ForeignColumn("variablenamespaceid").ToTable("core_variablenamespace").PrimaryColumn("id");

            // projectid is nullable, so a publisher row can exist without any project.
            Create.Table("core_publisher").WithGuidPrimaryKeyColumn()
                .WithColumn("publishertype").AsString(256).NotNullable()
                .WithColumn("projectid").AsGuid().Nullable().ForeignKey().WithPlugInColumn();
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_publisher", "core_project")).FromTable("core_publisher").ForeignColumn("projectid").ToTable("core_project").PrimaryColumn("id");
            // A second publisher row with the same publishertype and projectid as an existing one
            // is rejected by this unique index.
            Create.Index("pubtypeproj").OnTable("core_publisher").OnColumn("publishertype").Ascending().OnColumn("projectid").Ascending().WithOptions().Unique();

            // userid and groupid are both nullable, so a subscription may point at a user, a
            // group, both or neither. sourceid and sourcetype are required but default to
            // Guid.Empty and 0, so an insert that omits them stores those values.
            Create.Table("core_subscription").WithGuidPrimaryKeyColumn()
                .WithColumn("name").AsString(256).NotNullable()
                .WithColumn("publishertype").AsString(256).NotNullable()
                .WithColumn("disabled").AsBoolean().NotNullable()
                .WithColumn("userid").AsGuid().ForeignKey().Nullable()
                .WithColumn("groupid").AsGuid().ForeignKey().Nullable()
                .WithColumn("sourceid").AsGuid().NotNullable().WithDefaultValue(Guid.Empty)
                .WithColumn("sourcetype").AsInt32().NotNullable().WithDefaultValue(0);
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_subscription", "core_user")).FromTable("core_subscription").ForeignColumn("userid").ToTable("core_user").PrimaryColumn("id");
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_subscription", "core_group")).FromTable("core_subscription").ForeignColumn("groupid").ToTable("core_group").PrimaryColumn("id");
            // Unlike the other tables, this one declares its foreign key inline with
            // ForeignKey("core_subscription", "id"). That only works because core_subscription has
            // just been created above.
            Create.Table(TableNames.SubscriptionNotificationType)
                .WithColumn("notificationtype").AsString().NotNullable()
                .WithColumn("subscriptionid").AsGuid().ForeignKey("core_subscription", "id");
           
            // templateformat defaults to 0. The unique index further down keys templates on
            // notificationtype and templateformat, and pluginname is not part of that key.
            Create.Table("core_notificationtemplate").WithGuidPrimaryKeyColumn()
                .WithColumn("notificationtype").AsString(256).NotNullable()
                .WithColumn("pluginname").AsString(128).Nullable()
                .WithColumn("templateformat").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("templatecontent").AsString(10240);

            // recipientid is required but senderid is nullable, so a message can have no sending
            // user. viewed and sent have no defaults and must be supplied on every insert.
            Create.Table("core_privatemessage").WithGuidPrimaryKeyColumn()
                .WithColumn("subject").AsString(256).Nullable()
                .WithColumn("message").AsString(10240).NotNullable()
                .WithColumn("viewed").AsBoolean().NotNullable()
                .WithColumn("sent").AsDateTime().NotNullable()
                .WithColumn("type").AsString(128).NotNullable()
                .WithColumn("recipientid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("senderid").AsGuid().Nullable().ForeignKey();
            // Both constraints point at core_user. Their second ForeignKeyNamer argument is
            // "core_user_recipient" or "core_user_sender" rather than the table name, which keeps
            // the two calls' arguments apart.
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_privatemessage", "core_user_recipient")).FromTable("core_privatemessage").ForeignColumn("recipientid").ToTable("core_user").PrimaryColumn("id");
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_privatemessage", "core_user_sender")).FromTable("core_privatemessage").ForeignColumn("senderid").ToTable("core_user").PrimaryColumn("id");

            // entityid and parententityid carry no constraint, so an activity can refer to a
            // record of any table. userid and projectid are optional links to core_user and
            // core_project.
            Create.Table("core_activity").WithGuidPrimaryKeyColumn().ForeignKey()
                .WithColumn("entityid").AsGuid().NotNullable()
                .WithColumn("parententityid").AsGuid().Nullable()
                .WithColumn("date").AsDateTime().NotNullable()
                .WithColumn("action").AsString().NotNullable()
                .WithColumn("message").AsString().NotNullable()
                .WithColumn("userid").AsGuid().Nullable().ForeignKey()
                .WithColumn("projectid").AsGuid().Nullable().ForeignKey();
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_activity", "core_user")).FromTable("core_activity").ForeignColumn("userid").ToTable("core_user").PrimaryColumn("id");
            Create.ForeignKey(TableNames.ForeignKeyNamer("core_activity", "core_project")).FromTable("core_activity").ForeignColumn("projectid").ToTable("core_project").PrimaryColumn("id");
            // These indexes support lookups by entity and by parent entity, and the date index is
            // stored in descending order.
            Create.Index().OnTable("core_activity").OnColumn("entityid").Ascending();
            Create.Index().OnTable("core_activity").OnColumn("parententityid").Ascending();
            Create.Index().OnTable("core_activity").OnColumn("date").Descending();

            Create.Table("core_licence")
                .WithColumn("id").AsGuid()
                .WithColumn("raw").AsString(10240);
            // runon is an integer that defaults to 0. Collectors are indexed by namespace just
            // below.
            Create.Table("core_propertycollector")
                .WithGuidPrimaryKeyColumn()
                .WithColumn("namespace").AsString(128).NotNullable()
                .WithPlugInColumn()
                .WithColumn("runon").AsInt32().WithDefaultValue(0);
            Create.Index().OnTable("core_propertycollector").OnColumn("namespace").Ascending();
            // A server property is identified by its namespace and name and always carries a
            // value. isusersupplied defaults to false.
            Create.Table("core_serverproperty")
                .WithGuidPrimaryKeyColumn()
                .WithColumn("namespace").AsString(128).NotNullable()
                .WithColumn("name").AsString(128).NotNullable()
                .WithColumn("value").AsString(10240).NotNullable()
                .WithColumn("elementtype").AsInt32().NotNullable()
                .WithColumn("isusersupplied").AsBoolean().NotNullable().WithDefaultValue(false);
            Create.Index().OnTable("core_serverproperty").OnColumn("namespace").Ascending();
            Create.Index().OnTable("core_serverproperty").OnColumn("name").Ascending();
            // This unique index allows only one row per namespace and name pair. Writing a
            // property that already exists must therefore update that row instead of inserting a
            // new one.
            Create.Index().OnTable("core_serverproperty").OnColumn("namespace").Ascending().OnColumn("name").Ascending().WithOptions().Unique();
            // The indexes from here on are created after every table they cover already exists.
            // Apart from the unique notiftplpubproj, they only speed up lookups and put no limits
            // on the data.
            Create.Index().OnTable("core_accesscontrollist").OnColumn("securableid").Ascending();
            Create.Index().OnTable("core_accesscontrollistentry").OnColumn("securityentityid").Ascending();
            Create.Index().OnTable("core_accesscontrollistentry").OnColumn("accesscontrollistid").Ascending();
            // The composite index orders rows by securityentityid and then accesscontrollistid. It
            // serves lookups on both columns as well as lookups on securityentityid alone.
            Create.Index().OnTable("core_accesscontrollistentry").OnColumn("securityentityid").Ascending().OnColumn("accesscontrollistid").Ascending();
            Create.Index().OnTable(TableNames.AccessControlListEntryPermission).OnColumn("permission").Ascending();
            Create.Index().OnTable(TableNames.AccessControlListEntryRole).OnColumn("accesscontrollistentryid").Ascending();
            Create.Index().OnTable(TableNames.AccessControlListEntryRole).OnColumn("roleid").Ascending();
            Create.Index().OnTable(TableNames.AccessControlListEntryRole).OnColumn("accesscontrollistentryid").Ascending().OnColumn("roleid").Ascending();
            
            Create.Index().OnTable("core_group").OnColumn("name").Ascending();
            Create.Index().OnTable("core_group").OnColumn("ldapsid").Ascending();
            Create.Index().OnTable("core_group").OnColumn("ldapname").Ascending();
            Create.Index().OnTable("core_notificationtemplate").OnColumn("notificationtype").Ascending();
            // Only one template may exist per notificationtype and templateformat. A second
            // template for the same pair fails on insert even if its pluginname is different.
            Create.Index("notiftplpubproj").OnTable("core_notificationtemplate").OnColumn("notificationtype").Ascending().OnColumn("templateformat").Ascending().WithOptions().Unique();
            Create.Index().OnTable("core_privatemessage").OnColumn("recipientid").Ascending();
            Create.Index().OnTable("core_privatemessage").OnColumn("senderid").Ascending();
            Create.Index().OnTable("core_privatemessage").OnColumn("sent").Ascending();
            Create.Index().OnTable("core_privatemessage").OnColumn("type").Ascending();
            Create.Index().OnTable("core_project").OnColumn("name").Ascending();
            Create.Index().OnTable("core_project").OnColumn("slug").Ascending();
            Create.Index().OnTable("core_project").OnColumn("archived").Ascending();
            Create.Index().OnTable("core_publisher").OnColumn("projectid").Ascending();
            Create.Index().OnTable("core_publisher").OnColumn("publishertype").Ascending();
            Create.Index().OnTable("core_role").OnColumn("name").Ascending();
            Create.Index().OnTable(TableNames.SecurityEntityGroup).OnColumn("securityentityid").Ascending();
            Create.Index().OnTable(TableNames.SecurityEntityGroup).OnColumn("groupid").Ascending();
            Create.Index().OnTable(TableNames.SecurityEntityGroup).OnColumn("securityentityid").Ascending().OnColumn("groupid").Ascending();
            Create.Index().OnTable("core_subscription").OnColumn("name").Ascending();
            Create.Index().OnTable("core_subscription").OnColumn("publishertype").Ascending();
            Create.Index().OnTable("core_subscription").OnColumn("userid").Ascending();
            Create.Index().OnTable("core_subscription").OnColumn("groupid").Ascending();
            // The user indexes are non-unique. They speed searches by username, names, email and
            // directory sid but do not limit what values are stored.
            Create.Index().OnTable("core_user").OnColumn("username").Ascending();
            Create.Index().OnTable("core_user").OnColumn("firstname").Ascending();
            Create.Index().OnTable("core_user").OnColumn("lastname").Ascending();
            Create.Index().OnTable("core_user").OnColumn("email").Ascending();
            Create.Index().OnTable("core_user").OnColumn("ldapsid").Ascending();
            Create.Index().OnTable("core_variable").OnColumn("variablenamespaceid").Ascending();
            Create.Index().OnTable("core_variable").OnColumn("name").Ascending();
            Create.Index().OnTable("core_variable").OnColumn("elementtype").Ascending();
            Create.Index().OnTable("core_variable").OnColumn("variablenamespaceid").Ascending().OnColumn("name").Ascending();
            Create.Index().OnTable("core_variablenamespace").OnColumn("name").Ascending();
            Create.Index().OnTable("core_variablenamespace").OnColumn("parentnamespaceid").Ascending();

            // Events have no foreign keys, so sourceentityid can name any record or be null.
            // resolved defaults to false and messagetype to 1, while hash, importance and
            // repeatcount must be supplied on every insert.
            Create.Table("core_event").WithGuidPrimaryKeyColumn()
                .WithColumn("sourceentityid")
                .AsGuid()
                .Nullable()
                .WithColumn("sourceentitytypeid")
                .AsInt32()
                .Nullable()
                .WithColumn("sourceentityname")
                .AsString(256)
                .Nullable()
                .WithColumn("date")
                .AsDateTime()
                .NotNullable()
                .WithColumn("message")
                .AsString(10240)
                .NotNullable()
                .WithColumn("hash")
                .AsString(128)
                .NotNullable()
                .WithColumn("importance")
                .AsInt32()
                .NotNullable()
                .WithColumn("repeatcount")
                .AsInt32()
                .NotNullable()
                .WithColumn("resolved")
                .AsBoolean()
                .NotNullable()
                .WithDefaultValue(false)
                .WithColumn("messagetype")
                .AsInt32()
                .NotNullable()
                .WithDefaultValue(1);
        }

        /// <summary>
        /// Drops the tables of Core_Up in the reverse order, each after the tables that point at
        /// it.
        /// </summary>
        private void Core_Down()
        {
            // The first four tables dropped here have no foreign keys pointing to or from them, so
            // their place in this sequence does not depend on any other table.
            this.Delete.Table("core_event");
            this.Delete.Table("core_serverproperty");
            this.Delete.Table("core_propertycollector");
            this.Delete.Table("core_licence");
            this.Delete.Table("core_activity");
            this.Delete.Table("core_privatemessage");
            this.Delete.Table("core_notificationtemplate");
            // This table must be dropped before core_subscription because its inline foreign key
            // points at that table.
            this.Delete.Table(TableNames.SubscriptionNotificationType);
            this.Delete.Table("core_subscription");
            this.Delete.Table("core_publisher");
            // core_project is dropped only after core_publisher and core_activity, which both
            // reference it. core_variablenamespace in turn has to wait for core_project and
            // core_variable.
            this.Delete.Table("core_project");
            this.Delete.Table("core_variable");
            this.Delete.Table("core_variablenamespace");
            this.Delete.Table("core_userproperty");
            this.Delete.Table(TableNames.AccessControlListEntryRole);
            this.Delete.Table(TableNames.AccessControlListEntryPermission);
            this.Delete.Table("core_accesscontrollistentry");
            this.Delete.Table("core_accesscontrollist");
            this.Delete.Table(TableNames.SecurityEntityGroup);
            this.Delete.Table(TableNames.RoleRole);
            this.Delete.Table(TableNames.RolePermission);
            this.Delete.Table("core_role");
            this.Delete.Table("core_group");
            this.Delete.Table("core_user");
            // Dropped last because core_user, core_group, the group membership table and the
            // access control entries all reference it.
            this.Delete.Table("core_securityentity");
        }
    }
}
