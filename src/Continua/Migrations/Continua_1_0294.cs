/*
 * Adds five columns across four tables through FluentMigrator's Alter.Table, then rebuilds the two
 * build summary views so each row also carries the type of the build's first tag. Each new column
 * is either nullable or has a default, so rows already present stay valid. The current summary
 * view has one SQL text per database provider, picked with IfDatabase, while the history view uses
 * one text for both. Up drops both views before recreating them, and the three SQL texts are
 * private constants read only by Up.
 */
using Continua.Modules.Builds.Common;
using FluentMigrator;

namespace Continua.Migrations
{
	/// <summary>
	/// Adds what the NHibernate mappings of the builds module read and no earlier version
	/// creates: the include files of a report definition, the default branch expression of a
	/// configuration's repository, the type of a build's first tag in the two summary views, whether
	/// a shared resource lets build-completed triggers exceed its quota, and the agent host name and
	/// port of a shared resource item quota.
	/// </summary>
	[Migration(294, "Add report include files, default branch expression and first tag type")]
	public class Continua_1_0294 : Migration
	{
		/// <summary>
		/// The column changes and the view rebuild touch different tables, since neither view reads
		/// any of the new columns, so their order within Up does not matter to either.
		/// </summary>
		public override void Up()
		{
			// Nullable, so report definitions already stored get null in includefiles rather than
			// needing a value.
			Alter.Table("builds_buildreportdef").AddColumn("includefiles").AsString(10485760).Nullable();
			// The table name comes from BuildConstants rather than a literal; the nullable column
			// leaves existing default-branch rows with a null expression.
			Alter.Table(BuildConstants.Database.TableNames.ConfigurationRepositoryDefaultBranch).AddColumn("defaultbranchexpression").AsString(1024).Nullable();
			// Adding a non-nullable column to a table that already has rows needs a default on
			// both PostgreSQL and SQL Server. WithDefaultValue(false) supplies it, so every
			// existing shared resource gets false, and later inserts that leave the column out get
			// false too.
			Alter.Table("core_sharedresource").AddColumn("allowbuildcompletedtriggerstoexceededquota").AsBoolean().NotNullable().WithDefaultValue(false);
			// Both columns are added by one chained Alter.Table. An existing quota row ends up
			// with agenthostname null and agentport 0; the port is non-nullable and so needs its
			// default, just as the boolean above does.
			Alter.Table("core_sharedresourceitemquota").AddColumn("agenthostname").AsString(256).Nullable()
				.AddColumn("agentport").AsInt32().NotNullable().WithDefaultValue(0);

			// The views are those of versions 291 and 185 with firsttagtype added after
			// firsttagname.
			Execute.Sql("DROP VIEW builds_buildsummary_view");
			// Both views are dropped before either is rebuilt, because the recreation uses plain
			// CREATE VIEW, which fails while a view of that name exists. The rebuilt views read
			// builds_buildtag.type, which this migration does not add, so that column must already
			// exist when Up runs.
			Execute.Sql("DROP VIEW builds_buildsummaryhistory_view");
			// Only the statement whose IfDatabase name matches the provider the runner targets is
			// executed. The PostgreSQL text uses NULLS FIRST in its ranking and casts COUNT(*),
			// which returns bigint there, to int.
			IfDatabase("postgres").Execute.Sql(PostgresBuildSummaryView);
			// Executed only against SQL Server; it creates the same view name with the same column
			// list, in the same order, as the PostgreSQL text.
			IfDatabase("sqlserver").Execute.Sql(SqlServerBuildSummaryView);
			// Runs on every provider, so this one text has to be valid on both PostgreSQL and SQL
			// Server.
			Execute.Sql(BuildHistorySummaryView);
		}

		public override void Down()
		{ }

