using FluentMigrator;
using System;
using System.Linq;

namespace Continua.Migrations
{
    [Migration(149, "Add SharedResourceItemQuota table for agent share resource quotas")]
    public class Continua_1_0149 : Migration
    {
        public override void Up()
        {
            // The column check is the only guard for the index swap and the agentid drop, so those
            // steps run once, together.
            if (!Schema.Table("core_sharedresourceitem").Column("foragent").Exists())
            {
                Create.Column("foragent").OnTable("core_sharedresourceitem").AsBoolean().NotNullable().WithDefaultValue(false);
                // The old unique index covers agentid and must go before that column can be
                // dropped.
                if (Schema.Table("core_sharedresourceitem").Index("IX_core_sharedresourceitem_sharedresourceid_label_agentid").Exists())
                {
                    Delete.Index("IX_core_sharedresourceitem_sharedresourceid_label_agentid").OnTable("core_sharedresourceitem");
                }
                // Uniqueness now spans resource, label and foragent, so one label can exist once
                // shared and once per agent.
                Create.Index().OnTable("core_sharedresourceitem").OnColumn("sharedresourceid").Ascending().OnColumn("label").Ascending().OnColumn("foragent").Ascending().WithOptions().Unique();
                Delete.Column("agentid").FromTable("core_sharedresourceitem");
            }

            // Not guarded like the steps above, so a rerun after the table exists will fail. Each
            // row gives one agent's quota on one resource item.
            Create.Table("core_sharedresourceitemquota").WithGuidPrimaryKeyColumn().WithColumn("sharedresourceitemid").AsGuid().NotNullable().WithColumn("agentid").AsGuid().NotNullable().WithColumn("quota").AsInt32().NotNullable();
            Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("core_sharedresourceitemquota", "core_sharedresourceitem")).FromTable("core_sharedresourceitemquota").ForeignColumn("sharedresourceitemid").ToTable("core_sharedresourceitem").PrimaryColumn("id");
            Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("core_sharedresourceitemquota", "builds_agent")).FromTable("core_sharedresourceitemquota").ForeignColumn("agentid").ToTable("builds_agent").PrimaryColumn("id");
        }

        public override void Down()
        {

        }
    }
}
