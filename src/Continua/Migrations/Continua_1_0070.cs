/*
 * Migration 70 for the builds schema: it adds a changeset tag table and several changeset,
 * repository and tag columns, rebuilds four database views, replaces the build event handler
 * tables, and adds stage enable flags and skip conditions. Up is one ordered sequence of
 * FluentMigrator expressions. Many table and column steps are guarded by Schema existence checks,
 * while the view drops and the later event-handler and stage-definition steps run unconditionally.
 * The view SQL sits in static strings filled in by string.Format when the type initializes. The
 * two nested classes hold PostgreSQL and SQL Server variants, and IfDatabase picks one per
 * provider.
 */
using FluentMigrator;
using Continua.Modules.Builds.Common;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Migrations
{
    /// <summary>
    /// FluentMigrator orders migrations by this version number and records each applied version, so
    /// Up runs once per database after every lower-numbered migration.
    /// </summary>
    [Migration(70)]
    public class Continua_1_0070 : Migration
    {
        /// <summary>
        /// Shared SQL for the changeset view: one row per changeset with its file, issue and tag
        /// counts, repository name and project, and the linked user's names. Placeholders map to
        /// {0} builds_changeset_view, {1} builds_changeset, {2} builds_changesetfile, {3} the
        /// changeset issue table constant, {4} builds_changesettag, {5} builds_repository and {6}
        /// core_user. Each count comes from a grouped subquery that is LEFT JOINed on changesetid,
        /// so a changeset with no files gets NULL there, which COALESCE turns into 0. The counts
        /// are cast to INT so the column type is int on both providers.
        /// </summary>
        public static string ChangesetView = string.Format("CREATE VIEW {0} AS " +
                                                    "SELECT cs.id, " +
                                                        "cs.revision AS repositorychangeid, " +
                                                        "cs.username AS repositoryusername, " +
                                                        "cs.created, " +
	                                                    "cs.comment, " + 
                                                        "cs.cacherevision,  " + 
                                                        "cs.userid,  " +
                                                        "cs.repositoryid,  " +
                                                        "cs.issueconnectorid,  " +
                                                        "cs.branch, " +
                                                        "cs.parents,  " +
                                                        "cs.changesetstate,  " +
                                                        "cs.branchdisplayname, " +
	                                                    "COALESCE(changesetfiles.filecount, 0) AS filecount, " +
                                                        "COALESCE(changesetissues.issuecount, 0) AS issuecount, " +
                                                        "COALESCE(changesettags.tagcount, 0) AS tagcount,  " +
                                                        "changesettags.firsttagname, " +
                                                        "{5}.name AS repositoryname,  " +
                                                        "{5}.projectid AS repoprojectid, " +
	                                                    "{6}.username,  " +
                                                        "{6}.firstname,  " +
                                                        "{6}.lastname " +
                                                    "FROM {1} cs " +
                                                    "LEFT JOIN " +
                                                    "( " +
	                                                    "SELECT {2}.changesetid, " +
                                                            "CAST(COUNT({2}.changesetid) AS INT) AS filecount " +
                                                        "FROM {2} " +
                                                        "GROUP BY {2}.changesetid " +
                                                    ") changesetfiles " +
                                                    "ON cs.id = changesetfiles.changesetid " +
                                                    "LEFT JOIN " +
                                                    "( " +
                                                        "SELECT {3}.changesetid, " +
                                                            "CAST(COUNT({3}.changesetid) AS INT) AS issuecount " +
                                                        "FROM {3} " +
                                                        "GROUP BY {3}.changesetid " +
                                                    ") changesetissues " +
                                                    "ON cs.id = changesetissues.changesetid " +
                                                    "LEFT JOIN " +
                                                    "( " +
	                                                    "SELECT {4}.changesetid, " +
                                                            "CAST(MIN({4}.name) AS TEXT) AS firsttagname, " +
                                                            "CAST(COUNT({4}.changesetid) AS INT) AS tagcount " +
                                                        "FROM {4} " +
                                                        "GROUP BY {4}.changesetid " +
                                                    ") changesettags " +
                                                    "ON cs.id = changesettags.changesetid " +
                                                    "LEFT JOIN {5} " +
                                                    "ON cs.repositoryid = {5}.id " +
                                                    "LEFT JOIN {6} " +
                                                    "ON cs.userid = {6}.id;", "builds_changeset_view", "builds_changeset", "builds_changesetfile", BuildConstants.Database.TableNames.ChangesetIssue, "builds_changesettag", "builds_repository", "core_user");


        /// <summary>
        /// SQL for the per-build changeset view, mapping {0} builds_buildchangeset_view, {1}
        /// builds_changeset, {2} builds_buildchangeset, {3} builds_changesetfile, {4} the changeset
        /// issue table, {5} builds_changesettag, {6} builds_repository and {7} core_user. The RIGHT
        /// JOIN keeps one row per builds_buildchangeset link row, so a changeset linked to three
        /// builds appears three times, each with its own buildid. A link whose changeset row is
        /// missing still yields its buildid, with NULL changeset columns and zero counts.
        /// firsttagname is MIN(name), the lowest name in sort order: tags "v2" and "alpha" give
        /// tagcount 2 and firsttagname "alpha".
        /// </summary>
        public static string BuildChangesetView = string.Format("CREATE VIEW {0} AS" +
                                                                " SELECT {2}.buildid, " +
	                                                        "cs.id, " +
	                                                        "cs.revision AS repositorychangeid, " +
	                                                        "cs.username AS repositoryusername, " +
	                                                        "cs.created, " +
	                                                        "cs.comment, " +
	                                                        "cs.cacherevision, " +
	                                                        "cs.userid, " +
	                                                        "cs.repositoryid, " +
	                                                        "cs.issueconnectorid, " +
	                                                        "cs.branch, " +
	                                                        "cs.parents, " +
	                                                        "cs.changesetstate, " +
	                                                        "cs.branchdisplayname, " +
	                                                        "COALESCE(changesetfiles.filecount, 0) AS filecount, " +
	                                                        "COALESCE(changesetissues.issuecount, 0) AS issuecount, " +
	                                                        "COALESCE(changesettags.tagcount, 0) AS tagcount, " +
	                                                        "changesettags.firsttagname," +
	                                                        "{6}.name AS repositoryname, " +
	                                                        "{6}.projectid AS repoprojectid, " +
	                                                        "{7}.username, " +
	                                                        "{7}.firstname, " +
	                                                        "{7}.lastname" +
                                                         " FROM {1} cs" +
                                                         " RIGHT JOIN {2}" +
                                                         " ON cs.id = {2}.changesetid" +
                                                         " LEFT JOIN " +
                                                         "( " +
	                                                        "SELECT {3}.changesetid, " +
		                                                        "CAST(COUNT({3}.changesetid) AS INT) AS filecount " +
	                                                        "FROM {3} " +
	                                                        "GROUP BY {3}.changesetid " +
                                                         ")  changesetfiles " +
                                                         "ON cs.id = changesetfiles.changesetid " +
                                                         "LEFT JOIN " +
                                                         "( " +
	                                                        "SELECT {4}.changesetid, " +
		                                                        "CAST(COUNT({4}.changesetid) AS INT) AS issuecount " +
	                                                        "FROM {4} " +
	                                                        "GROUP BY {4}.changesetid " +
                                                         ") changesetissues " +
                                                         "ON cs.id = changesetissues.changesetid " +
                                                         "LEFT JOIN " +
                                                         "( " +
	                                                        "SELECT {5}.changesetid, " +
	                                                        "CAST(MIN({5}.name) AS text) AS firsttagname, " +
	                                                        "CAST(COUNT({5}.changesetid) AS int) AS tagcount " +
                                                                "FROM {5} " +
                                                                "GROUP BY {5}.changesetid " +
                                                         ") changesettags " +
                                                         "ON cs.id = changesettags.changesetid " +
                                                         "LEFT JOIN {6} ON cs.repositoryid = {6}.id " +
                                                         "LEFT JOIN {7} ON cs.userid = {7}.id;", 
                                                         "builds_buildchangeset_view", "builds_changeset", "builds_buildchangeset", "builds_changesetfile", BuildConstants.Database.TableNames.ChangesetIssue, "builds_changesettag", "builds_repository", "core_user");

        /// <summary>
        /// Expressions are applied in the order they are declared here. Each view drop is placed
        /// after the tables the view reads are created, and before the view's CREATE statement,
        /// which would fail if the view still existed.
        /// </summary>
        public override void Up()
        {
            // The guard lets Up succeed on a database that already has the tag table; when the
            // table is present, its indexes and foreign key are also left as they are.
            if(!Schema.Table(BuildConstants.Database.TableNames.ChangesetTag).Exists())
            {
                // One row per tag on a changeset. name is required and limited to 256 characters,
                // tagger fields and modified are optional, and message allows up to 10485760
                // characters. changesetid is nullable, so a tag row may exist without a changeset.
                Create.Table(BuildConstants.Database.TableNames.ChangesetTag)
                .WithGuidPrimaryKeyColumn()
                .WithColumn("name").AsString(256).NotNullable()
                .WithColumn("taggername").AsString(256).Nullable()
                .WithColumn("taggeremail").AsString(256).Nullable()
                .WithColumn("modified").AsDateTime().Nullable()
                .WithColumn("message").AsString(10485760).Nullable()
                .WithColumn("changesetid").AsGuid().Nullable().ForeignKey();

                // The constraint name comes from ForeignKeyNamer on the two table names. Any later
                // delete of this key has to produce the same name to find it.
                Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_changesettag", BuildConstants.Database.TableNames.Changeset)).FromTable(BuildConstants.Database.TableNames.ChangesetTag).ForeignColumn("changesetid")
                .ToTable(BuildConstants.Database.TableNames.Changeset).PrimaryColumn("id");

                // Separate single-column ascending indexes on name, taggername and taggeremail. A
                // query filtering on one of these columns can use its own index.
                Create.Index().OnTable(BuildConstants.Database.TableNames.ChangesetTag).OnColumn("name").Ascending();
                // Index on taggername, independent of the name index above.
                Create.Index().OnTable(BuildConstants.Database.TableNames.ChangesetTag).OnColumn("taggername").Ascending();
                // Index on taggeremail, the last of the three tag indexes.
                Create.Index().OnTable(BuildConstants.Database.TableNames.ChangesetTag).OnColumn("taggeremail").Ascending();
            }

            // Adds the istagchange flag only when the schema check does not find it. A guarded
            // step near the end of Up deletes a column of the same name.
            if(!Schema.Table(BuildConstants.Database.TableNames.Changeset).Column("istagchange").Exists())
            {
                // NOT NULL with a default of false, because adding a non-null column to a table
                // that already has rows needs a value for those rows.
                Create.Column("istagchange").OnTable(BuildConstants.Database.TableNames.Changeset).AsBoolean().NotNullable().WithDefaultValue(false);
            }

            // Guarded add of the repository data column lastchangesetrevision, which is nullable
            // and so needs no default for existing rows.
            if(!Schema.Table(BuildConstants.Database.TableNames.RepositoryData).Column("lastchangesetrevision").Exists())
            {
                // Up to 256 characters, NULL for every existing repository data row.
                Create.Column("lastchangesetrevision").OnTable(BuildConstants.Database.TableNames.RepositoryData).AsString(256).Nullable();
            }

            // Guarded add of lastchangesetbranch, following the same pattern as the revision
            // column above.
            if(!Schema.Table(BuildConstants.Database.TableNames.RepositoryData).Column("lastchangesetbranch").Exists())
            {
                // Nullable, 256 characters, left NULL on existing rows.
                Create.Column("lastchangesetbranch").OnTable(BuildConstants.Database.TableNames.RepositoryData).AsString(256).Nullable();
            }

            // DROP VIEW has no IF EXISTS here, so this step requires the changeset view to already
            // exist. It must run before the CREATE below, which fails on an existing name.
            Execute.Sql(string.Format("drop view {0}", BuildConstants.Database.ViewNames.ChangesetView));
            // Runs on every database provider, unlike the summary and configuration views, which
            // are created through IfDatabase. It reads builds_changesettag, which is why the tag
            // table step comes earlier in Up.
            Execute.Sql(ChangesetView);

            // Same drop-then-create pairing for the per-build changeset view; this view must also
            // already exist.
            Execute.Sql(string.Format("drop view {0}", BuildConstants.Database.ViewNames.BuildChangesetView));
            // Recreates the per-build changeset view with the tag count and first tag name
            // columns.
            Execute.Sql(BuildChangesetView);

            // Guarded add of hasfilecommits to changesets.
            if(!Schema.Table(BuildConstants.Database.TableNames.Changeset).Column("hasfilecommits").Exists())
            {
                // Existing changesets get true through the default, which satisfies NOT NULL on
                // rows already in the table.
                Create.Column("hasfilecommits").OnTable(BuildConstants.Database.TableNames.Changeset).AsBoolean().NotNullable().WithDefaultValue(true);
            }

            // Guarded add of a nullable tagname column on the build repository table.
            if(!Schema.Table(BuildConstants.Database.TableNames.BuildRepository).Column("tagname").Exists())
            {
                // 256 characters and NULL for existing rows.
                Create.Column("tagname").OnTable(BuildConstants.Database.TableNames.BuildRepository).AsString(256).Nullable();
            }

            // Guarded add of an integer type column on the build tag table.
            if(!Schema.Table(BuildConstants.Database.TableNames.Tag).Column("type").Exists())
            {
                // NOT NULL with default 0, so every existing tag row gets type 0.
                Create.Column("type").OnTable(BuildConstants.Database.TableNames.Tag).AsInt32().NotNullable().WithDefaultValue(0);
            }
            // This drop runs on every provider, and the view must exist. Only the two IfDatabase
            // lines below recreate it, so on any other provider the view stays dropped.
            Execute.Sql(string.Format("DROP VIEW {0}", BuildConstants.Database.ViewNames.BuildSummaryView));

            // PostgreSQL variant; IfDatabase skips this statement on other providers.
            IfDatabase("postgres").Execute.Sql(PostgresViews.BuildSummaryView);
            // SQL Server variant, which differs from the PostgreSQL one in its row ordering
            // expression and casts.
            IfDatabase("sqlserver").Execute.Sql(SQLServerViews.BuildSummaryView);

            // Creates the event handler table only if absent. The unconditional delete further
            // down drops this table again before recreating it with a different foreign key
            // column.
            if (!Schema.Table(BuildConstants.Database.TableNames.BuildEventHandler).Exists())
            {
                // Each handler belongs to one configuration through configurationid. dataid is an
                // int, NOT NULL, defaulting to 0, that points at the handler data table.
                Create.Table(BuildConstants.Database.TableNames.BuildEventHandler)
                .WithGuidPrimaryKeyColumn()
                .WithNameColumn().WithDescriptionColumn().WithArchivedColumn()
                .WithColumn("enabled").AsBoolean().NotNullable()
                .WithColumn("configurationid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("dataid").AsInt32().WithDefaultValue(0).NotNullable()
                .WithColumn("buildstatusdescription").AsString(1024).Nullable()
                .WithColumn("buildeventdescription").AsString(1024).Nullable();

                // The foreign key from configurationid to the configuration table's id. The
                // unconditional delete below removes it by a name built from the same two tables.
                Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_buildeventhandler", BuildConstants.Database.TableNames.Configuration)).FromTable(BuildConstants.Database.TableNames.BuildEventHandler).ForeignColumn("configurationid")
                .ToTable(BuildConstants.Database.TableNames.Configuration).PrimaryColumn("id");
            }

            // Creates the handler data table only if absent.
            if (!Schema.Table(BuildConstants.Database.TableNames.BuildEventHandlerData).Exists())
            {
                // id is an identity primary key, so the database assigns it. buildeventstate holds
                // up to 10240 characters and defaults to {}.
                Create.Table(BuildConstants.Database.TableNames.BuildEventHandlerData)
                .WithColumn("id").AsInt32().PrimaryKey().Identity().WithPlugInColumn()
                .WithColumn("lastrun").AsDateTime().Nullable()
                .WithColumn("buildeventstate").AsString(10240).WithDefaultValue("{}");

                // The constraint lives on the handler table (dataid), pointing at the data table.
                // Its name is built from the handler and data table names.
                Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_buildeventhandler", BuildConstants.Database.TableNames.BuildEventHandlerData)).FromTable(BuildConstants.Database.TableNames.BuildEventHandler).ForeignColumn("dataid")
                .ToTable(BuildConstants.Database.TableNames.BuildEventHandlerData).PrimaryColumn("id");
            }

            // Guarded add of tagchangeinfo on changesets, nullable and up to 10485760 characters.
            if (!Schema.Table(BuildConstants.Database.TableNames.Changeset).Column("tagchangeinfo").Exists())
            {
                // Nullable, so existing changesets need no value.
                Create.Column("tagchangeinfo").OnTable(BuildConstants.Database.TableNames.Changeset).AsString(10485760).Nullable();
            }

            // This guard checks for istagchange, the column added earlier in Up, and queues the
            // delete only when the check finds it.
            if(Schema.Table(BuildConstants.Database.TableNames.Changeset).Column("istagchange").Exists())
            {
                // Removes the istagchange column from the changeset table.
                Delete.Column("istagchange").FromTable(BuildConstants.Database.TableNames.Changeset);
            }

            // The two foreign keys are dropped before the tables. The data table is referenced by
            // the handler table's dataid constraint and cannot be dropped while that constraint
            // exists. These drops are unconditional, so both constraints and both tables must
            // exist by this point.
            Delete.ForeignKey(Database.TableNames.ForeignKeyNamer("builds_buildeventhandler", "builds_buildeventhandlerdata")).OnTable("builds_buildeventhandler");
            // Drops the configuration foreign key, so nothing is left on the handler table that
            // ties it to configurations.
            Delete.ForeignKey(Database.TableNames.ForeignKeyNamer("builds_buildeventhandler", "builds_configuration")).OnTable("builds_buildeventhandler");
            // Dropped only after the constraint that references it is gone.
            Delete.Table("builds_buildeventhandlerdata");
            // Drops the handler table, which no longer holds any constraints after the two deletes
            // above.
            Delete.Table("builds_buildeventhandler");

            // Recreates the handler table with the same columns, except that
            // configurationversionid replaces configurationid. Handlers now belong to a
            // configuration version instead of a configuration.
            Create.Table(BuildConstants.Database.TableNames.BuildEventHandler)
                .WithGuidPrimaryKeyColumn()
                .WithNameColumn().WithDescriptionColumn().WithArchivedColumn()
                .WithColumn("enabled").AsBoolean().NotNullable()
                .WithColumn("configurationversionid").AsGuid().NotNullable().ForeignKey()
                .WithColumn("dataid").AsInt32().WithDefaultValue(0).NotNullable()
                .WithColumn("buildstatusdescription").AsString(1024).Nullable()
                .WithColumn("buildeventdescription").AsString(1024).Nullable();

            // Links configurationversionid to the configuration version table's id, with a name
            // built by ForeignKeyNamer.
            Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_buildeventhandler", BuildConstants.Database.TableNames.ConfigurationVersion)).FromTable(BuildConstants.Database.TableNames.BuildEventHandler).ForeignColumn("configurationversionid")
                .ToTable(BuildConstants.Database.TableNames.ConfigurationVersion).PrimaryColumn("id");

            // Recreates the handler data table with the same shape as the guarded version above.
            Create.Table(BuildConstants.Database.TableNames.BuildEventHandlerData)
                .WithColumn("id").AsInt32().PrimaryKey().Identity().WithPlugInColumn()
                .WithColumn("lastrun").AsDateTime().Nullable()
                .WithColumn("buildeventstate").AsString(10240).WithDefaultValue("{}");

            // Restores the dataid constraint from handler to data. The data table must be created
            // first, because the constraint needs its id column to exist.
            Create.ForeignKey(Shared.Constants.Database.TableNames.ForeignKeyNamer("builds_buildeventhandler", BuildConstants.Database.TableNames.BuildEventHandlerData)).FromTable(BuildConstants.Database.TableNames.BuildEventHandler).ForeignColumn("dataid")
                .ToTable(BuildConstants.Database.TableNames.BuildEventHandlerData).PrimaryColumn("id");

            // Added after creation instead of in the table definition. NOT NULL with default 1, so
            // any row inserted without a value gets run order 1.
            Alter.Table(BuildConstants.Database.TableNames.BuildEventHandler).AddColumn("runorder").AsInt32().WithDefaultValue(1).NotNullable();

            // Unconditional drop, so builds_viewableconfigurations must exist before this
            // migration runs.
            Execute.Sql("drop view builds_viewableconfigurations");

            // The PostgreSQL text uses CREATE OR REPLACE, but it follows the drop above either
            // way.
            IfDatabase("postgres").Execute.Sql(PostgresViews.ViewableConfigurationsView);
            // The SQL Server text uses plain CREATE VIEW, which depends on the drop above having
            // run.
            IfDatabase("sqlserver").Execute.Sql(SQLServerViews.ViewableConfigurationsView);

            // Unlike the guarded column steps, this runs unconditionally, so
            // builds_stagedefinition must not already have an enabled column. Existing stage
            // definitions become enabled through the default of true.
            Alter.Table("builds_stagedefinition").AddColumn("enabled").AsBoolean().NotNullable().WithDefaultValue(true);

            // Each skip condition compares leftvalue against rightvalue using the operator text.
            // rightvalue may be NULL, and each row belongs to one stage definition.
            Create.Table("builds_stagedefinitionskipcondition")
           .WithColumn("leftvalue").AsString(1024).NotNullable()
           .WithColumn("operator").AsString(256).NotNullable()
           .WithColumn("rightvalue").AsString(1024).Nullable()
           .WithColumn("stagedefinitionid").AsGuid().NotNullable().ForeignKey();

            // Ties stagedefinitionid to builds_stagedefinition.id, so a skip condition cannot
            // reference a stage definition that does not exist.
            Create.ForeignKey(Database.TableNames.ForeignKeyNamer("builds_stagedefinitionskipcondition", "builds_stagedefinition")).FromTable("builds_stagedefinitionskipcondition").ForeignColumn("stagedefinitionid").ToTable("builds_stagedefinition").PrimaryColumn("id");
        }

        /// <summary>
        /// Down is empty, so rolling back past version 70 leaves every change made by Up in place.
        /// </summary>
        public override void Down()
        {
        }

        /// <summary>
        /// PostgreSQL dialect of the configuration and build summary views, used only through
        /// IfDatabase("postgres").
        /// </summary>
        class PostgresViews
        {

            /// <summary>
            /// Lists configurations that are not archived and whose project is not archived,
            /// together with their statistics totals, ordered by project name and then
            /// configuration name. The comma join with WHERE conditions acts as an inner join: a
            /// configuration with no matching statistics row or project row is left out.
            /// </summary>
            public static string ViewableConfigurationsView = string.Format(@"CREATE OR REPLACE VIEW {0} AS 
                                                                                SELECT c.id, 
                                                                                   c.name AS configurationname, 
                                                                                   p.name AS projectname, 
                                                                                   p.slug AS slugname, 
                                                                                   c.projectid, 
                                                                                   c.enabled, 
                                                                                   c.latestconfigurationversionid, 
                                                                                   s.total, 
                                                                                   s.completed, 
                                                                                   s.success, 
                                                                                   s.failure, 
                                                                                   s.failstreak
                                                                                FROM {1} c, {2} s, {3} p
                                                                                WHERE c.archived = false AND p.archived = false
                                                                                AND c.statisticsid = s.id AND c.projectid = p.id
                                                                                ORDER BY p.name, c.name;", 
                BuildConstants.Database.ViewNames.ViewableConfigurationsView, BuildConstants.Database.TableNames.Configuration, BuildConstants.Database.TableNames.ConfigurationStatistics, 
                CoreConstants.Database.TableNames.Project);

            /// <summary>
            /// Placeholders map to {0} the view name, {1} builds, {2} users, {3} triggers, {4}
            /// configurations, {5} build changesets, {6} artifacts and {7} tags. The first UNION
            /// ALL branch returns every build in summary state 0, 1 or 4, filling artifact, tag and
            /// pin columns with 0 or NULL. The second branch returns builds in state 2 or 3 with a
            /// finished time, numbers them per configuration by finished time descending, and keeps
            /// rowindex 10 or lower. A configuration with 25 finished builds contributes only its
            /// 10 most recently finished. Both branches inner join configurations, so a build
            /// without a configuration is dropped. The outer SELECT lists the columns explicitly,
            /// leaving rowindex out, so both branches return the same columns in the same order.
            /// changesetcount and artifactcount are NULL, not 0, when no rows exist.
            /// </summary>
            public static string BuildSummaryView = string.Format(@"
                    CREATE VIEW {0} AS
                    SELECT builds.id,
                           builds.created,
                           builds.started,
                           builds.finished,
                           builds.workspaceid,
                           builds.userid,
                           builds.triggerid,
                           builds.onlynotifytriggeringusers,
                           builds.quietperiodlength,
                           builds.quietperiodexpiry,
                           builds.buildnumber,
                           builds.version,
                           builds.summarystate,
                           builds.timeonqueue,
                           config.name AS configurationname,
                           config.id AS configurationid,
                           0 AS artifactcount,
                           users.username,
                           users.firstname,
                           users.lastname,
                           trigs.name AS triggername,
                           buildchangeset.total AS changesetcount,
                           builds.state AS buildstate,
                           0 AS totaltags,
                           NULL AS firsttagname,
                           NULL AS pinned,
                           NULL AS pinuserid,
                           NULL AS pincomment,
                           builds.branches,
                           NULL AS pinusername,
                           NULL AS pinfirstname,
                           NULL AS pinlastname
                    FROM {1} AS builds
                    LEFT OUTER JOIN {2} AS users ON builds.userid = users.id
                    LEFT OUTER JOIN {3} AS trigs ON builds.triggerid = trigs.id
                    INNER JOIN {4} AS config ON builds.configurationid = config.id
                    LEFT OUTER JOIN
                    (
                        SELECT buildid,
                        SUM(1) AS total
                        FROM {5}
                        GROUP BY buildid
                    ) AS buildchangeset ON builds.id = buildchangeset.buildid
                    WHERE builds.summarystate = 0 or builds.summarystate = 1 or builds.summarystate = 4 /* queued, running or initial */
                    
                    UNION ALL

                    SELECT builds.*
                    FROM
                    (
                        SELECT id,
                              created,
                              started,
                              finished,
                              workspaceid,
                              userid,
                              triggerid,
                              onlynotifytriggeringusers,
                              quietperiodlength,
                              quietperiodexpiry,
                              buildnumber,
                              VERSION,
                              summarystate,
                              timeonqueue,
                              configurationname,
                              configurationid,
                              artifactcount,
                              username,
                              firstname,
                              lastname,
                              triggername,
                              changesetcount,
                              buildstate,
                              totaltags,
                              firsttagname,
                              pinned,
                              pinuserid,
                              pincomment,
                              branches,
                              pinusername,
                              pinfirstname,
                              pinlastname
                        FROM
                        (
                            SELECT *,
                            row_number() OVER 
                            (
                                PARTITION BY configurationid
                                ORDER BY finished DESC NULLS FIRST
                            ) AS rowindex
                            FROM
                            (
                                SELECT builds.id,
                                    builds.created,
                                    builds.started,
                                    builds.finished,
                                    builds.workspaceid,
                                    builds.userid,
                                    builds.triggerid,
                                    builds.onlynotifytriggeringusers,
                                    builds.quietperiodlength,
                                    builds.quietperiodexpiry,
                                    builds.buildnumber,
                                    builds.VERSION,
                                    builds.summarystate,
                                    builds.timeonqueue,
                                    config.name AS configurationname,
                                    config.id AS configurationid,
                                    x.total AS artifactcount,
                                    users.username,
                                    users.firstname,
                                    users.lastname,
                                    trigs.name AS triggername,
                                    buildchangeset.total AS changesetcount,
                                    builds.state AS buildstate,
                                    btag.totaltags,
                                    btagname.firsttagname,
                                    builds.pinned,
                                    builds.pinuserid,
                                    builds.pincomment,
                                    builds.branches,
                                    pinusers.pinusername,
                                    pinusers.pinfirstname,
                                    pinusers.pinlastname
                                FROM {1} AS builds
                                LEFT OUTER JOIN
                                (
                                    SELECT {2}.id AS pinuserid, 
                                           {2}.username AS pinusername,
                                           {2}.firstname AS pinfirstname,
                                           {2}.lastname AS pinlastname
                                    FROM {2}
                                ) pinusers ON builds.pinuserid = pinusers.pinuserid
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                           SUM(1) AS total
                                    FROM {6}
                                    GROUP BY buildid
                                ) AS x ON builds.id = x.buildid
                                LEFT OUTER JOIN {2} AS users ON builds.userid = users.id
                                LEFT OUTER JOIN {3} AS trigs ON builds.triggerid = trigs.id
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                    SUM(1) AS total
                                    FROM {5}
                                    GROUP BY buildid
                                ) AS buildchangeset ON builds.id = buildchangeset.buildid
                                INNER JOIN {4} AS config ON builds.configurationid = config.id
                                LEFT OUTER JOIN
                                (
                                    SELECT buildid,
                                    CAST(COUNT(*) AS int) AS totaltags
                                    FROM {7}
                                    GROUP BY buildid
                                ) AS btag ON builds.id = btag.buildid
                                LEFT OUTER JOIN
                                (
                                    SELECT FirstBuildTags.buildid, FirstBuildTags.name AS firsttagname, FirstBuildTags.type AS firsttagtype 
                                    FROM {7} AS FirstBuildTags
                                    INNER JOIN
                                    (
                                        SELECT buildid, MIN(name) AS firsttagname
                                        FROM {7}
                                        GROUP BY buildid
                                    ) AS FirstBuildTagNames
                                    ON FirstBuildTags.buildid = FirstBuildTagNames.buildId AND FirstBuildTags.name = FirstBuildTagNames.firsttagname

                                ) AS btagname ON builds.id = btagname.buildid			
                                WHERE (builds.summarystate = 2 OR  builds.summarystate = 3) /* finished or discarded */
		                            AND finished IS NOT NULL
                            ) AS bHist
                        ) AS aHist
                        WHERE aHist.rowindex <= 10
                    ) AS builds",
                    BuildConstants.Database.ViewNames.BuildSummaryView, BuildConstants.Database.TableNames.Build, CoreConstants.Database.TableNames.User, 
                    BuildConstants.Database.TableNames.Trigger, BuildConstants.Database.TableNames.Configuration, 
                    BuildConstants.Database.TableNames.BuildChangeset, 
                    BuildConstants.Database.TableNames.Artifact, BuildConstants.Database.TableNames.Tag);


        }

        /// <summary>
        /// SQL Server dialect of the same two views, used only through IfDatabase("sqlserver").
        /// </summary>
        class SQLServerViews
        {

            /// <summary>
            /// SQL Server allows ORDER BY in a view definition only alongside TOP, hence TOP 100
            /// PERCENT. archived is compared with 0 instead of false, as SQL Server has no boolean
            /// literal. Explicit inner joins give the same rows as the PostgreSQL comma join, and
            /// the ORDER BY uses the projectname and configurationname aliases.
            /// </summary>
            public static string ViewableConfigurationsView = string.Format(@"CREATE VIEW {0} AS
																				SELECT TOP 100 PERCENT c.id, 
																					c.name AS configurationname, 
																					p.name AS projectname, 
																					p.slug AS slugname, 
																					c.projectid, 
																					c.enabled, 
																					c.latestconfigurationversionid, 
																					s.total, 
																					s.completed, 
																					s.success, 
																					s.failure, 
																					s.failstreak
																				FROM {1}  AS c 
																				INNER JOIN {2} AS s 
																				ON c.statisticsid = s.id 
																				INNER JOIN {3} AS p 
																			    ON c.projectid = p.id
																				WHERE  c.archived = 0 AND p.archived = 0
																				ORDER BY projectname, configurationname",
                BuildConstants.Database.ViewNames.ViewableConfigurationsView, BuildConstants.Database.TableNames.Configuration, BuildConstants.Database.TableNames.ConfigurationStatistics,
                CoreConstants.Database.TableNames.Project);

            /// <summary>
            /// Same shape and placeholders as the PostgreSQL summary view. The row_number ordering
            /// uses CASE WHEN finished IS NULL THEN 0 ELSE 1 END before finished DESC to place NULL
            /// finish times first, matching NULLS FIRST in the PostgreSQL text. With finished IS
            /// NOT NULL filtered earlier, the cutoff still keeps the 10 latest finished builds per
            /// configuration. The second branch carries TOP 100 PERCENT, and COUNT(*) for totaltags
            /// needs no cast because it already returns int here.
            /// </summary>
            public static string BuildSummaryView = string.Format(@"
                CREATE VIEW {0} AS
                SELECT builds.id,
                       builds.created,
                       builds.started,
                       builds.finished,
                       builds.workspaceid,
                       builds.userid,
                       builds.triggerid,
                       builds.onlynotifytriggeringusers,
                       builds.quietperiodlength,
                       builds.quietperiodexpiry,
                       builds.buildnumber,
                       builds.version,
                       builds.summarystate,
                       builds.timeonqueue,
                       config.name AS configurationname,
                       config.id AS configurationid,
                       0 AS artifactcount,
                       users.username,
                       users.firstname,
                       users.lastname,
                       trigs.name AS triggername,
                       buildchangeset.total AS changesetcount,
                       builds.state AS buildstate,
                       0 AS totaltags,
                       NULL AS firsttagname,
                       NULL AS pinned,
                       NULL AS pinuserid,
                       NULL AS pincomment,
                       builds.branches,
                       NULL AS pinusername,
                       NULL AS pinfirstname,
                       NULL AS pinlastname
                FROM {1} AS builds
                LEFT OUTER JOIN {2} AS users ON builds.userid = users.id
                LEFT OUTER JOIN {3} AS trigs ON builds.triggerid = trigs.id
                INNER JOIN {4} AS config ON builds.configurationid = config.id
                LEFT OUTER JOIN
                (
                    SELECT buildid,
                            sum(1) AS total
                    FROM {5}
                    GROUP BY buildid
                ) AS buildchangeset ON builds.id = buildchangeset.buildid
                WHERE builds.summarystate = 0 or builds.summarystate = 1 or builds.summarystate = 4 /* queued, running or initial */
               
                UNION ALL

                SELECT top 100 percent builds.*
                FROM
                (
                    SELECT id,
                           created,
                           started,
                           finished,
                           workspaceid,
                           userid,
                           triggerid,
                           onlynotifytriggeringusers,
                           quietperiodlength,
                           quietperiodexpiry,
                           buildnumber,
                           VERSION,
                           summarystate,
                           timeonqueue,
                           configurationname,
                           configurationid,
                           artifactcount,
                           username,
                           firstname,
                           lastname,
                           triggername,
                           changesetcount,
                           buildstate,
                           totaltags,
                           firsttagname,
                           pinned,
                           pinuserid,
                           pincomment,
                           branches,
                           pinusername,
                           pinfirstname,
                           pinlastname
                    FROM
                    (

                        SELECT *,
                                ROW_NUMBER() OVER 
                                (
                                    PARTITION BY configurationid
                                    ORDER BY CASE WHEN finished IS NULL THEN 0 ELSE 1 END, finished DESC
                                ) AS rowindex
                        FROM
                        (
                            SELECT builds.id,
                                   builds.created,
                                   builds.started,
                                   builds.finished,
                                   builds.workspaceid,
                                   builds.userid,
                                   builds.triggerid,
                                   builds.onlynotifytriggeringusers,
                                   builds.quietperiodlength,
                                   builds.quietperiodexpiry,
                                   builds.buildnumber,
                                   builds.VERSION,
                                   builds.summarystate,
                                   builds.timeonqueue,
                                   config.name AS configurationname,
                                   config.id AS configurationid,
                                   x.total AS artifactcount,
                                   users.username,
                                   users.firstname,
                                   users.lastname,
                                   trigs.name AS triggername,
                                   buildchangeset.total AS changesetcount,
                                   builds.state AS buildstate,
                                   btag.totaltags,
                                   btagname.firsttagname,
                                   builds.pinned,
                                   builds.pinuserid,
                                   builds.pincomment,
                                   builds.branches,
                                   pinusers.pinusername,
                                   pinusers.pinfirstname,
                                   pinusers.pinlastname
                            FROM {1} AS builds
                            LEFT OUTER JOIN
                            (
                                SELECT {2}.id AS pinuserid, 
                                       {2}.username AS pinusername,
                                       {2}.firstname AS pinfirstname,
                                       {2}.lastname AS pinlastname
                                FROM {2}
                            ) pinusers ON builds.pinuserid = pinusers.pinuserid
                            LEFT OUTER JOIN
                            (
                                SELECT buildid,
                                       SUM(1) AS total
                                FROM {6}
                                GROUP BY buildid
                            ) AS x ON builds.id = x.buildid
                            LEFT OUTER JOIN {2} AS users ON builds.userid = users.id
                            LEFT OUTER JOIN {3} AS trigs ON builds.triggerid = trigs.id
                            LEFT OUTER JOIN
                            (
                                SELECT buildid,
                                SUM(1) AS total
                                FROM {5}
                                GROUP BY buildid
                            ) AS buildchangeset ON builds.id = buildchangeset.buildid
                            INNER JOIN {4} AS config ON builds.configurationid = config.id
                            LEFT OUTER JOIN
                            (   
                                SELECT buildid,
                                COUNT(*) AS totaltags
                                FROM {7}
                                GROUP BY buildid
                            ) AS btag ON builds.id = btag.buildid
				            LEFT OUTER JOIN
                            (
                                SELECT FirstBuildTags.buildid, FirstBuildTags.name AS firsttagname, FirstBuildTags.type AS firsttagtype 
                                FROM {7} AS FirstBuildTags
                                INNER JOIN
                                (
                                    SELECT buildid, MIN(name) AS firsttagname
                                    FROM {7}
                                    GROUP BY buildid
                                ) AS FirstBuildTagNames
                                ON FirstBuildTags.buildid = FirstBuildTagNames.buildId AND FirstBuildTags.name = FirstBuildTagNames.firsttagname

                            ) AS btagname ON builds.id = btagname.buildid			
                            WHERE (builds.summarystate = 2 OR  builds.summarystate = 3) /* finished or discarded */
		                            AND finished IS NOT NULL
                        ) AS bHist
                    ) AS aHist
                    WHERE aHist.rowindex <= 10
                ) AS builds",
                    BuildConstants.Database.ViewNames.BuildSummaryView, BuildConstants.Database.TableNames.Build, CoreConstants.Database.TableNames.User,
                    BuildConstants.Database.TableNames.Trigger, BuildConstants.Database.TableNames.Configuration,
                    BuildConstants.Database.TableNames.BuildChangeset,
                    BuildConstants.Database.TableNames.Artifact, BuildConstants.Database.TableNames.Tag);
        }
    }
}
