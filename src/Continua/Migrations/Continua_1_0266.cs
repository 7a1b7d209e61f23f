/*
 * Adds requeue tracking to builds_stage: a non-null requeue count starting at zero, and an
 * optional requeuing user id tied to core_user by a named foreign key.
 */
using FluentMigrator;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
    /// <summary>
    /// Add new stage requeue properties
    /// </summary>
    [Migration(266, "Add new stage requeue properties")]
    public class Continua_1_0266 : Migration
    {
        public override void Up()
        {
            Create.Column("requeuecount").OnTable("builds_stage")
                .AsInt32().NotNullable().WithDefaultValue(0);

            Create.Column("requeuedbyuserid").OnTable("builds_stage")
                .AsGuid().Nullable().ForeignKey().WithDefaultValue(null);

            // The suffix makes the name specific to this column, since the namer is given only the
            // two table names.
            string requeuedbyForeign = Database.TableNames.ForeignKeyNamer("builds_stage", "core_user") + "_requeuedby";
            Create.ForeignKey(requeuedbyForeign).FromTable("builds_stage")
                .ForeignColumn("requeuedbyuserid").ToTable("core_user").PrimaryColumn("id");
        }

        public override void Down()
        {
        }
    }
}
