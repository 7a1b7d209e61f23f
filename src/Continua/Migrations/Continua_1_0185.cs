/*
 * Rebuilds two reporting views over builds_build so that each row carries the pinning user's email
 * next to the pinning user's username, first name and last name. Up drops both views first. It
 * then recreates the summary view from one of two dialect-specific SQL strings, picked by the
 * database the migration runs against, and recreates the history view from a single SQL string
 * shared by both databases. The three CREATE VIEW queries expose the same column names in the same
 * order, ending with the four pin-user columns.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	/// <summary>
	/// FluentMigrator applies migrations in ascending order of this number and records it once
	/// applied. Changing 185 would therefore make a database that already ran it execute Up again.
	/// </summary>
	[Migration(185, "Add pinned user email to build history and build summary views")]
	public class Continua_1_0185 : Migration
	{
		public override void Up()
		{
			// Plain DROP VIEW has no IF EXISTS guard, so both views must already exist or this
			// statement errors and the migration fails. The drops have to come before the creates
			// because CREATE VIEW fails when a view of that name is still present.
			Execute.Sql("DROP VIEW builds_buildsummary_view");
			Execute.Sql("DROP VIEW builds_buildsummaryhistory_view");

			// IfDatabase limits the expression to the processor of the named database type, so on
			// PostgreSQL or SQL Server only the matching line takes effect. Each string holds
			// syntax the other dialect rejects: NULLS FIRST here, TOP 100 PERCENT in the SQL
			// Server string.
			IfDatabase("postgres").Execute.Sql(PostgresViews.BuildSummaryView);
			IfDatabase("sqlserver").Execute.Sql(SQLServerViews.BuildSummaryView);
			// This runs on every database, so the shared SQL sticks to syntax both dialects
			// accept. It has no window functions, no TOP and no NULLS FIRST, and it casts the tag
			// count to INT so both databases return the same column type.
			Execute.Sql(BuildHistorySummaryViewCreateSql);
		}

		public override void Down()
		{
		}

		/// <summary>
		/// Lists every build in summarystate 2 or 3 that has a finished time, with no
		/// per-configuration row limit. Each LEFT OUTER JOIN keeps builds that lack a matching row
		/// and yields NULL for its columns, so a build with no artifacts, changesets or tags gets
		/// NULL counts rather than 0. The INNER JOIN on builds_configuration drops any build whose
		/// configurationid matches no configuration. Example: a build tagged "beta" and "alpha"
		/// gets totaltags 2 and firsttagname "alpha", because MIN(name) picks the alphabetically
		/// lowest name. SUM(1) per group counts rows the same way COUNT(*) would.
		/// </summary>
		public static string BuildHistorySummaryViewCreateSql = @"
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
						SELECT buildid,
							MIN(name) AS firsttagname
						FROM builds_buildtag
						GROUP BY buildid
					) AS btagname
					ON builds.id = btagname.buildid

					WHERE (builds.summarystate = 2 OR builds.summarystate = 3) AND finished IS NOT NULL";

		/// <summary>
		/// Holds the PostgreSQL text of the summary view. It is selected by the
		/// IfDatabase("postgres") call in Up.
		/// </summary>
		private class PostgresViews
		{
			/// <summary>
			/// UNION ALL matches columns by position, so both branches must list the same 33
			/// columns in the same order. The first branch returns builds in summarystate 0, 1 or 4
			/// with constants in place of artifact, tag and pin data: artifactcount and totaltags
			/// are 0, and the pin columns are NULL. The second branch numbers finished builds
			/// within each configurationid by finished time, newest first, and keeps rowindex 1 to
			/// 10. Example: a configuration with 12 finished builds contributes its 10 newest, and
			/// one with 3 contributes all 3. The outer explicit column list leaves out rowindex so
			/// the branch widths still match.
			/// </summary>
			public static string BuildSummaryView = @"
					CREATE VIEW builds_buildsummary_view AS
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
						   NULL AS pinlastname,
						   NULL AS pinemail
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
							  pinlastname,
							  pinemail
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
									pinusers.pinlastname,
									pinusers.pinemail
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
		/// Holds the SQL Server text of the summary view. It is selected by the
		/// IfDatabase("sqlserver") call in Up and returns the same columns as the PostgreSQL
		/// version.
		/// </summary>
		private class SQLServerViews
		{
			/// <summary>
			/// This mirrors the PostgreSQL view, with changes only where T-SQL differs. T-SQL has
			/// no NULLS FIRST clause, so the row ordering uses a CASE key first: NULL finish times
			/// map to 0 and sort ahead of 1, then finished DESC orders the rest. TOP 100 PERCENT
			/// returns every row of the second branch; the 10-per-configuration cap still comes
			/// only from rowindex. The tag count needs no CAST here because COUNT(*) already
			/// returns int in SQL Server, while PostgreSQL returns bigint and the other strings
			/// cast it. The btagname join also carries firsttagtype, but the column lists above
			/// never select it.
			/// </summary>
			public static string BuildSummaryView = @"
				CREATE VIEW builds_buildsummary_view AS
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
					   NULL AS pinlastname,
					   NULL AS pinemail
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
						   pinlastname,
						   pinemail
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
								   pinusers.pinlastname,
								   pinusers.pinemail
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
