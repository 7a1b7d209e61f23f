namespace Continua.Migrations
{
    using Continua.Shared.Constants.Database;
    using Continua.Shared.Extensions;
    using FluentMigrator;
    using Continua.Modules.Builds.Common;

    public partial class Continua_1_0000 : Migration
    {
        private class Views
        {
            /// <summary>
            /// Three unioned branches, one row per configuration per branch: the newest queued
            /// build (summarystate 0, highest id) with its queued count, the newest running build
            /// (summarystate 1, highest id) with its running count, and the finished build
            /// (summarystate 2) whose finished time equals the latest for its configuration. The
            /// union drops exact duplicate rows, so two finished builds of one configuration
            /// sharing the same latest finished time both appear.
            /// </summary>
            public static string DetailsView = string.Format(@"create view {0} as 
										select	builds.id, configvers2.configurationid, config.name as configurationname, builds.version as buildversion,
												builds.summarystate, bstatus.state as buildstate, builds.started, builds.finished, users.username, 
												users.firstname, users.lastname, trigs.name as triggername, config.statisticsid as statisticsid,
												queued.queuedcount as queuedbuilds, 0 as runningbuilds
										from	{1} as builds inner join
												{2} as configvers2 on configvers2.id = builds.configurationversionid inner join
												{3} as config on config.id = configvers2.configurationid left outer join
												{4} as bstatus on builds.statusid = bstatus.id left outer join
												{5} as users on builds.userid = users.id left outer join
												{6} as trigs on builds.triggerid = trigs.id inner join
												(
													select	configvers.configurationid, max(b.id) as buildid, count(*) as queuedcount
													from	{1} as b inner join
															{2} as configvers on configvers.id = b.configurationversionid
													where summarystate = 0
													group by configvers.configurationid
												) as queued on queued.buildid = builds.id
										union
										select	builds.id, configvers2.configurationid, config.name as configurationname, builds.version as buildversion,
												builds.summarystate, bstatus.state as buildstate, builds.started, builds.finished, users.username, 
												users.firstname, users.lastname, trigs.name as triggername, config.statisticsid as statisticsid,
												0 as queuedbuilds, running.runningcount as runningbuilds
										from	{1} as builds inner join
												{2} as configvers2 on configvers2.id = builds.configurationversionid inner join
												{3} as config on config.id = configvers2.configurationid left outer join
												{4} as bstatus on builds.statusid = bstatus.id left outer join
												{5} as users on builds.userid = users.id left outer join
												{6} as trigs on builds.triggerid = trigs.id inner join
												(
													select	configvers.configurationid, max(b.id) as buildid, count(*) as runningcount
													from	{1} as b inner join
															{2} as configvers on configvers.id = b.configurationversionid
													where summarystate = 1
													group by configvers.configurationid
												) as running on running.buildid = builds.id
										union
										select	builds.id, configvers2.configurationid, config.name as configurationname, builds.version as buildversion,
												builds.summarystate, bstatus.state as buildstate, builds.started, builds.finished, users.username, 
												users.firstname, users.lastname, trigs.name as triggername, config.statisticsid as statisticsid,
												0 as queuedbuilds, 0 as runningbuilds
										from	{1} as builds inner join
												{2} as configvers2 on configvers2.id = builds.configurationversionid inner join
												{3} as config on config.id = configvers2.configurationid left outer join
												{4} as bstatus on builds.statusid = bstatus.id left outer join
												{5} as users on builds.userid = users.id left outer join
												{6} as trigs on builds.triggerid = trigs.id inner join
												(
													select	configvers.configurationid, max(b.finished) as finished
													from	{1} as b inner join
															{2} as configvers on configvers.id = b.configurationversionid
													where summarystate = 2
													group by configvers.configurationid
												) as finished on finished.configurationid = builds.configurationid and finished.finished = builds.finished",
                "builds_builddetails_view",
                "builds_build",
                "builds_configurationversion",
                "builds_configuration",
                "builds_buildstatus",
                "core_user",
                "builds_trigger");

            /// <summary>
            /// Placeholders here are numbered differently from the other views: {0} is the build
            /// table, {1} the status table and {2} the view name. Each configuration collapses to
            /// one row holding the highest queued id, running id and finished id; -1 marks a
            /// missing state, so max() prefers any real id. Example: a configuration with queued
            /// builds 7 and 9 and no running build gets queuedid 9 and runningid -1, and
            /// runningversion comes out null from the outer join. The finished branch joins on the
            /// finished time alone, not the configuration, so a build of another configuration
            /// finishing at the same moment can also feed its id. One line in that branch names the
            /// build table literally instead of through {0}.
            /// </summary>
            public static string BuildTilesView = string.Format(@"create view {2} as 
									select	y.configurationid, y.queuedid, y.runningid, y.finishedid, q.version as queuedversion, r.version as runningversion, 
											f.version as finishedversion, counts.running as runningcount, counts.queued as queuedcount, bstatus.state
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
                "builds_build", 
                "builds_buildstatus",
                "builds_buildtiles_view");

            /// <summary>
            /// Lists every queued or running build, plus for each configuration the build whose
            /// finished time matches that configuration's latest; the final where keeps only
            /// finished builds in that second half. As in the tiles view, the join on latestbuilds
            /// uses the finished time only, so builds from other configurations with an equal
            /// finished time are listed too.
            /// </summary>
            public static string ListView = string.Format(@"create view {0} as 
										select builds.id, builds.configurationid, config.name as configurationname, builds.version as buildversion,
												builds.summarystate, bstatus.state as buildstate, builds.started, builds.finished, users.username, users.firstname, users.lastname,
												trigs.name as triggername, config.statisticsid as statisticsid
										from	{1} as builds inner join
												{2} as config on config.id = builds.configurationid left outer join
												{3} as bstatus on builds.statusid = bstatus.id left outer join
												{4} as users on builds.userid = users.id left outer join
												{5} as trigs on builds.triggerid = trigs.id
										where summarystate = 1 or summarystate = 0
										union
										select	builds.id, builds.configurationid, config.name AS configurationname, builds.version AS buildversion, builds.summarystate, bstatus.state AS buildstate,
												builds.started, builds.finished, users.username, users.firstname, users.lastname, trigs.name AS triggername, config.statisticsid
										from	{1} builds
										join	{2} config ON config.id = builds.configurationid
										join	(select b.configurationid, max(b.finished) AS finished
												 from {1} b
												 where summarystate = 2
												 group by b.configurationid) latestbuilds ON latestbuilds.finished = builds.finished
										left join {3} bstatus on builds.statusid = bstatus.id
										left join {4} users on builds.userid = users.id
										left join {5} trigs ON builds.triggerid = trigs.id
										where	builds.summarystate = 2",
                "builds_buildlist_view",
                "builds_build",
                "builds_configuration",
                "builds_buildstatus",
                "core_user",
                "builds_trigger");

            /// <summary>
            /// Built on top of the namespace summary view, which must exist first and outlive this
            /// one; every counter is re-summed per build and assembly. Example: namespaces with 3
            /// and 4 passed tests in one assembly give passed = 7.
            /// </summary>
            public static string UnitTestAssemblySummaryView = string.Format(@"CREATE VIEW {0} AS
																					SELECT		buildid, assemblyname, 
																								sum(notrun) AS notrun,
																								sum(passed) AS passed,
																								sum(failed) AS failed,
																								sum(errors) AS errors,
																								sum(newfailures) AS newfailures,
																								sum(fixed) AS fixed,
																								sum(testtime) as testtime,
																								sum(inconclusive) as inconclusive,
																								sum(shelved) AS shelved,
																								sum(total) as total
																					FROM		{1}
																					GROUP BY	buildid, assemblyname", 
                        "builds_unittestassemblysummary_view",
                        "builds_unittestnamespacesummary_view");

            /// <summary>
            /// Rolls a fixture-level summary view up to one row per build, assembly and namespace,
            /// so that fixture view has to be created before this one.
            /// </summary>
            public static string UnitTestNamespaceSummaryView = string.Format(@"CREATE VIEW {0} AS
																				SELECT		buildid, assemblyname, namespace,
																							sum(notrun) AS notrun,
																							sum(passed) AS passed,
																							sum(failed) AS failed,
																							sum(errors) AS errors,
																							sum(newfailures) AS newfailures,
																							sum(fixed) AS fixed, 
																							sum(testtime) as testtime,
																							sum(inconclusive) as inconclusive,
																							sum(shelved) AS shelved,
																							sum(total) as total
																				FROM		{1}
																				GROUP BY	buildid, assemblyname, namespace", 
                        "builds_unittestnamespacesummary_view", 
                        "builds_unittestfixturesummary_view");

            /// <summary>
            /// Only finished builds (summarystate 2) appear. Artifact, changeset and tag counts
            /// come from left joins, so a build with none of them gets null rather than 0 in
            /// artifactcount, changesetcount and totaltags. firsttagname is the alphabetically
            /// lowest tag name. The inner join on configuration removes builds whose configuration
            /// row no longer exists.
            /// </summary>
            public static string BuildHistorySummaryView = string.Format(@" create view {8} as
									select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.statusid,builds.userid,
											builds.triggerid, builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry,
											builds.buildnumber, builds.version, builds.summarystate, builds.timeonqueue, config.name as configurationname,
											config.id as configurationid, x.total as artifactcount, users.username, users.firstname, users.lastname,
											trigs.name as triggername, buildchangeset.total as changesetcount, bstatus.state as buildstate, btag.totaltags as totaltags,
											btagname.firsttagname as firsttagname, builds.pinned as pinned, builds.pinuserid as pinuserid, builds.pincomment as pincomment
									from	{0} AS builds left outer join
											(select     buildid, sum(1) as total
											from          {1}
											group by buildid) as x on builds.id = x.buildid left outer join
											{2} as users on builds.userid = users.id left outer join
											{3} AS trigs on builds.triggerid = trigs.id left outer join
											{4} AS bStatus on builds.statusid = bstatus.id left outer join
											(select     buildid, sum(1) AS total
											from        {5}
											group by buildid) AS buildchangeset on builds.id = buildchangeset.buildid inner join
											{6} as config on builds.configurationid = config.id left outer join
											(select     buildid, count(*) AS totaltags
											from          {7}
											group by buildid) as btag on builds.id = btag.buildid left outer join
											(select     buildid, min(name) AS firsttagname
											from          {7}
											group by buildid) as btagname on builds.id = btagname.buildid
									where	(builds.summarystate = 2)", "builds_build",
                                                            "builds_artifact",
                                                            "core_user",
                                                            "builds_trigger",
                                                            "builds_buildstatus",
                                                            "builds_buildchangeset",
                                                            "builds_configuration",
                                                            "builds_buildtag",
                                                            "builds_buildsummaryhistory_view");
                }

        private partial class SqlServer_Views
        {
        }

        /// <summary>
        /// Rollback order matters: views go first because they reference the tables, then child
        /// tables before the tables they point at. Reordering a table drop ahead of a table that
        /// still references it will fail on the foreign key.
        /// </summary>
        private void Build_Down()
        {
            // Build Engine tables
            this.Execute.Sql(@"drop view builds_buildoverview_view");
            // This view reads builds_build, builds_artifact and builds_buildtag, so it is dropped
            // before any of those tables.
            this.Execute.Sql(@"drop view builds_buildsummaryhistory_view");
            this.Execute.Sql(@"drop view builds_buildsummary_view");
            this.Execute.Sql(@"drop view builds_metrics_view");
            this.Execute.Sql(@"drop view builds_stages_view");
            this.Delete.Table("builds_expirationpolicy");
            this.Delete.Table("builds_agentproperty");
            this.Delete.Table("builds_agentcachedrepository");
            this.Delete.Table("builds_agentfault");
            this.Delete.Table("builds_agent");
            this.Delete.Table("builds_agentauthorization");
            this.Delete.Table("builds_stagemetric");
            this.Delete.Table("builds_buildmetric");
            this.Delete.Table("builds_buildrepository");
            this.Delete.Table("builds_buildchangeset");
            this.Delete.Table("builds_stage");
            // builds_buildstatus carries a foreign key to builds_build, and builds_build also
            // references builds_buildstatus through statusid; dropping this key first breaks the
            // cycle so that either table can be deleted.
            this.Delete.ForeignKey(TableNames.ForeignKeyNamer("builds_buildstatus", "builds_build")).OnTable("builds_buildstatus");
            // builds_build goes only after every table that referenced it above (stage, changeset
            // link, repository link, metrics) has been removed.
            this.Delete.Table("builds_build");
            this.Delete.Table("builds_buildstatus");
            this.Delete.Table("builds_trigger");
            this.Delete.Table("builds_triggervariable");
            this.Delete.Table("builds_workspace");
            this.Delete.Table("builds_changesetfile");
            this.Delete.Table(BuildConstants.Database.TableNames.ChangesetIssue);
            this.Delete.Table("builds_changeset");
            this.Delete.Table(BuildConstants.Database.TableNames.ConfigurationVersionRepository);
            this.Delete.Table("builds_repositoryusermap");
            this.Delete.Table("builds_repository");
            this.Delete.Table("builds_issueconnector");
            this.Delete.Table("builds_stagedefinitionversionrequirement");
            this.Delete.Table("builds_configurationcondition");
            // Configuration and configuration version reference each other, so the key from
            // builds_configuration is removed before either table is dropped.
            this.Delete.ForeignKey(TableNames.ForeignKeyNamer("builds_configuration", "builds_configurationversion")).OnTable("builds_configuration");
            this.Delete.Table("builds_configurationversion");
            this.Delete.Table("builds_configuration");
            this.Delete.Table("builds_configurationstatistics");
            this.Delete.Table("builds_stagedefinitionversiongatecondition");
            // The variable prompt's key to builds_configuration is removed explicitly before the
            // table drop, even though builds_configuration has already been deleted above.
            this.Delete.ForeignKey(TableNames.ForeignKeyNamer("builds_variableprompt", "builds_configuration")).OnTable("builds_variableprompt");
            this.Delete.Table("builds_variableprompt");
        }
    }
}
