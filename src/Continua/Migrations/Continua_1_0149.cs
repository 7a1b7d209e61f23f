using FluentMigrator;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Continua.Migrations
{
    [Migration(149, "Add SharedResourceItemQuota table for agent share resource quotas")]
    public class Continua_1_0149 : Migration
    {
        public override void Up()
        {
            // Not guarded like the steps below, so a rerun after the table exists will fail. Each
            // row gives one agent's quota on one resource item.
            Create.Table("core_sharedresourceitemquota").WithGuidPrimaryKeyColumn().WithColumn("sharedresourceitemid").AsGuid().NotNullable().WithColumn("agentid").AsGuid().NotNullable().WithColumn("quota").AsInt32().NotNullable();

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
                // The agent ids become quota rows before the column and the old uniqueness go.
                Execute.WithConnection(MoveAgentIdsToQuotas);
                // Uniqueness now spans resource, label and foragent, so one label can exist once
                // shared and once for agents.
                Create.Index().OnTable("core_sharedresourceitem").OnColumn("sharedresourceid").Ascending().OnColumn("label").Ascending().OnColumn("foragent").Ascending().WithOptions().Unique();
                Delete.Column("agentid").FromTable("core_sharedresourceitem");
            }

            Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("core_sharedresourceitemquota", "core_sharedresourceitem")).FromTable("core_sharedresourceitemquota").ForeignColumn("sharedresourceitemid").ToTable("core_sharedresourceitem").PrimaryColumn("id");
            Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("core_sharedresourceitemquota", "builds_agent")).FromTable("core_sharedresourceitemquota").ForeignColumn("agentid").ToTable("builds_agent").PrimaryColumn("id");
        }

        public override void Down()
        {

        }

        /// <summary>
        /// Each item row with an agent id becomes that agent's quota on the one item of its
        /// resource and label, which is for agents: the first such row stays as that item, and
        /// the others hand their locks to it and go. A row whose agent is gone gives no quota.
        /// </summary>
        private static void MoveAgentIdsToQuotas(IDbConnection connection, IDbTransaction transaction)
        {
            var rows = new List<(Guid Id, string Item, Guid AgentId, int Quota, bool AgentExists)>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT i.id, i.sharedresourceid, i.label, i.agentid, i.quota, a.id FROM core_sharedresourceitem i LEFT OUTER JOIN builds_agent a ON a.id = i.agentid WHERE i.agentid IS NOT NULL";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add((reader.GetGuid(0), reader.GetGuid(1) + "/" + reader[2], reader.GetGuid(3), reader.GetInt32(4), !reader.IsDBNull(5)));
                }
            }

            var items = new Dictionary<string, Guid>();
            foreach (var row in rows)
            {
                if (!items.TryGetValue(row.Item, out var itemId))
                {
                    items[row.Item] = itemId = row.Id;
                    Run(connection, transaction, "UPDATE core_sharedresourceitem SET foragent = @p0 WHERE id = @p1", true, itemId);
                }
                else
                {
                    Run(connection, transaction, "UPDATE builds_configurationconditionsharedresourcelock SET sharedresourceitemid = @p0 WHERE sharedresourceitemid = @p1", itemId, row.Id);
                    Run(connection, transaction, "UPDATE builds_stagedefinitionsharedresourcelock SET sharedresourceitemid = @p0 WHERE sharedresourceitemid = @p1", itemId, row.Id);
                    Run(connection, transaction, "DELETE FROM core_sharedresourceitem WHERE id = @p0", row.Id);
                }
                if (row.AgentExists)
                    Run(connection, transaction, "INSERT INTO core_sharedresourceitemquota (id, sharedresourceitemid, agentid, quota) VALUES (@p0, @p1, @p2, @p3)", Guid.NewGuid(), itemId, row.AgentId, row.Quota);
            }
        }

        private static void Run(IDbConnection connection, IDbTransaction transaction, string sql, params object[] values)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = values[i];
                    command.Parameters.Add(parameter);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