		/// <summary>
		/// Two branches joined by UNION ALL, which needs the same column count and order in each,
		/// so firsttagtype follows firsttagname in both. The first branch takes builds in summary
		/// state 0, 1 or 4, with artifactcount fixed at 0 and every pin column null. The second
		/// keeps finished or discarded builds that have a finish time, numbers them per
		/// configuration by finished descending, and keeps rowindex 1 to 10, so a configuration
		/// with 12 such builds shows its 10 latest. The first tag is the one with the smallest
		/// name, joined back on buildid and name to fetch its type: tags beta and alpha give alpha
		/// and alpha's type.
		/// </summary>
		private const string PostgresBuildSummaryView =
@"CREATE VIEW builds_buildsummary_view AS
	SELECT builds.id, builds.created, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid,
		builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber,
		builds.version,	builds.summarystate, builds.timeonqueue, builds.state AS buildstate, builds.branches,
		config.name AS configurationname, config.id AS configurationid, 0 AS artifactcount,
		users.username, users.firstname, users.lastname, trigs.name AS triggername,
		buildchangeset.total AS changesetcount, btag.totaltags,
		btagname.firsttagname, btagname.firsttagtype, NULL AS pinned, NULL AS pinuserid, NULL AS pincomment, NULL AS pinusername,
		NULL AS pinfirstname, NULL AS pinlastname, NULL AS pinemail

		FROM builds_build AS builds
		LEFT OUTER JOIN core_user AS users ON builds.userid = users.id
		LEFT OUTER JOIN builds_trigger AS trigs ON builds.triggerid = trigs.id
		INNER JOIN builds_configuration AS config ON builds.configurationid = config.id
		LEFT OUTER JOIN
		(
			SELECT buildid,
			SUM(1) AS total
			FROM builds_buildchangeset
			GROUP BY buildid
		) AS buildchangeset ON builds.id = buildchangeset.buildid
		LEFT OUTER JOIN
		(
			SELECT buildid,
			CAST(COUNT(*) AS int) AS totaltags
			FROM builds_buildtag
			GROUP BY buildid
		) AS btag ON builds.id = btag.buildid
		LEFT OUTER JOIN
		(
			SELECT FirstBuildTags.buildid, FirstBuildTags.name AS firsttagname, FirstBuildTags.type AS firsttagtype 
			FROM builds_buildtag AS FirstBuildTags
			INNER JOIN
			(
				SELECT buildid, MIN(name) AS firsttagname
				FROM builds_buildtag
				GROUP BY buildid
			) AS FirstBuildTagNames
			ON FirstBuildTags.buildid = FirstBuildTagNames.buildId AND FirstBuildTags.name = FirstBuildTagNames.firsttagname

		) AS btagname ON builds.id = btagname.buildid

		WHERE builds.summarystate = 0 or builds.summarystate = 1 or builds.summarystate = 4 /* queued, running or initial */
		
	UNION ALL

