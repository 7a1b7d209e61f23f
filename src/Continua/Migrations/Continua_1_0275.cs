/*
 * Adds an expression and an optional sharedresourceid to stage-definition and
 * configuration-condition shared resource locks, with foreign keys to core_sharedresource. It also
 * adds an allowautomaticlabelcreation flag, default false, to shared resources.
 */
using System;
using Continua.Shared.Constants.Database;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(275, "Add fields to shared resource locks to support expressions")]
    public class Continua_1_0275 : Migration
    {
        public override void Up()
        {
            Alter.Table("core_sharedresource").AddColumn("allowautomaticlabelcreation").AsBoolean().NotNullable().WithDefaultValue(false);
            Alter.Table("builds_stagedefinitionsharedresourcelock").AddColumn("expression").AsString(1024).Nullable();
            // Nullable so existing locks stay valid; the foreign key below checks only rows where
            // this column is not null.
            Alter.Table("builds_stagedefinitionsharedresourcelock").AddColumn("sharedresourceid").AsGuid().Nullable();
            Alter.Table("builds_configurationconditionsharedresourcelock").AddColumn("expression").AsString(1024).Nullable();
            Alter.Table("builds_configurationconditionsharedresourcelock").AddColumn("sharedresourceid").AsGuid().Nullable();
            // The key name is built by TableNames.ForeignKeyNamer from builds_stagedefsrlock
            // rather than from the full table name used in FromTable.
            Create.ForeignKey(TableNames.ForeignKeyNamer("builds_stagedefsrlock", "core_sharedresource")).FromTable("builds_stagedefinitionsharedresourcelock").ForeignColumn("sharedresourceid").ToTable("core_sharedresource").PrimaryColumn("id");
            // Named from builds_configcondsrlock in the same way as the stage-definition key
            // above.
            Create.ForeignKey(TableNames.ForeignKeyNamer("builds_configcondsrlock", "core_sharedresource")).FromTable("builds_configurationconditionsharedresourcelock").ForeignColumn("sharedresourceid").ToTable("core_sharedresource").PrimaryColumn("id");
        }

        public override void Down()
        {
        }
    }
}
