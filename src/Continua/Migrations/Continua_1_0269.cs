/*
 * Adds single-column indexes to builds_stage and builds_stagedefinition. It also replaces any
 * index named ix_builds_stage_stagedefinitionid_state_buildid with a new one on buildid,
 * stagedefinitionid and state, in that order.
 */
using System;
using System.Linq;
using FluentMigrator;

namespace Continua.Migrations
{
    [Migration(269, "Updates to indexes on stage and stage definition tables")]
    public class Continua_1_0269 : Migration
    {
        public override void Up()
        {
            Create.Index().OnTable("builds_stage").OnColumn("finished").Descending();
            Create.Index().OnTable("builds_stage").OnColumn("name").Ascending();
            Create.Index().OnTable("builds_stagedefinition").OnColumn("stageeditid").Ascending();
            Create.Index().OnTable("builds_stagedefinition").OnColumn("stageorder").Ascending();
            // Checking Exists lets Up run on databases that never had this index, where a plain
            // delete would fail.
            if (Schema.Table("builds_stage").Index("ix_builds_stage_stagedefinitionid_state_buildid").Exists())
            {
                Delete.Index("ix_builds_stage_stagedefinitionid_state_buildid").OnTable("builds_stage");
            }
            Create.Index().OnTable("builds_stage").OnColumn("buildid").Ascending().OnColumn("stagedefinitionid").Ascending().OnColumn("state").Ascending();
        }

        /// <summary>
        /// Down is empty, so a rollback leaves these indexes in place.
        /// </summary>
        public override void Down()
        {
        }
    }
}