		SELECT builds.*
		FROM
		(
			SELECT id, created, started, finished, workspaceid, userid, triggerid,
				onlynotifytriggeringusers, quietperiodlength, quietperiodexpiry, buildnumber,
				version, summarystate, timeonqueue, buildstate, branches,
				configurationname, configurationid, artifactcount,
				username, firstname, lastname, triggername,
				changesetcount, totaltags,
				firsttagname, firsttagtype, pinned, pinuserid, pincomment, pinusername,
				pinfirstname, pinlastname, pinemail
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
					SELECT builds.id, builds.created, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid,
						builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber,
						builds.version, builds.summarystate, builds.timeonqueue, builds.state AS buildstate, builds.branches,
						config.name AS configurationname, config.id AS configurationid, x.total AS artifactcount,
						users.username, users.firstname, users.lastname, trigs.name AS triggername,
						buildchangeset.total AS changesetcount,	btag.totaltags,
						btagname.firsttagname, btagname.firsttagtype, builds.pinned, builds.pinuserid, builds.pincomment, pinusers.pinusername,
						pinusers.pinfirstname, pinusers.pinlastname, pinusers.pinemail
					FROM builds_build AS builds
					LEFT OUTER JOIN
					(
						SELECT core_user.id AS pinuserid, 
							   core_user.username AS pinusername,
							   core_user.firstname AS pinfirstname,
							   core_user.lastname AS pinlastname,
							   core_user.email AS pinemail
						FROM core_user
					) pinusers ON builds.pinuserid = pinusers.pinuserid
					LEFT OUTER JOIN
					(
						SELECT buildid,
							   SUM(1) AS total
						FROM builds_artifact
						GROUP BY buildid
					) AS x ON builds.id = x.buildid
					LEFT OUTER JOIN core_user AS users ON builds.userid = users.id
					LEFT OUTER JOIN builds_trigger AS trigs ON builds.triggerid = trigs.id
					LEFT OUTER JOIN
					(
						SELECT buildid,
						SUM(1) AS total
						FROM builds_buildchangeset
						GROUP BY buildid
					) AS buildchangeset ON builds.id = buildchangeset.buildid
					INNER JOIN builds_configuration AS config ON builds.configurationid = config.id
					LEFT OUTER JOIN
					(
						SELECT buildid,
						CAST(COUNT(*) AS int) AS totaltags
						FROM builds_buildtag
						GROUP BY buildid
					) AS btag ON builds.id = btag.buildid
					LEFT OUTER JOIN
					(
						SELECT FirstBuildTags.buildid, FirstBuildTags.name AS firsttagname, FirstBuildTags.type AS firsttagtype 
						FROM builds_buildtag AS FirstBuildTags
						INNER JOIN
						(
							SELECT buildid, MIN(name) AS firsttagname
							FROM builds_buildtag
							GROUP BY buildid
						) AS FirstBuildTagNames
						ON FirstBuildTags.buildid = FirstBuildTagNames.buildId AND FirstBuildTags.name = FirstBuildTagNames.firsttagname

					) AS btagname ON builds.id = btagname.buildid			
					WHERE (builds.summarystate = 2 OR  builds.summarystate = 3) /* finished or discarded */
						AND finished IS NOT NULL
				) AS bHist
			) AS aHist
			WHERE aHist.rowindex <= 10
		) AS builds";

		/// <summary>
		/// Built the same way as the PostgreSQL view. SQL Server has no NULLS FIRST, so the ranking
		/// sorts first on CASE WHEN finished IS NULL THEN 0 ELSE 1 END, which puts null finish
		/// times ahead, and then on finished descending. COUNT(*) is left uncast because it already
		/// returns int here. SUM(1) per build equals that build's row count. Builds with no
		/// changesets, tags or artifacts get null from the outer joins rather than 0, in this view
		/// and the others alike.
		/// </summary>
		private const string SqlServerBuildSummaryView =
