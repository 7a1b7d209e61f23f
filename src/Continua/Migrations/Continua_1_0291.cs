/*
 * Replaces the build summary view: it drops the view, then recreates it from a Postgres or SQL
 * Server CREATE VIEW string, picked at run time by IfDatabase. Both definitions join two row sets
 * with UNION ALL. The first set is builds whose summarystate is 0, 1 or 4. The second is, for each
 * configuration, up to ten finished builds with summarystate 2 or 3, newest first, together with
 * their artifact, pin-user, changeset and tag data. Both sets add totaltags, a per-build tag
 * count, beside firsttagname.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	/// <summary>
	/// FluentMigrator applies migrations in ascending version order and records each version once
	/// it has run, so this one runs after 290 and before 292.
	/// </summary>
	[Migration(291, "Add tagcount to running and queued build summary views")]
	public class Continua_1_0291 : Migration
	{
		public override void Up()
		{
			// The drop has to come before either CREATE VIEW because the new definition reuses the
			// same view name. It has no existence check, so the view must already exist when this
			// runs.
			Execute.Sql("DROP VIEW builds_buildsummary_view");
			// IfDatabase runs only the call that matches the current provider. In each string, the
			// outer SELECT names its columns one by one so that rowindex is left out and both
			// UNION ALL halves keep the same columns in the same order.
			IfDatabase("postgres").Execute.Sql(PostgresViews.BuildSummaryView);
			// The SQL Server text must yield the same column names and order as the Postgres one,
			// so that the view has one shape on either database.
			IfDatabase("sqlserver").Execute.Sql(SQLServerViews.BuildSummaryView);
		}

		/// <summary>
		/// Down is empty, so rolling back past 291 leaves in place whichever view Up created.
		/// </summary>
		public override void Down()
		{ }

		/// <summary>
		/// In the first half, artifactcount is the literal 0 and every pin column is NULL. In the
		/// second half, a build with no artifacts gets NULL artifactcount, because the LEFT OUTER
		/// JOIN to the SUM(1) grouping finds no row for it.
		/// </summary>
		private class PostgresViews
		{
			/// <summary>
			/// In the first SELECT, every join except the one to the configuration is LEFT OUTER,
			/// so a build with no user, trigger, changesets or tags still appears, with NULLs in
			/// those columns. A build with no matching configuration is dropped. COUNT(*) is cast
			/// to int because Postgres returns bigint for it. The first tag is the lowest name per
			/// build found by MIN(name), joined back to builds_buildtag. row_number restarts for
			/// each configurationid, and rowindex &lt;= 10 keeps ten rows: a configuration with 15
			/// finished builds contributes only its latest 10.
			/// </summary>
			public static string BuildSummaryView =
@"CREATE VIEW builds_buildsummary_view AS
	SELECT builds.id, builds.created, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid,
		builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber,
		builds.version,	builds.summarystate, builds.timeonqueue, builds.state AS buildstate, builds.branches,
		config.name AS configurationname, config.id AS configurationid, 0 AS artifactcount,
		users.username, users.firstname, users.lastname, trigs.name AS triggername,
		buildchangeset.total AS changesetcount, btag.totaltags,
		btagname.firsttagname, NULL AS pinned, NULL AS pinuserid, NULL AS pincomment, NULL AS pinusername,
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
				firsttagname, pinned, pinuserid, pincomment, pinusername,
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
						btagname.firsttagname, builds.pinned, builds.pinuserid, builds.pincomment, pinusers.pinusername,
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
		}

		/// <summary>
		/// Holds the SQL Server text. Its filters, joins and limit of ten rows per configuration
		/// mirror PostgresViews, so a change to one string needs the same change in the other.
		/// </summary>
		private class SQLServerViews
		{
			/// <summary>
			/// COUNT(*) already returns int in SQL Server, so no cast is needed. SQL Server has no
			/// NULLS FIRST, so the window ORDER BY first sorts on a CASE that gives a NULL finished
			/// 0 and any other 1, then sorts finished DESC. This reproduces the Postgres row
			/// numbering; for example, finished values of NULL, Monday and Tuesday get numbers 1, 3
			/// and 2. The query also uses TOP 100 PERCENT on the outer SELECT.
			/// </summary>
			public static string BuildSummaryView =
@"CREATE VIEW builds_buildsummary_view AS
	SELECT builds.id, builds.created, builds.started, builds.finished, builds.workspaceid, builds.userid, builds.triggerid,
		builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry, builds.buildnumber,
		builds.version,	builds.summarystate, builds.timeonqueue, builds.state AS buildstate, builds.branches,
		config.name AS configurationname, config.id AS configurationid, 0 AS artifactcount,
		users.username, users.firstname, users.lastname, trigs.name AS triggername,
		buildchangeset.total AS changesetcount, btag.totaltags,
		btagname.firsttagname, NULL AS pinned, NULL AS pinuserid, NULL AS pincomment, NULL AS pinusername,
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
				firsttagname, pinned, pinuserid, pincomment, pinusername,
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
						btagname.firsttagname, builds.pinned, builds.pinuserid, builds.pincomment, pinusers.pinusername,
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
		}
	}
}
