/*
 * Replaces the PostgreSQL build tiles view, which gives one row per configuration. Each row holds
 * the newest queued, running and finished build ids and versions, the status of the finished
 * build, and counts of queued and running builds. Up drops the old view before creating the new
 * one, and both steps run only on PostgreSQL.
 */
using FluentMigrator;
using Continua.Shared.Constants.Database;
namespace Continua.Migrations
{
    [Migration(12)]
    public class Continua_1_0012 : Migration
    {
        class PostgreSQL_Views
        {
            public PostgreSQL_Views()
            {
            }

            /// <summary>
            /// Each union branch fills one id column and sets the others to -1, so max per
            /// configuration picks the real id, or -1 when no such build exists. The left join on a
            /// -1 id then gives a null version unless some build has id -1. Queued and running ids
            /// are the largest id with summarystate 0 or 1, and the finished id is a build whose
            /// finished time equals the configuration's latest. For example, queued ids 5 and 7
            /// plus running id 6 give queuedid 7, runningid 6, queuedcount 2 and runningcount 1.
            /// The ::int cast makes the summed counts integers.
            /// </summary>
            public static readonly string BuildTilesView =
                string.Format(@"create view {2} as 
									select	y.configurationid, y.queuedid, y.runningid, y.finishedid, q.version as queuedversion, r.version as runningversion, 
											f.version as finishedversion, counts.running::int as runningcount, counts.queued::int as queuedcount, bstatus.state
									from	(select	configurationid, max(queuedid) as queuedid, max(runningid) as runningid, max(finishedid) as finishedid
												from	(select	configurationid, max(started) as t, max(id) as queuedid, -1 as runningid, -1 as finishedid
														from	{0}
														where	(summarystate = 0)
												group by configurationid
												union
												select     configurationid, max(started) as t, -1 as queuedid, max(id) as runningid, -1 as finishedid
												from         {0} as builds_build_4
												where     (summarystate = 1)
												group by configurationid
												union
												select	b.configurationid, b.finished as t,(-1) as queuedid, (-1) as runningid, b.id as finishedid 
												from (
												select builds_build_3.configurationid, max(builds_build_3.finished) AS finished
												from builds_build builds_build_3
												where builds_build_3.summarystate = 2
												group by builds_build_3.configurationid) as fb 
												inner join {0} b ON fb.finished = b.finished) as x
												group by configurationid) as y left outer join
												{0} as q on q.id = y.queuedid left outer join
												{0} as r on r.id = y.runningid left outer join
												{0} as f on f.id = y.finishedid left outer join
												{1} as bstatus on f.statusid = bstatus.id left outer join
												(select		configurationid, sum(x_1.running) as running, sum(x_1.queued) as queued
												from
													(select     configurationid, 0 as running, count(summarystate) as queued
													from          {0} as builds_build_2
													where      (summarystate = 0)
													group by configurationid
													union
													select     configurationid, count(summarystate) as running, 0 as queued
													from         {0} as builds_build_1
													where     (summarystate = 1)
													group by configurationid) as x_1
													group by configurationid) as counts on y.configurationid = counts.configurationid",
                    TableNames.Build, TableNames.BuildStatus, TableNames.BuildTiles);
        }


        public override void Up()
        {
            IfDatabase("postgres").Execute.Sql("DROP VIEW builds_buildtiles_view");
            IfDatabase("postgres").Execute.Sql(PostgreSQL_Views.BuildTilesView);
        }

        public override void Down()
        {
        }
    }
}
