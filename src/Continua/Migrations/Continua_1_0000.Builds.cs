/*
 * Builds the build-engine part of the first schema version. Build_Up creates the tables, their
 * foreign keys and their indexes, and then runs a series of create view statements. The SQL for
 * those views lives in static strings on the nested view classes, and IfDatabase picks between the
 * PostgreSQL and SQL Server text. Build_Down undoes all of it: it drops every view first and then
 * drops the tables, each child before its parent. Constraint names come from
 * TableNames.ForeignKeyNamer in both directions, so a key that Build_Down removes by name must be
 * created here with the same table pair.
 */
namespace Continua.Migrations
{
    using Continua.Shared.Constants.Database;
    using Continua.Shared.Extensions;
    using FluentMigrator;
    using Continua.Modules.Builds.Common;

    public partial class Continua_1_0000 : Migration
    {
        /// <summary>
        /// Each field is a complete create view statement. string.Format fills it once, when the
        /// class is first used, with the view name and the table names. Because of that, the SQL
        /// text may contain no literal braces other than its numbered placeholders; string.Format
        /// would throw a FormatException on them and the class would fail to initialize.
        /// Placeholder numbering differs from view to view, so always read the argument list that
        /// follows each string.
        /// </summary>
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

            /// <summary>
            /// The views below are replaced by later versions before anything reads them, so
            /// they list only the plain columns of their tables.
            /// </summary>
            public static string MetricsBuildDurationView = string.Format(@"create view {0} as
										select	b.id, b.finished, b.timeonqueue, b.buildsuccess, b.version, v.configurationid
										from	{1} as b inner join
												{2} as v on b.configurationversionid = v.id
										where	b.finished is not null",
                "builds_metrics_buildduration_view",
                "builds_build",
                "builds_configurationversion");

            /// <summary>
            /// Keeps only finished builds, because the where clause requires a non-null finished
            /// time. It reaches the configuration through the build's configuration version. Each
            /// output row is one metric name and value for one build, so a build with five metrics
            /// gives five rows. The inner joins drop any metric whose build or configuration
            /// version row is absent.
            /// </summary>
            public static string MetricsCrossTabUnitTestsView = string.Format(@"create view {0} as
										select	v.configurationid, bm.buildid, b.finished, b.version, bm.name, bm.value
										from	{1} as bm inner join
												{2} as b on bm.buildid = b.id inner join
												{3} as v on b.configurationversionid = v.id
										where	b.finished is not null",
                "builds_metrics_crosstab_unittests",
                "builds_buildmetric",
                "builds_build",
                "builds_configurationversion");

            /// <summary>
            /// Copies only eight changeset columns. It leaves out errormessage, cacherevision,
            /// parents, branchid and issueconnectorid. The view name comes from BuildConstants, so
            /// Build_Down drops it through that same constant.
            /// </summary>
            public static string ChangesetView = string.Format(@"create view {0} as
										select	cs.id, cs.revision, cs.branch, cs.username, cs.created, cs.comment, cs.repositoryid, cs.userid
										from	{1} as cs",
                BuildConstants.Database.ViewNames.ChangesetView,
                "builds_changeset");

            /// <summary>
            /// The link row's own id stays as id, and the changeset id is exposed as changesetid so
            /// the two do not collide. The inner join needs a matching changeset. Link rows whose
            /// buildid is null still appear, because buildid is not filtered.
            /// </summary>
            public static string BuildChangesetView = string.Format(@"create view {0} as
										select	bc.id, bc.buildid, bc.triggering, bc.tobuild, cs.id as changesetid, cs.revision, cs.branch, cs.username, cs.created, cs.comment, cs.repositoryid
										from	{1} as bc inner join
												{2} as cs on bc.changesetid = cs.id",
                BuildConstants.Database.ViewNames.BuildChangesetView,
                "builds_buildchangeset",
                "builds_changeset");

            /// <summary>
            /// Renames name to configurationname. It passes the other four columns through
            /// unchanged and applies no filter, so disabled configurations appear as well.
            /// </summary>
            public static string ViewableConfigurationsView = string.Format(@"create view {0} as
										select	config.id, config.name as configurationname, config.projectid, config.enabled, config.latestconfigurationversionid
										from	{1} as config",
                BuildConstants.Database.ViewNames.ViewableConfigurationsView,
                "builds_configuration");
                }

        private partial class SqlServer_Views
        {
        }