@"CREATE VIEW builds_buildsummary_view AS
	SELECT builds.id, builds.created, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid,
		builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber,
		builds.version,	builds.summarystate, builds.timeonqueue, builds.state AS buildstate, builds.branches,
		config.name AS configurationname, config.id AS configurationid, 0 AS artifactcount,
		users.username, users.firstname, users.lastname, trigs.name AS triggername,
		buildchangeset.total AS changesetcount, btag.totaltags,
		btagname.firsttagname, btagname.firsttagtype, NULL AS pinned, NULL AS pinuserid, NULL AS pincomment, NULL AS pinusername,
		NULL AS pinfirstname, NULL AS pinlastname, NULL AS pinemail
	FROM builds_build AS builds
	LEFT OUTER JOIN core_user AS users ON builds.userid = users.id
	LEFT OUTER JOIN builds_trigger AS trigs ON builds.triggerid = trigs.id
	INNER JOIN builds_configuration AS config ON builds.configurationid = config.id
	LEFT OUTER JOIN
	(
		SELECT buildid,
				sum(1) AS total
		FROM builds_buildchangeset
		GROUP BY buildid
	) AS buildchangeset ON builds.id = buildchangeset.buildid
	LEFT OUTER JOIN
	(   
		SELECT buildid,
		COUNT(*) AS totaltags
		FROM builds_buildtag
		GROUP BY buildid
	) AS btag ON builds.id = btag.buildid
	LEFT OUTER JOIN
	(
		SELECT FirstBuildTags.buildid, FirstBuildTags.name AS firsttagname, FirstBuildTags.type AS firsttagtype 
		FROM builds_buildtag AS FirstBuildTags
		INNER JOIN
		(
			SELECT buildid, MIN(name) AS firsttagname
			FROM builds_buildtag
			GROUP BY buildid
		) AS FirstBuildTagNames
		ON FirstBuildTags.buildid = FirstBuildTagNames.buildId AND FirstBuildTags.name = FirstBuildTagNames.firsttagname

	) AS btagname ON builds.id = btagname.buildid
	
	WHERE builds.summarystate = 0 or builds.summarystate = 1 or builds.summarystate = 4 /* queued, running or initial */
   
	UNION ALL

		SELECT top 100 percent builds.*
		FROM
		(
			SELECT id, created, started, finished, workspaceid, userid, triggerid,
				onlynotifytriggeringusers, quietperiodlength, quietperiodexpiry, buildnumber,
				version, summarystate, timeonqueue, buildstate, branches,
				configurationname, configurationid, artifactcount,
				username, firstname, lastname, triggername,
				changesetcount, totaltags,
				firsttagname, firsttagtype, pinned, pinuserid, pincomment, pinusername,
				pinfirstname, pinlastname, pinemail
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
					SELECT builds.id, builds.created, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid,
						builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber,
						builds.version, builds.summarystate, builds.timeonqueue, builds.state AS buildstate, builds.branches,
						config.name AS configurationname, config.id AS configurationid, x.total AS artifactcount,
						users.username, users.firstname, users.lastname, trigs.name AS triggername,
						buildchangeset.total AS changesetcount,	btag.totaltags,
						btagname.firsttagname, btagname.firsttagtype, builds.pinned, builds.pinuserid, builds.pincomment, pinusers.pinusername,
						pinusers.pinfirstname, pinusers.pinlastname, pinusers.pinemail
					FROM builds_build AS builds
					LEFT OUTER JOIN
					(
						SELECT core_user.id AS pinuserid, 
								core_user.username AS pinusername,
								core_user.firstname AS pinfirstname,
								core_user.lastname AS pinlastname,
								core_user.email AS pinemail
						FROM core_user
					) pinusers ON builds.pinuserid = pinusers.pinuserid
					LEFT OUTER JOIN
					(
						SELECT buildid,
								SUM(1) AS total
						FROM builds_artifact
						GROUP BY buildid
					) AS x ON builds.id = x.buildid
					LEFT OUTER JOIN core_user AS users ON builds.userid = users.id
					LEFT OUTER JOIN builds_trigger AS trigs ON builds.triggerid = trigs.id
					LEFT OUTER JOIN
					(
						SELECT buildid,
						SUM(1) AS total
						FROM builds_buildchangeset
						GROUP BY buildid
					) AS buildchangeset ON builds.id = buildchangeset.buildid
					INNER JOIN builds_configuration AS config ON builds.configurationid = config.id
					LEFT OUTER JOIN
					(   
						SELECT buildid,
						COUNT(*) AS totaltags
						FROM builds_buildtag
						GROUP BY buildid
					) AS btag ON builds.id = btag.buildid
					LEFT OUTER JOIN
					(
						SELECT FirstBuildTags.buildid, FirstBuildTags.name AS firsttagname, FirstBuildTags.type AS firsttagtype 
						FROM builds_buildtag AS FirstBuildTags
						INNER JOIN
						(
							SELECT buildid, MIN(name) AS firsttagname
							FROM builds_buildtag
							GROUP BY buildid
						) AS FirstBuildTagNames
						ON FirstBuildTags.buildid = FirstBuildTagNames.buildId AND FirstBuildTags.name = FirstBuildTagNames.firsttagname

					) AS btagname ON builds.id = btagname.buildid			
					WHERE (builds.summarystate = 2 OR  builds.summarystate = 3) /* finished or discarded */
							AND finished IS NOT NULL
				) AS bHist
			) AS aHist
			WHERE aHist.rowindex <= 10
		) AS builds";

		/// <summary>
		/// Lists every finished or discarded build (summary state 2 or 3) that has a finish time,
		/// with no ranking and no limit per configuration. Its columns come in a different order
		/// from the summary view, with buildstate after changesetcount and branches after
		/// pincomment, which is allowed since this view is not part of a UNION. It uses only syntax
		/// both providers accept, such as CAST(COUNT(*) AS INT) and a subquery alias without AS, so
		/// one copy serves both. The first tag is found as in the summary view.
		/// </summary>
		private const string BuildHistorySummaryView = @"
			CREATE VIEW builds_buildsummaryhistory_view AS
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
							x.total AS artifactcount,
							users.username,
							users.firstname,
							users.lastname,
							trigs.name AS triggername,
							buildchangeset.total AS changesetcount,
							builds.state AS buildstate,
							btag.totaltags AS totaltags,
							btagname.firsttagname AS firsttagname,
							btagname.firsttagtype AS firsttagtype,
							builds.pinned AS pinned,
							builds.pinuserid AS pinuserid,
							builds.pincomment AS pincomment,
							builds.branches AS branches,
							pinusers.pinusername AS pinusername,
							pinusers.pinfirstname AS pinfirstname,
							pinusers.pinlastname AS pinlastname,
							pinusers.pinemail AS pinemail
					FROM builds_build AS builds
	
					LEFT OUTER JOIN 
					(
						SELECT core_user.id AS pinuserid,
							core_user.username AS pinusername,
							core_user.firstname AS pinfirstname,
							core_user.lastname AS pinlastname,
							core_user.email AS pinemail
						FROM core_user
					) pinusers
					ON builds.pinuserid = pinusers.pinuserid

					LEFT OUTER JOIN 
					(
						SELECT buildid,
							SUM(1) AS total
						FROM builds_artifact
						GROUP BY buildid
					) AS x
					ON builds.id = x.buildid
					
					LEFT OUTER JOIN core_user AS users
					ON builds.userid = users.id

					LEFT OUTER JOIN builds_trigger AS trigs
					ON builds.triggerid = trigs.id

					LEFT OUTER JOIN 
					(
						SELECT buildid,
							SUM(1) AS total
						FROM builds_buildchangeset
						GROUP BY buildid
					) AS buildchangeset
					ON builds.id = buildchangeset.buildid

					INNER JOIN builds_configuration AS config
						ON builds.configurationid = config.id

					LEFT OUTER JOIN 
					(
						SELECT buildid,
							CAST(COUNT(*) AS INT) AS totaltags
						FROM builds_buildtag
						GROUP BY buildid
					) AS btag
					ON builds.id = btag.buildid

					LEFT OUTER JOIN 
					(
						SELECT FirstBuildTags.buildid, FirstBuildTags.name AS firsttagname, FirstBuildTags.type AS firsttagtype
						FROM builds_buildtag AS FirstBuildTags
						INNER JOIN
						(
							SELECT buildid, MIN(name) AS firsttagname
							FROM builds_buildtag
							GROUP BY buildid
						) AS FirstBuildTagNames
						ON FirstBuildTags.buildid = FirstBuildTagNames.buildid AND FirstBuildTags.name = FirstBuildTagNames.firsttagname
					) AS btagname
					ON builds.id = btagname.buildid

					WHERE (builds.summarystate = 2 OR builds.summarystate = 3) AND finished IS NOT NULL";
	}
}
