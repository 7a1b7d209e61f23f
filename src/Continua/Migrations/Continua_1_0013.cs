/*
 * Drops the build stages view and recreates it with the stage columns, including previousduration,
 * joined to stage definitions.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;
namespace Continua.Migrations
{
    [Migration(13)]
    public class Continua_1_0013 : Migration
    {

        public override void Up()
        {
            Execute.Sql("DROP VIEW builds_stages_view");

            // Columns are qualified with the literal table name builds_stage, so the view is valid
            // only while TableNames.BuildStage resolves to that name. The inner join leaves out
            // any stage whose stagedefinitionid has no stage definition row.
            string stageViewCreateSql =
                string.Format(@"create view {0} as
												select	builds_stage.id, builds_stage.name, builds_stage.state, builds_stage.started, builds_stage.finished, builds_stage.buildid,
														builds_stage.stagedefinitionid, builds_stage.previousstageid, builds_stage.nextstageid, builds_stage.reservedagent,
														builds_stage.previousduration
												from	{1} inner join
												builds_stagedefinition on builds_stage.stagedefinitionid = builds_stagedefinition.id",
                    TableNames.StagesView, TableNames.BuildStage);

            Execute.Sql(stageViewCreateSql);
        }

        public override void Down()
        {
        }
    }
}