        /// <summary>
        /// Creates the builds tables and views as the later migrations and the NHibernate
        /// mappings find them: the columns that later versions alter, rename or drop are here,
        /// the ones that they add are not. Tables are created before the tables that point at
        /// them.
        /// </summary>
        private void Build_Up()
        {
            // Created first because builds_configuration.statisticsid is a non-null key to this
            // table. Every configuration row therefore needs a statistics row inserted before it.
            // The counters start at 0 and start stays null until it is set.
            this.Create.Table("builds_configurationstatistics").WithGuidPrimaryKeyColumn()
                .WithColumn("total").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("completed").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("success").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("failure").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("failstreak").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("start").AsDateTime().Nullable();

            // statisticsid, projectid and variablenamespaceid are non-null, so their target rows
            // must exist before a configuration is inserted. latestconfigurationversionid is
            // nullable. That lets a configuration be inserted before its first version exists,
            // which the two tables need because they point at each other. nextbuildnumber starts
            // at 1.
            this.Create.Table("builds_configuration").WithGuidPrimaryKeyColumn().WithNameColumn().WithDescriptionColumn().WithArchivedColumn()
                .WithColumn("namelower").AsString(128).NotNullable()
                .WithColumn("namesortcode").AsString(256).Nullable()
                .WithColumn("versionformat").AsString(128).NotNullable()
                .WithColumn("nextbuildnumber").AsInt32().NotNullable().WithDefaultValue(1)
                .WithColumn("enabled").AsBoolean().NotNullable().WithDefaultValue(true)
                .WithColumn("enablerequeuebuildbutton").AsBoolean().NotNullable().WithDefaultValue(true)
                .WithColumn("statisticsid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("projectid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("variablenamespaceid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("latestconfigurationversionid").AsGuid().Nullable().ForeignKey();
            // The constraint name is derived from the pair of table names. Build_Down never
            // removes this key by name; it disappears when builds_configuration is dropped.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_configuration", "builds_configurationstatistics")).FromTable("builds_configuration").ForeignColumn("statisticsid").ToTable("builds_configurationstatistics").PrimaryColumn("id");
            // core_project must already exist when this runs, because the constraint is created
            // straight away.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_configuration", "core_project")).FromTable("builds_configuration").ForeignColumn("projectid").ToTable("core_project").PrimaryColumn("id");
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_configuration", "core_variablenamespace")).FromTable("builds_configuration").ForeignColumn("variablenamespaceid").ToTable("core_variablenamespace").PrimaryColumn("id");
            // Speeds up the per-project lookups of configurations.
            this.Create.Index().OnTable("builds_configuration").OnColumn("projectid").Ascending();

            // Each version row belongs to exactly one configuration through its non-null
            // configurationid. version is an integer with no default, so the writer must supply
            // it.
            this.Create.Table("builds_configurationversion").WithGuidPrimaryKeyColumn()
                .WithColumn("version").AsInt32().NotNullable()
                .WithColumn("sourcecheckoutlocation").AsString(1024).Nullable()
                .WithColumn("configurationid").AsGuid().NotNullable().ForeignKey();
            // This key can be created now because builds_configuration already exists.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_configurationversion", "builds_configuration")).FromTable("builds_configurationversion").ForeignColumn("configurationid").ToTable("builds_configuration").PrimaryColumn("id");
            // Configuration and configuration version point at each other, so this key follows
            // the second table.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_configuration", "builds_configurationversion")).FromTable("builds_configuration").ForeignColumn("latestconfigurationversionid").ToTable("builds_configurationversion").PrimaryColumn("id");
            // Supports joins from builds and stage definitions back to a configuration's versions.
            this.Create.Index().OnTable("builds_configurationversion").OnColumn("configurationid").Ascending();

            // The four rule columns are non-null strings of up to 10240 characters, so empty rules
            // must be written as empty strings, not null. Each stage definition belongs to one
            // project and one configuration version. requireslicense defaults to true and
            // stageorder to 0.
            this.Create.Table("builds_stagedefinition").WithGuidPrimaryKeyColumn().WithNameColumn().WithDescriptionColumn()
                .WithColumn("automaticallypromote").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("artifactrules").AsString(10240).NotNullable()
                .WithColumn("workspacerules").AsString(10240).NotNullable()
                .WithColumn("workspacerepositoryrules").AsString(10240).NotNullable()
                .WithColumn("stageorder").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("actions").AsString(10240).Nullable()
                .WithColumn("logworkspacefiles").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("logrepositoryfiles").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("logartifactfiles").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("registerartifactsforresults").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("requireslicense").AsBoolean().NotNullable().WithDefaultValue(true)
                .WithColumn("agentpriorityexpression").AsString(1024).Nullable()
                .WithColumn("reversepriorityorder").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("priorityoverridescapacity").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("projectid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("configurationversionid").AsGuid().NotNullable().ForeignKey();
            // Builds_Down drops this table before core_project's references matter, since stage
            // definitions go well before the configuration tables.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_stagedefinition", "core_project")).FromTable("builds_stagedefinition").ForeignColumn("projectid").ToTable("core_project").PrimaryColumn("id");
            // Because stage definitions hang off a configuration version,
            // builds_configurationversion can be dropped only after this table is gone.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_stagedefinition", "builds_configurationversion")).FromTable("builds_stagedefinition").ForeignColumn("configurationversionid").ToTable("builds_configurationversion").PrimaryColumn("id");
            // Supports loading the stage definitions of one configuration version.
            this.Create.Index().OnTable("builds_stagedefinition").OnColumn("configurationversionid").Ascending();

            // Declares no primary key, so a row is identified only by its column values. leftvalue
            // and operator are required; rightvalue may be null.
            this.Create.Table("builds_stagedefinitionversionrequirement")
                .WithColumn("leftvalue").AsString(1024).NotNullable()
                .WithColumn("operator").AsString(256).NotNullable()
                .WithColumn("rightvalue").AsString(1024).Nullable()
                .WithColumn("stagedefinitionid").AsGuid().NotNullable().ForeignKey();
            // Requirement rows must be dropped before builds_stagedefinition, and Build_Down keeps
            // that order.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_stagedefinitionversionrequirement", "builds_stagedefinition")).FromTable("builds_stagedefinitionversionrequirement").ForeignColumn("stagedefinitionid").ToTable("builds_stagedefinition").PrimaryColumn("id");
            // Has the same shape as the requirement table, but leftvalue and rightvalue allow up
            // to 10240 characters, and there is again no primary key.
            this.Create.Table("builds_stagedefinitionversiongatecondition")
                .WithColumn("leftvalue").AsString(10240).NotNullable()
                .WithColumn("operator").AsString(256).NotNullable()
                .WithColumn("rightvalue").AsString(10240).Nullable()
                .WithColumn("stagedefinitionid").AsGuid().NotNullable().ForeignKey();
            // Ties each gate condition to its stage definition. A condition therefore cannot
            // outlive that definition while this key exists.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_stagedefinitionversiongatecondition", "builds_stagedefinition")).FromTable("builds_stagedefinitionversiongatecondition").ForeignColumn("stagedefinitionid").ToTable("builds_stagedefinition").PrimaryColumn("id");

            // behaviour and appliedto are required integers with no default, so the writer chooses
            // both.
            this.Create.Table("builds_configurationcondition").WithGuidPrimaryKeyColumn()
                .WithColumn("behaviour").AsInt32().NotNullable()
                .WithColumn("appliedto").AsInt32().NotNullable()
                .WithColumn("configurationid").AsGuid().NotNullable().ForeignKey();
            // A condition cannot be inserted until its configuration exists.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_configurationcondition", "builds_configuration")).FromTable("builds_configurationcondition").ForeignColumn("configurationid").ToTable("builds_configuration").PrimaryColumn("id");
            // Declares no primary key. Each row is one left, operator, right expression of its
            // parent condition.
            this.Create.Table("builds_configurationconditionexpression")
                .WithColumn("leftvalue").AsString(10240).NotNullable()
                .WithColumn("operator").AsString(256).NotNullable()
                .WithColumn("rightvalue").AsString(10240).Nullable()
                .WithColumn("configurationconditionid").AsGuid().NotNullable().ForeignKey();
            // Expressions must be removed before their condition, which Build_Down does by
            // dropping this table first.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_configurationconditionexpression", "builds_configurationcondition")).FromTable("builds_configurationconditionexpression").ForeignColumn("configurationconditionid").ToTable("builds_configurationcondition").PrimaryColumn("id");

            // variablename is limited to 128 characters. valueoptions is an optional string of up
            // to 10240 characters, and readonly defaults to false.
            this.Create.Table("builds_variableprompt").WithGuidPrimaryKeyColumn()
                .WithColumn("variablename").AsString(128).NotNullable()
                .WithColumn("prompttype").AsInt32().NotNullable()
                .WithColumn("valueoptions").AsString(10240).Nullable()
                .WithColumn("readonly").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("configurationid").AsGuid().NotNullable().ForeignKey();
            // Build_Down deletes this key by the same name pair before dropping
            // builds_configuration, so the two calls must keep matching arguments.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_variableprompt", "builds_configuration")).FromTable("builds_variableprompt").ForeignColumn("configurationid").ToTable("builds_configuration").PrimaryColumn("id");
            // Each validation rule belongs to one prompt. message, expression and operator are all
            // required.
            this.Create.Table("builds_variablepromptvalidationexpression").WithGuidPrimaryKeyColumn()
                .WithColumn("message").AsString(1024).NotNullable()
                .WithColumn("expression").AsString(1024).NotNullable()
                .WithColumn("operator").AsInt32().NotNullable()
                .WithColumn("variablepromptid").AsGuid().NotNullable().ForeignKey();
            // Makes Build_Down drop validation rules before builds_variableprompt.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_variablepromptvalidationexpression", "builds_variableprompt")).FromTable("builds_variablepromptvalidationexpression").ForeignColumn("variablepromptid").ToTable("builds_variableprompt").PrimaryColumn("id");

            // The unique constraint on name makes a second connector with the same name fail to
            // insert. The table is created ahead of builds_repository and builds_changeset, which
            // both point at it.
            this.Create.Table("builds_issueconnector").WithGuidPrimaryKeyColumn().WithArchivedColumn()
                .WithColumn("name").AsString(256).NotNullable().Unique()
                .WithColumn("serverurl").AsString(1024).Nullable()
                .WithColumn("regex").AsString(1024).Nullable();

            // The id is an integer identity column, unlike the GUID keys elsewhere, so the
            // database assigns it on insert. lastchangesetid defaults to 0.
            this.Create.Table("builds_repositorydata")
                .WithColumn("id").AsInt32().NotNullable().PrimaryKey().Identity().WithPlugInColumn()
                .WithColumn("latestcachedupdate").AsDateTime().Nullable()
                .WithColumn("lastchecked").AsDateTime().Nullable()
                .WithColumn("lastchangesetdatetime").AsDateTime().Nullable()
                .WithColumn("lastchangesetid").AsInt32().NotNullable().WithDefaultValue(0);
            // configurationid, projectid and issueconnectorid are nullable. repodataid is
            // required, so a repository data row must be inserted first and its generated id used
            // here. shortid allows at most 8 characters.
            this.Create.Table("builds_repository").WithGuidPrimaryKeyColumn().WithArchivedColumn()
                .WithColumn("shortid").AsString(8).NotNullable()
                .WithColumn("name").AsString(128).NotNullable()
                .WithColumn("description").AsString(1024).Nullable()
                .WithColumn("pollingtype").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("interval").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("configurationid").AsGuid().Nullable().ForeignKey()
                .WithColumn("projectid").AsGuid().Nullable().ForeignKey()
                .WithColumn("issueconnectorid").AsGuid().Nullable().ForeignKey()
                .WithColumn("repodataid").AsInt32().NotNullable().ForeignKey();
            // Because this key exists, builds_repository must be dropped before
            // builds_configuration on rollback.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_repository", "builds_configuration")).FromTable("builds_repository").ForeignColumn("configurationid").ToTable("builds_configuration").PrimaryColumn("id");
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_repository", "core_project")).FromTable("builds_repository").ForeignColumn("projectid").ToTable("core_project").PrimaryColumn("id");
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_repository", "builds_issueconnector")).FromTable("builds_repository").ForeignColumn("issueconnectorid").ToTable("builds_issueconnector").PrimaryColumn("id");
            // This required key is why builds_repositorydata is dropped only after
            // builds_repository.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_repository", "builds_repositorydata")).FromTable("builds_repository").ForeignColumn("repodataid").ToTable("builds_repositorydata").PrimaryColumn("id");
            // Supports listing the repositories of one project.
            this.Create.Index().OnTable("builds_repository").OnColumn("projectid").Ascending();

            // Maps a user name as seen by one repository type to a user account. repositoryid may
            // be null, so a mapping need not name one repository.
            this.Create.Table("builds_repositoryusermap").WithGuidPrimaryKeyColumn()
                .WithColumn("username").AsString(256).NotNullable()
                .WithColumn("repositorytype").AsString(256).NotNullable()
                .WithColumn("userid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("repositoryid").AsGuid().Nullable().ForeignKey();
            // A mapping row needs an existing user.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_repositoryusermap", "core_user")).FromTable("builds_repositoryusermap").ForeignColumn("userid").ToTable("core_user").PrimaryColumn("id");
            // Ties a mapping to a repository when repositoryid is set. A null repositoryid passes
            // this key.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_repositoryusermap", "builds_repository")).FromTable("builds_repositoryusermap").ForeignColumn("repositoryid").ToTable("builds_repository").PrimaryColumn("id");

            // The id is an integer primary key without Identity, so every insert must supply its
            // own value. lastcommitdate is required, while lastbuilddate stays null until it is
            // set. New branches default to active and not deleted.
            this.Create.Table(BuildConstants.Database.TableNames.RepositoryBranch)
                .WithColumn("id").AsInt32().NotNullable().PrimaryKey()
                .WithColumn("path").AsString(1024).NotNullable()
                .WithColumn("displayname").AsString(1024).Nullable()
                .WithColumn("isdeletedorclosed").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("isactive").AsBoolean().NotNullable().WithDefaultValue(true)
                .WithColumn("lastbuilddate").AsDateTime().Nullable()
                .WithColumn("lastcommitdate").AsDateTime().NotNullable()
                .WithColumn("repositoryid").AsGuid().NotNullable().ForeignKey();
            // A branch cannot exist without its repository. Changesets point at branches, so on
            // rollback the changeset table is dropped before this one.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer(BuildConstants.Database.TableNames.RepositoryBranch, "builds_repository")).FromTable(BuildConstants.Database.TableNames.RepositoryBranch).ForeignColumn("repositoryid").ToTable("builds_repository").PrimaryColumn("id");

            // A pure link table of two required GUIDs with no primary key. Nothing in the schema
            // rejects a duplicate configuration and repository pair.
            this.Create.Table(BuildConstants.Database.TableNames.ConfigurationRepository)
                .WithColumn("configurationid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("repositoryid").AsGuid().NotNullable().ForeignKey();
            // Both keys on this link table must go before builds_configuration or
            // builds_repository can be dropped.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer(BuildConstants.Database.TableNames.ConfigurationRepository, "builds_configuration")).FromTable(BuildConstants.Database.TableNames.ConfigurationRepository).ForeignColumn("configurationid").ToTable("builds_configuration").PrimaryColumn("id");
            this.Create.ForeignKey(TableNames.ForeignKeyNamer(BuildConstants.Database.TableNames.ConfigurationRepository, "builds_repository")).FromTable(BuildConstants.Database.TableNames.ConfigurationRepository).ForeignColumn("repositoryid").ToTable("builds_repository").PrimaryColumn("id");
            // The same link shape as the configuration table, but keyed by configuration version.
            this.Create.Table(BuildConstants.Database.TableNames.ConfigurationVersionRepository)
                .WithColumn("configurationversionid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("repositoryid").AsGuid().NotNullable().ForeignKey();
            // This key forces rollback to remove this link table before
            // builds_configurationversion.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer(BuildConstants.Database.TableNames.ConfigurationVersionRepository, "builds_configurationversion")).FromTable(BuildConstants.Database.TableNames.ConfigurationVersionRepository).ForeignColumn("configurationversionid").ToTable("builds_configurationversion").PrimaryColumn("id");
            this.Create.ForeignKey(TableNames.ForeignKeyNamer(BuildConstants.Database.TableNames.ConfigurationVersionRepository, "builds_repository")).FromTable(BuildConstants.Database.TableNames.ConfigurationVersionRepository).ForeignColumn("repositoryid").ToTable("builds_repository").PrimaryColumn("id");

            // The id is an identity integer. Triggers refer to it through their non-null dataid,
            // so this table is created before builds_trigger.
            this.Create.Table("builds_triggerdata")
                .WithColumn("id").AsInt32().NotNullable().PrimaryKey().Identity().WithPlugInColumn()
                .WithColumn("lasttriggered").AsDateTime().Nullable();
            // Each trigger belongs to one configuration and one trigger data row. priority and
            // changesetassociation default to 0, and enabled defaults to true.
            this.Create.Table("builds_trigger").WithGuidPrimaryKeyColumn().WithArchivedColumn()
                .WithColumn("name").AsString(128).NotNullable()
                .WithColumn("description").AsString(256).Nullable()
                .WithColumn("priority").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("enabled").AsBoolean().NotNullable().WithDefaultValue(true)
                .WithColumn("changesetassociation").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("configurationid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("dataid").AsInt32().NotNullable().ForeignKey();
            // Rollback must drop builds_trigger before builds_configuration.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_trigger", "builds_configuration")).FromTable("builds_trigger").ForeignColumn("configurationid").ToTable("builds_configuration").PrimaryColumn("id");
            // Because dataid is required, a trigger data row is inserted before its trigger and
            // dropped after it.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_trigger", "builds_triggerdata")).FromTable("builds_trigger").ForeignColumn("dataid").ToTable("builds_triggerdata").PrimaryColumn("id");
            // value is optional and allows up to 10240 characters. name is required and limited to
            // 128.
            this.Create.Table("builds_triggervariable").WithGuidPrimaryKeyColumn()
                .WithColumn("name").AsString(128).NotNullable()
                .WithColumn("value").AsString(10240).Nullable()
                .WithColumn("triggerid").AsGuid().NotNullable().ForeignKey();
            // Variables must be removed before their trigger; Build_Down drops this table just
            // ahead of builds_trigger.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_triggervariable", "builds_trigger")).FromTable("builds_triggervariable").ForeignColumn("triggerid").ToTable("builds_trigger").PrimaryColumn("id");

            // Holds only a relative path. Builds point at it through their nullable workspaceid.
            this.Create.Table("builds_workspace").WithGuidPrimaryKeyColumn()
                .WithColumn("relativepath").AsString(1024).NotNullable();

            // userid is nullable, so an authorization row can exist without a user.
            this.Create.Table("builds_agentauthorization").WithGuidPrimaryKeyColumn()
                .WithColumn("date").AsDateTime().NotNullable()
                .WithColumn("userid").AsGuid().Nullable().ForeignKey();
            // This key needs core_user to exist already.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_agentauthorization", "core_user")).FromTable("builds_agentauthorization").ForeignColumn("userid").ToTable("core_user").PrimaryColumn("id");
            // The unique constraint on hostname means that registering a second agent with the
            // same host name fails. maxconcurrentstages defaults to 1. agentauthorizationid is
            // nullable.
            this.Create.Table("builds_agent").WithGuidPrimaryKeyColumn()
                .WithColumn("address").AsString(128).NotNullable()
                .WithColumn("hostname").AsString(256).NotNullable().Unique()
                .WithColumn("port").AsInt32().NotNullable()
                .WithColumn("version").AsString(128).NotNullable()
                .WithColumn("lastactive").AsDateTime().NotNullable()
                .WithColumn("maxconcurrentstages").AsInt32().NotNullable().WithDefaultValue(1)
                .WithColumn("agentauthorizationid").AsGuid().Nullable().ForeignKey();
            // Because of this key, agents are dropped before builds_agentauthorization on
            // rollback.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_agent", "builds_agentauthorization")).FromTable("builds_agent").ForeignColumn("agentauthorizationid").ToTable("builds_agentauthorization").PrimaryColumn("id");
            // Supports queries that sort or filter agents by when they were last active.
            this.Create.Index().OnTable("builds_agent").OnColumn("lastactive").Ascending();
            // importance defaults to 0. message is required and can be up to 10240 characters
            // long.
            this.Create.Table("builds_agentfault").WithGuidPrimaryKeyColumn()
                .WithColumn("message").AsString(10240).NotNullable()
                .WithColumn("importance").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("agentid").AsGuid().NotNullable().ForeignKey();
            // Faults are dropped before builds_agent because of this key.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_agentfault", "builds_agent")).FromTable("builds_agentfault").ForeignColumn("agentid").ToTable("builds_agent").PrimaryColumn("id");
            // repositoryid is a plain required column with no key, so it is not tied to
            // builds_repository and does not affect drop order against it.
            this.Create.Table("builds_agentcachedrepository").WithGuidPrimaryKeyColumn()
                .WithColumn("repositoryid").AsGuid().NotNullable()
                .WithColumn("sourcecheckoutlocation").AsString(1024).Nullable()
                .WithColumn("agentid").AsGuid().NotNullable().ForeignKey();
            // Ties each cached repository entry to one agent.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_agentcachedrepository", "builds_agent")).FromTable("builds_agentcachedrepository").ForeignColumn("agentid").ToTable("builds_agent").PrimaryColumn("id");
            // agentid has no key here, so this table can be dropped at any point relative to
            // builds_agent. value is required, and isusersupplied defaults to false.
            this.Create.Table("builds_agentproperty").WithGuidPrimaryKeyColumn()
                .WithColumn("agentid").AsGuid().NotNullable()
                .WithColumn("namespace").AsString(128).NotNullable()
                .WithColumn("name").AsString(128).NotNullable()
                .WithColumn("value").AsString(10240).NotNullable()
                .WithColumn("elementtype").AsInt32().NotNullable()
                .WithColumn("isusersupplied").AsBoolean().NotNullable().WithDefaultValue(false);
            // Declares no primary key and has the same left, operator, right shape as the other
            // condition tables.
            this.Create.Table("builds_agentcondition")
                .WithColumn("leftvalue").AsString(10240).NotNullable()
                .WithColumn("operator").AsString(256).NotNullable()
                .WithColumn("rightvalue").AsString(10240).Nullable()
                .WithColumn("agentid").AsGuid().NotNullable().ForeignKey();
            // Conditions are dropped before builds_agent because of this key.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_agentcondition", "builds_agent")).FromTable("builds_agentcondition").ForeignColumn("agentid").ToTable("builds_agent").PrimaryColumn("id");

            // buildid is an integer to match the integer identity id of builds_build. Its key
            // cannot be created yet, because builds_build does not exist until the next statement;
            // it is created just after that table.
            this.Create.Table("builds_buildstatus").WithGuidPrimaryKeyColumn()
                .WithColumn("state").AsInt32().NotNullable()
                .WithColumn("date").AsDateTime().NotNullable()
                .WithColumn("message").AsString(1024).Nullable()
                .WithColumn("buildid").AsInt32().NotNullable().ForeignKey();
            // Version 22 replaces the id generator of this table by core_nh_hilo.
            this.Create.Table("builds_build")
                .WithColumn("id").AsInt32().NotNullable().PrimaryKey().Identity()
                .WithColumn("buildnumber").AsInt32().NotNullable()
                .WithColumn("version").AsString(128).NotNullable()
                .WithColumn("started").AsDateTime().Nullable()
                .WithColumn("finished").AsDateTime().Nullable()
                .WithColumn("queued").AsDateTime().Nullable()
                .WithColumn("pinned").AsDateTime().Nullable()
                .WithColumn("pincomment").AsString(256).Nullable()
                .WithColumn("priority").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("summarystate").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("buildsuccess").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("onlynotifytriggeringusers").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("quietperiodlength").AsInt32().Nullable()
                .WithColumn("quietperiodexpiry").AsDateTime().Nullable()
                .WithColumn("timeonqueue").AsInt64().NotNullable().WithDefaultValue(0)
                .WithColumn("isfeaturebranchbuild").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("usesdefaultbranch").AsBoolean().NotNullable().WithDefaultValue(true)
                .WithColumn("cleanedup").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("hasnewchanges").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("startedfromipaddress").AsString(128).Nullable()
                .WithColumn("statusid").AsGuid().Nullable().ForeignKey()
                .WithColumn("configurationversionid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("configurationid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("workspaceid").AsGuid().Nullable().ForeignKey()
                .WithColumn("userid").AsGuid().Nullable().ForeignKey()
                .WithColumn("pinuserid").AsGuid().Nullable().ForeignKey()
                .WithColumn("triggerid").AsGuid().Nullable().ForeignKey()
                .WithColumn("variablenamespaceid").AsGuid().NotNullable().ForeignKey();
            // Creates the first half of the cycle between builds and their status. The build row
            // is inserted first with a null statusid, status rows then point back through buildid,
            // and the build's statusid is set afterwards.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_build", "builds_buildstatus")).FromTable("builds_build").ForeignColumn("statusid").ToTable("builds_buildstatus").PrimaryColumn("id");
            // Completes the cycle. It can only run now that both tables exist. Build_Down removes
            // it by this same name pair.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_buildstatus", "builds_build")).FromTable("builds_buildstatus").ForeignColumn("buildid").ToTable("builds_build").PrimaryColumn("id");
            // Ties a build to the exact configuration version it ran. DetailsView,
            // MetricsBuildDurationView and MetricsCrossTabUnitTestsView reach the configuration
            // through this column.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_build", "builds_configurationversion")).FromTable("builds_build").ForeignColumn("configurationversionid").ToTable("builds_configurationversion").PrimaryColumn("id");
            // Builds also carry configurationid directly. ListView, BuildTilesView and
            // BuildHistorySummaryView join on it instead of going through the version.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_build", "builds_configuration")).FromTable("builds_build").ForeignColumn("configurationid").ToTable("builds_configuration").PrimaryColumn("id");
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_build", "builds_workspace")).FromTable("builds_build").ForeignColumn("workspaceid").ToTable("builds_workspace").PrimaryColumn("id");
            // The user who started the build may be null, so the views reach core_user through
            // left joins.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_build", "core_user")).FromTable("builds_build").ForeignColumn("userid").ToTable("core_user").PrimaryColumn("id");
            // builds_build has two keys to core_user. Passing core_user_pin as the second argument
            // gives this key a name different from the one for userid.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_build", "core_user_pin")).FromTable("builds_build").ForeignColumn("pinuserid").ToTable("core_user").PrimaryColumn("id");
            // triggerid is nullable, which is why the views left join the trigger table.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_build", "builds_trigger")).FromTable("builds_build").ForeignColumn("triggerid").ToTable("builds_trigger").PrimaryColumn("id");
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_build", "core_variablenamespace")).FromTable("builds_build").ForeignColumn("variablenamespaceid").ToTable("core_variablenamespace").PrimaryColumn("id");
            // Leads with summarystate, which matches the where summarystate = n filters in the
            // view subqueries that take max(id) or max(finished) for each group.
            this.Create.Index().OnTable("builds_build").OnColumn("summarystate").Ascending().OnColumn("id").Ascending().OnColumn("finished").Ascending().OnColumn("configurationversionid").Ascending();
            // Leads with configurationversionid for the joins from configuration versions to their
            // builds in DetailsView.
            this.Create.Index().OnTable("builds_build").OnColumn("configurationversionid").Ascending().OnColumn("summarystate").Ascending().OnColumn("id").Ascending().OnColumn("finished").Ascending();
            // The same column order as the first index, but ending with configurationid for views
            // that group by the build's own configuration.
            this.Create.Index().OnTable("builds_build").OnColumn("summarystate").Ascending().OnColumn("id").Ascending().OnColumn("finished").Ascending().OnColumn("configurationid").Ascending();
            // Supports ordering or filtering builds by start time.
            this.Create.Index().OnTable("builds_build").OnColumn("started").Ascending();
            // Supports the max(finished) subqueries and the joins on an equal finished time in the
            // views.
            this.Create.Index().OnTable("builds_build").OnColumn("finished").Ascending();

            // nextstageid and previousstageid are plain nullable GUIDs with no keys, so the chain
            // between stages is kept by the writer. reservedagent likewise has no key to
            // builds_agent.
            this.Create.Table("builds_stage").WithGuidPrimaryKeyColumn()
                .WithColumn("name").AsString(128).NotNullable()
                .WithColumn("state").AsInt32().NotNullable()
                .WithColumn("started").AsDateTime().Nullable()
                .WithColumn("finished").AsDateTime().Nullable()
                .WithColumn("buildid").AsInt32().NotNullable().ForeignKey()
                .WithColumn("stagedefinitionid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("nextstageid").AsGuid().Nullable()
                .WithColumn("previousstageid").AsGuid().Nullable()
                .WithColumn("reservedagent").AsGuid().Nullable();
            // Stages must be removed before builds_build; rollback drops this table earlier.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_stage", "builds_build")).FromTable("builds_stage").ForeignColumn("buildid").ToTable("builds_build").PrimaryColumn("id");
            // Because of this key, builds_stagedefinition can only be dropped after all stages.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_stage", "builds_stagedefinition")).FromTable("builds_stage").ForeignColumn("stagedefinitionid").ToTable("builds_stagedefinition").PrimaryColumn("id");
            // Supports finding the stages of a definition in a given state within a build.
            this.Create.Index().OnTable("builds_stage").OnColumn("stagedefinitionid").Ascending().OnColumn("state").Ascending().OnColumn("buildid").Ascending();
            // value is a decimal with 19 digits, 5 of them after the point, for example
            // 12345.67891. There is no primary key.
            this.Create.Table("builds_stagemetric")
                .WithColumn("category").AsString(128).NotNullable()
                .WithColumn("name").AsString(128).NotNullable()
                .WithColumn("value").AsDecimal(19, 5).NotNullable()
                .WithColumn("type").AsInt32().NotNullable()
                .WithColumn("stageid").AsGuid().NotNullable().ForeignKey();
            // Metrics are removed before their stage on rollback.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_stagemetric", "builds_stage")).FromTable("builds_stagemetric").ForeignColumn("stageid").ToTable("builds_stage").PrimaryColumn("id");
            // Has the same shape as the stage metrics but hangs off a build.
            // MetricsCrossTabUnitTestsView reads name and value from here.
            this.Create.Table("builds_buildmetric")
                .WithColumn("category").AsString(128).NotNullable()
                .WithColumn("name").AsString(128).NotNullable()
                .WithColumn("value").AsDecimal(19, 5).NotNullable()
                .WithColumn("type").AsInt32().NotNullable()
                .WithColumn("buildid").AsInt32().NotNullable().ForeignKey();
            // Each metric needs an existing build, so metrics go before builds_build on rollback.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_buildmetric", "builds_build")).FromTable("builds_buildmetric").ForeignColumn("buildid").ToTable("builds_build").PrimaryColumn("id");
            // Supports looking up one build's metrics by category and name.
            this.Create.Index().OnTable("builds_buildmetric").OnColumn("buildid").Ascending().OnColumn("category").Ascending().OnColumn("name").Ascending();
            // Declares no primary key. hash, postdate, message, userid and buildid are all
            // required.
            this.Create.Table("builds_buildcomments")
                .WithColumn("hash").AsString(128).NotNullable()
                .WithColumn("postdate").AsDateTime().NotNullable()
                .WithColumn("message").AsString(1024).NotNullable()
                .WithColumn("userid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("buildid").AsInt32().NotNullable().ForeignKey();
            // A comment needs an existing user.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_buildcomments", "core_user")).FromTable("builds_buildcomments").ForeignColumn("userid").ToTable("core_user").PrimaryColumn("id");
            // Comments are removed before builds_build on rollback.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_buildcomments", "builds_build")).FromTable("builds_buildcomments").ForeignColumn("buildid").ToTable("builds_build").PrimaryColumn("id");
            // BuildHistorySummaryView counts these rows per build as totaltags and takes the
            // lowest name as firsttagname. A tag carries both a build and a configuration.
            this.Create.Table("builds_buildtag").WithGuidPrimaryKeyColumn()
                .WithColumn("name").AsString(128).NotNullable()
                .WithColumn("buildid").AsInt32().NotNullable().ForeignKey()
                .WithColumn("configurationid").AsGuid().NotNullable().ForeignKey();
            // Tags must go before builds_build on rollback.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_buildtag", "builds_build")).FromTable("builds_buildtag").ForeignColumn("buildid").ToTable("builds_build").PrimaryColumn("id");
            // Tags also block dropping builds_configuration until they are removed.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_buildtag", "builds_configuration")).FromTable("builds_buildtag").ForeignColumn("configurationid").ToTable("builds_configuration").PrimaryColumn("id");
            // buildid is nullable, so an artifact row can exist without a build. deleted and
            // synced default to false. BuildHistorySummaryView counts the rows per build as
            // artifactcount.
            this.Create.Table("builds_artifact").WithGuidPrimaryKeyColumn()
                .WithColumn("filename").AsString(256).NotNullable()
                .WithColumn("relativepath").AsString(1024).NotNullable()
                .WithColumn("filesize").AsInt64().NotNullable()
                .WithColumn("hash").AsString(256).NotNullable()
                .WithColumn("deleted").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("synced").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("created").AsDateTime().NotNullable()
                .WithColumn("metadata").AsString(10240).NotNullable()
                .WithColumn("viewertype").AsString(128).NotNullable()
                .WithColumn("buildid").AsInt32().Nullable().ForeignKey();
            // An artifact with a null buildid passes this key. One with a set buildid needs that
            // build to exist.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_artifact", "builds_build")).FromTable("builds_artifact").ForeignColumn("buildid").ToTable("builds_build").PrimaryColumn("id");

            // branchid is a required integer, so a repository branch row with that id must exist
            // before a changeset is inserted. repositoryid is required; userid and
            // issueconnectorid are optional.
            this.Create.Table("builds_changeset").WithGuidPrimaryKeyColumn()
                .WithColumn("revision").AsString(256).NotNullable()
                .WithColumn("branch").AsString(1024).Nullable()
                .WithColumn("username").AsString(256).Nullable()
                .WithColumn("created").AsDateTime().NotNullable()
                .WithColumn("comment").AsString(10240).Nullable()
                .WithColumn("errormessage").AsString(10240).Nullable()
                .WithColumn("cacherevision").AsString(256).Nullable()
                .WithColumn("parents").AsString(1024).Nullable()
                .WithColumn("branchid").AsInt32().NotNullable().ForeignKey()
                .WithColumn("userid").AsGuid().Nullable().ForeignKey()
                .WithColumn("repositoryid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("issueconnectorid").AsGuid().Nullable().ForeignKey();
            // Because of this key, the changeset table must be dropped before the branch table.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_changeset", BuildConstants.Database.TableNames.RepositoryBranch)).FromTable("builds_changeset").ForeignColumn("branchid").ToTable(BuildConstants.Database.TableNames.RepositoryBranch).PrimaryColumn("id");
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_changeset", "core_user")).FromTable("builds_changeset").ForeignColumn("userid").ToTable("core_user").PrimaryColumn("id");
            // Changesets must go before builds_repository on rollback.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_changeset", "builds_repository")).FromTable("builds_changeset").ForeignColumn("repositoryid").ToTable("builds_repository").PrimaryColumn("id");
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_changeset", "builds_issueconnector")).FromTable("builds_changeset").ForeignColumn("issueconnectorid").ToTable("builds_issueconnector").PrimaryColumn("id");
            // Supports ordering changesets by creation time.
            this.Create.Index().OnTable("builds_changeset").OnColumn("created").Ascending();
            // Supports listing the changesets of one repository.
            this.Create.Index().OnTable("builds_changeset").OnColumn("repositoryid").Ascending();
            // Supports finding changesets linked to an issue connector.
            this.Create.Index().OnTable("builds_changeset").OnColumn("issueconnectorid").Ascending();
            // Supports lookups by the repository user name stored on each changeset.
            this.Create.Index().OnTable("builds_changeset").OnColumn("username").Ascending();
            // Every column except action and changesetid is nullable. action defaults to 0.
            this.Create.Table("builds_changesetfile").WithGuidPrimaryKeyColumn()
                .WithColumn("name").AsString(256).Nullable()
                .WithColumn("repositorypath").AsString(1024).Nullable()
                .WithColumn("relativepath").AsString(1024).Nullable()
                .WithColumn("date").AsDateTime().Nullable()
                .WithColumn("version").AsString(256).Nullable()
                .WithColumn("action").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("actionname").AsString(256).Nullable()
                .WithColumn("username").AsString(256).Nullable()
                .WithColumn("changesetid").AsGuid().NotNullable().ForeignKey();
            // Files must be removed before their changeset.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_changesetfile", "builds_changeset")).FromTable("builds_changesetfile").ForeignColumn("changesetid").ToTable("builds_changeset").PrimaryColumn("id");
            // Supports loading the files of one changeset.
            this.Create.Index().OnTable("builds_changesetfile").OnColumn("changesetid").Ascending();
            // Supports searches on a file's relative path.
            this.Create.Index().OnTable("builds_changesetfile").OnColumn("relativepath").Ascending();
            // Declares no primary key. name is required and params is optional.
            this.Create.Table(BuildConstants.Database.TableNames.ChangesetIssue)
                .WithColumn("name").AsString(256).NotNullable()
                .WithColumn("params").AsString(256).Nullable()
                .WithColumn("changesetid").AsGuid().NotNullable().ForeignKey();
            // Issue rows must be dropped before builds_changeset.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer(BuildConstants.Database.TableNames.ChangesetIssue, "builds_changeset")).FromTable(BuildConstants.Database.TableNames.ChangesetIssue).ForeignColumn("changesetid").ToTable("builds_changeset").PrimaryColumn("id");
            // Links builds to changesets. buildid is nullable, so a link can exist before it is
            // given a build. triggering and tobuild default to false.
            this.Create.Table("builds_buildchangeset").WithGuidPrimaryKeyColumn()
                .WithColumn("triggering").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("tobuild").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("buildid").AsInt32().Nullable().ForeignKey()
                .WithColumn("changesetid").AsGuid().NotNullable().ForeignKey();
            // A null buildid passes this key.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_buildchangeset", "builds_build")).FromTable("builds_buildchangeset").ForeignColumn("buildid").ToTable("builds_build").PrimaryColumn("id");
            // A link needs an existing changeset. BuildChangesetView inner joins on it.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_buildchangeset", "builds_changeset")).FromTable("builds_buildchangeset").ForeignColumn("changesetid").ToTable("builds_changeset").PrimaryColumn("id");
            // Supports the per-build changeset count in BuildHistorySummaryView and the build's
            // changeset list.
            this.Create.Index().OnTable("builds_buildchangeset").OnColumn("buildid").Ascending();
            // Supports finding the builds that include a given changeset.
            this.Create.Index().OnTable("builds_buildchangeset").OnColumn("changesetid").Ascending();
            // Records, for one build, the cache revision and branch used from one repository.
            this.Create.Table("builds_buildrepository").WithGuidPrimaryKeyColumn()
                .WithColumn("cacherevision").AsString(256).Nullable()
                .WithColumn("branch").AsString(256).Nullable()
                .WithColumn("repositoryid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("buildid").AsInt32().NotNullable().ForeignKey();
            // Rows must be dropped before builds_repository.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_buildrepository", "builds_repository")).FromTable("builds_buildrepository").ForeignColumn("repositoryid").ToTable("builds_repository").PrimaryColumn("id");
            // Rows must be dropped before builds_build.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_buildrepository", "builds_build")).FromTable("builds_buildrepository").ForeignColumn("buildid").ToTable("builds_build").PrimaryColumn("id");

            // configurationid and stageid are required but have no keys, so only buildid ties a
            // test row to the rest of the schema. testtime has 19 digits with 5 after the point,
            // and shelved defaults to false.
            this.Create.Table("builds_unittest").WithGuidPrimaryKeyColumn()
                .WithColumn("buildid").AsInt32().NotNullable().ForeignKey()
                .WithColumn("configurationid").AsGuid().NotNullable()
                .WithColumn("stageid").AsGuid().NotNullable()
                .WithColumn("assemblyname").AsString(1024).NotNullable()
                .WithColumn("namespace").AsString(1024).NotNullable()
                .WithColumn("fixture").AsString(1024).NotNullable()
                .WithColumn("name").AsString(1024).NotNullable()
                .WithColumn("messages").AsString(10240).NotNullable()
                .WithColumn("stacktrace").AsString(10240).NotNullable()
                .WithColumn("result").AsString(128).NotNullable()
                .WithColumn("success").AsBoolean().NotNullable()
                .WithColumn("executed").AsBoolean().NotNullable()
                .WithColumn("testtime").AsDecimal(19, 5).NotNullable()
                .WithColumn("changed").AsBoolean().NotNullable()
                .WithColumn("isnew").AsBoolean().NotNullable()
                .WithColumn("shelved").AsBoolean().NotNullable().WithDefaultValue(false)
                .WithColumn("firstfailedbuildid").AsInt32().Nullable()
                .WithColumn("firstfailedbuildversion").AsString(128).Nullable()
                .WithColumn("hash").AsString(128).Nullable();
            // Test rows must go before builds_build on rollback.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_unittest", "builds_build")).FromTable("builds_unittest").ForeignColumn("buildid").ToTable("builds_build").PrimaryColumn("id");
            // Supports loading all test results of one build.
            this.Create.Index().OnTable("builds_unittest").OnColumn("buildid").Ascending();
            // Supports matching results of the same test across builds through hash.
            this.Create.Index().OnTable("builds_unittest").OnColumn("hash").Ascending();
            // shelvedfor is a required integer with no default. shelvedby, projectid and
            // configurationid are optional keys.
            this.Create.Table("builds_unittestshelve").WithGuidPrimaryKeyColumn()
                .WithColumn("assemblyname").AsString(256).Nullable()
                .WithColumn("namespace").AsString(256).Nullable()
                .WithColumn("fixture").AsString(256).Nullable()
                .WithColumn("testname").AsString(256).Nullable()
                .WithColumn("testhash").AsInt32().Nullable()
                .WithColumn("shelvedon").AsDateTime().NotNullable()
                .WithColumn("comment").AsString(10240).Nullable()
                .WithColumn("shelvedfor").AsInt32().NotNullable()
                .WithColumn("shelvedby").AsGuid().Nullable().ForeignKey()
                .WithColumn("projectid").AsGuid().Nullable().ForeignKey()
                .WithColumn("configurationid").AsGuid().Nullable().ForeignKey();
            // A null shelvedby passes this key.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_unittestshelve", "core_user")).FromTable("builds_unittestshelve").ForeignColumn("shelvedby").ToTable("core_user").PrimaryColumn("id");
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_unittestshelve", "core_project")).FromTable("builds_unittestshelve").ForeignColumn("projectid").ToTable("core_project").PrimaryColumn("id");
            // Shelve rows block dropping builds_configuration until they are removed.
            this.Create.ForeignKey(TableNames.ForeignKeyNamer("builds_unittestshelve", "builds_configuration")).FromTable("builds_unittestshelve").ForeignColumn("configurationid").ToTable("builds_configuration").PrimaryColumn("id");

            // No column here has a foreign key, so this table can be dropped in any order. The
            // count and option columns all default to 0.
            this.Create.Table("builds_expirationpolicy").WithGuidPrimaryKeyColumn()
                .WithColumn("lastexecuted").AsDateTime().Nullable()
                .WithColumn("hourtoexecute").AsInt32().Nullable()
                .WithColumn("projectid").AsGuid().Nullable()
                .WithColumn("configurationid").AsGuid().Nullable()
                .WithColumn("expirycount").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("expirytype").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("maximumbuilds").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("minimumbuilds").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("options").AsInt32().NotNullable().WithDefaultValue(0);

            // IfDatabase runs the statement only when the migration targets that provider. Each
            // such pair therefore creates one version of the same view, taken from the class for
            // that provider.
            this.IfDatabase("postgres").Execute.Sql(PostgreSQL_Views.BuildSummaryView);
            this.IfDatabase("sqlserver").Execute.Sql(SqlServer_Views.BuildSummaryView);
            // Runs on every provider. It needs builds_artifact, builds_buildchangeset and
            // builds_buildtag, which all exist by now.
            this.Execute.Sql(Views.BuildHistorySummaryView);
            // Reads only builds_build and builds_buildstatus.
            this.Execute.Sql(Views.BuildTilesView);
            // Needs core_user, which must already exist.
            this.Execute.Sql(Views.DetailsView);
            // ListView joins builds to configurations directly and does not depend on the views
            // above.
            this.Execute.Sql(Views.ListView);
            // The overview view is created after the summary, history, tiles, details and list
            // views. Build_Down drops it first.
            this.IfDatabase("postgres").Execute.Sql(PostgreSQL_Views.OverviewView);
            this.IfDatabase("sqlserver").Execute.Sql(SqlServer_Views.OverviewView);
            // The stages view is created after the tables it is named after. Build_Down drops it
            // by a fixed name, so both provider versions must use that name.
            this.IfDatabase("postgres").Execute.Sql(PostgreSQL_Views.StagesView);
            this.IfDatabase("sqlserver").Execute.Sql(SqlServer_Views.StagesView);
            // The two metric views read only base tables, so their position among the views does
            // not matter.
            this.Execute.Sql(Views.MetricsBuildDurationView);
            this.Execute.Sql(Views.MetricsCrossTabUnitTestsView);
            // The fixture summary comes first because the namespace summary selects from it.
            this.IfDatabase("postgres").Execute.Sql(PostgreSQL_Views.UnitTestFixtureSummaryViewPG);
            this.IfDatabase("sqlserver").Execute.Sql(SqlServer_Views.UnitTestFixtureSummaryViewSS);
            // Must follow the fixture summary, because the view selects from
            // builds_unittestfixturesummary_view.
            this.Execute.Sql(Views.UnitTestNamespaceSummaryView);
            // Must follow the namespace summary, which it sums again per assembly.
            this.Execute.Sql(Views.UnitTestAssemblySummaryView);
            // These three views reference only base tables and use names from BuildConstants.
            // Build_Down drops them with the same constants.
            this.Execute.Sql(Views.ChangesetView);
            this.Execute.Sql(Views.BuildChangesetView);
            this.Execute.Sql(Views.ViewableConfigurationsView);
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
            // The drop statements are the same for every provider. So whichever provider's SQL
            // created this view must have used exactly this name.
            this.Execute.Sql(@"drop view builds_buildsummary_view");
            // Dropped before builds_build and builds_configurationversion, which both metric views
            // read.
            this.Execute.Sql(@"drop view builds_metrics_buildduration_view");
            this.Execute.Sql(@"drop view builds_metrics_crosstab_unittests");
            // Dropped before builds_stage and builds_build go.
            this.Execute.Sql(@"drop view builds_stages_view");
            // The details, list and tiles views all read builds_build, so they go before it.
            this.Execute.Sql(@"drop view builds_builddetails_view");
            this.Execute.Sql(@"drop view builds_buildlist_view");
            this.Execute.Sql(@"drop view builds_buildtiles_view");
            // The assembly summary is dropped before the namespace summary it selects from.
            this.Execute.Sql(@"drop view builds_unittestassemblysummary_view");
            // The namespace summary is dropped before the fixture summary it selects from. This is
            // the reverse of the creation order.
            this.Execute.Sql(@"drop view builds_unittestnamespacesummary_view");
            // The fixture summary is dropped last of the three, once nothing depends on it.
            this.Execute.Sql(@"drop view builds_unittestfixturesummary_view");
            // Uses the same BuildConstants name that Build_Up used to create the view.
            this.Execute.Sql("drop view " + BuildConstants.Database.ViewNames.ChangesetView);
            this.Execute.Sql("drop view " + BuildConstants.Database.ViewNames.BuildChangesetView);
            // This is the last view. Every table drop below comes after it.
            this.Execute.Sql("drop view " + BuildConstants.Database.ViewNames.ViewableConfigurationsView);
            // Has no foreign keys, so it can go first.
            this.Delete.Table("builds_expirationpolicy");
            // agentid has no key, so this drop does not depend on builds_agent.
            this.Delete.Table("builds_agentproperty");
            this.Delete.Table("builds_agentcachedrepository");
            this.Delete.Table("builds_agentfault");
            this.Delete.Table("builds_agentcondition");
            // Agents are dropped only after faults, cached repositories and conditions, which all
            // have keys to builds_agent.
            this.Delete.Table("builds_agent");
            // Dropped after builds_agent, whose agentauthorizationid points here.
            this.Delete.Table("builds_agentauthorization");
            // Stage metrics go before builds_stage.
            this.Delete.Table("builds_stagemetric");
            // Build metrics, repository links and changeset links all point at builds_build, so
            // they go before it.
            this.Delete.Table("builds_buildmetric");
            this.Delete.Table("builds_buildrepository");
            // Also has to precede builds_changeset, which these links point at.
            this.Delete.Table("builds_buildchangeset");
            // Stages point at both builds_build and builds_stagedefinition, so they must go before
            // either.
            this.Delete.Table("builds_stage");
            // Artifacts, comments, tags and unit tests all point at builds_build.
            this.Delete.Table("builds_artifact");
            this.Delete.Table("builds_buildcomments");
            // Tags also point at builds_configuration, which is dropped much later.
            this.Delete.Table("builds_buildtag");
            this.Delete.Table("builds_unittest");
            // Shelve rows point at core_user, core_project and builds_configuration. Only the
            // configuration key matters for the drop order below.
            this.Delete.Table("builds_unittestshelve");
            // builds_buildstatus carries a foreign key to builds_build, and builds_build also
            // references builds_buildstatus through statusid; dropping this key first breaks the
            // cycle so that either table can be deleted.
            this.Delete.ForeignKey(TableNames.ForeignKeyNamer("builds_buildstatus", "builds_build")).OnTable("builds_buildstatus");
            // builds_build goes only after every table that referenced it above (stage, artifact,
            // comment, tag, unit test, changeset link, repository link, metrics) has been removed.
            this.Delete.Table("builds_build");
            // The key from this table to builds_build was removed above. The key pointing here
            // from builds_build vanished with that table, so this table now has no ties.
            this.Delete.Table("builds_buildstatus");
            // Trigger variables go before triggers, and triggers go before trigger data, because
            // of their keys.
            this.Delete.Table("builds_triggervariable");
            this.Delete.Table("builds_trigger");
            this.Delete.Table("builds_triggerdata");
            // Workspaces had only incoming keys from builds_build, which is already gone.
            this.Delete.Table("builds_workspace");
            // Changeset files and changeset issues point at builds_changeset, so they go first.
            this.Delete.Table("builds_changesetfile");
            this.Delete.Table(BuildConstants.Database.TableNames.ChangesetIssue);
            // Changesets point at branches, repositories and issue connectors, so they must go
            // before all three.
            this.Delete.Table("builds_changeset");
            // The branch table is dropped only now that no changeset references it.
            this.Delete.Table(BuildConstants.Database.TableNames.RepositoryBranch);
            // Both link tables point at repositories, and one of them also points at configuration
            // versions, so they go before those tables.
            this.Delete.Table(BuildConstants.Database.TableNames.ConfigurationRepository);
            this.Delete.Table(BuildConstants.Database.TableNames.ConfigurationVersionRepository);
            // The user map points at builds_repository and is dropped ahead of it.
            this.Delete.Table("builds_repositoryusermap");
            // Dropped before builds_repositorydata and builds_issueconnector, which its keys point
            // at, and before builds_configuration.
            this.Delete.Table("builds_repository");
            // Nothing references repository data once builds_repository is gone.
            this.Delete.Table("builds_repositorydata");
            // Changesets and repositories were the only tables pointing at connectors.
            this.Delete.Table("builds_issueconnector");
            // Requirement and gate rows go before their stage definition.
            this.Delete.Table("builds_stagedefinitionversionrequirement");
            this.Delete.Table("builds_stagedefinitionversiongatecondition");
            // Stage definitions go before builds_configurationversion, which they reference.
            this.Delete.Table("builds_stagedefinition");
            // Expressions go before their condition, and conditions go before
            // builds_configuration.
            this.Delete.Table("builds_configurationconditionexpression");
            this.Delete.Table("builds_configurationcondition");
            // Validation rules go before builds_variableprompt, which is dropped last.
            this.Delete.Table("builds_variablepromptvalidationexpression");
            // Configuration and configuration version reference each other, so the key from
            // builds_configuration is removed before either table is dropped.
            this.Delete.ForeignKey(TableNames.ForeignKeyNamer("builds_configuration", "builds_configurationversion")).OnTable("builds_configuration");
            // Safe to drop now that stage definitions, builds and version link rows no longer
            // reference it, and the key from builds_configuration is gone.
            this.Delete.Table("builds_configurationversion");
            // The variable prompt's key to builds_configuration is removed before that table is
            // dropped.
            this.Delete.ForeignKey(TableNames.ForeignKeyNamer("builds_variableprompt", "builds_configuration")).OnTable("builds_variableprompt");
            // Every table that referenced configurations has been dropped or had its key removed.
            // That includes triggers, repositories, tags, shelve rows, conditions and variable
            // prompts.
            this.Delete.Table("builds_configuration");
            // Dropped after builds_configuration, whose statisticsid pointed here.
            this.Delete.Table("builds_configurationstatistics");
            // Its only outgoing key was removed earlier, so it can be dropped after
            // builds_configuration.
            this.Delete.Table("builds_variableprompt");
        }
    }
}
