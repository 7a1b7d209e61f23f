/*
 * Adds a non-null bigint ordernumber column to builds_changeset, with a default of 0 and a
 * descending index, then recreates the two changeset views so they expose it. Up must add the
 * column before recreating the views, since both CREATE VIEW statements select cs.ordernumber. The
 * view text lives in the public static fields ChangesetView and BuildChangesetView. The
 * changeset-issue table name is interpolated from BuildConstants when those fields are
 * initialized.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(99, "Add ordernumber column to changeset to allow for topological sorting with Git")]
	public class Continua_1_0099 : Migration
	{
		/// <summary>
		/// Each drop-then-create pair requires the named view to exist already, because the DROP
		/// VIEW statements carry no IF EXISTS. A failure between a drop and its create leaves that
		/// view missing.
		/// </summary>
		public override void Up()
		{
			// NotNullable on an existing table needs a value for rows already present.
			// WithDefaultValue(0) gives every existing changeset ordernumber 0, and new inserts
			// that omit the column also get 0. AsInt64 maps to a 64-bit integer column, bigint on
			// both PostgreSQL and SQL Server.
			Alter
				.Table("builds_changeset")
				.AddColumn("ordernumber")
				.AsInt64()
				.NotNullable()
				.WithDefaultValue(0);

			// No index name is given, so FluentMigrator generates one. Descending sets the sort
			// direction of the single indexed column. Right after this migration, every existing
			// row shares the value 0 in this index.
			Create
				.Index()
				.OnTable("builds_changeset")
				.OnColumn("ordernumber")
				.Descending();

			//changeset views
			Execute.Sql("drop view builds_changeset_view");
			// Recreates builds_changeset_view. The old definition was dropped just above, so until
			// this call succeeds no view of that name exists.
			Execute.Sql(ChangesetView);

			Execute.Sql("drop view builds_buildchangeset_view");
			// The per-build view is built only from base tables, so it can be recreated
			// independently of builds_changeset_view.
			Execute.Sql(BuildChangesetView);
		}

		/// <summary>
		/// Produces one row per builds_changeset row, with ordernumber copied straight from the
		/// changeset and listed after created. The file, issue and tag subqueries each group by
		/// changesetid, so each of those joins adds at most one row. COALESCE turns a missing
		/// aggregate into 0. For example, a changeset with ordernumber 0, 2 tags and no files shows
		/// filecount 0, tagcount 2 and the smaller of its two tag names as firsttagname. Counts are
		/// cast to INT, and repository, user and branch columns are null when the linked row is
		/// absent.
		/// </summary>
		public static string ChangesetView =
			$@"CREATE VIEW builds_changeset_view AS 
                                                    SELECT cs.id, 
                                                        cs.revision AS repositorychangeid, 
                                                        cs.username AS repositoryusername, 
                                                        cs.created, 
														cs.ordernumber, 
	                                                    cs.comment, 
                                                        cs.cacherevision,  
                                                        cs.errormessage, 
                                                        cs.userid,  
                                                        cs.repositoryid,  
                                                        cs.issueconnectorid,  
														cs.branchid,  
                                                        builds_repositorybranch.path AS branch, 
                                                        builds_repositorybranch.displayname AS branchdisplayname, 
                                                        cs.parents,  
                                                        cs.changesetstate,  
	                                                    COALESCE(changesetfiles.filecount, 0) AS filecount, 
                                                        COALESCE(changesetissues.issuecount, 0) AS issuecount, 
                                                        COALESCE(changesettags.tagcount, 0) AS tagcount,  
                                                        changesettags.firsttagname, 
                                                        builds_repository.name AS repositoryname,  
                                                        builds_repository.projectid AS repoprojectid, 
	                                                    core_user.username,  
                                                        core_user.firstname,  
                                                        core_user.lastname
                                                    FROM builds_changeset cs
                                                    LEFT JOIN 
                                                    ( 
	                                                    SELECT builds_changesetfile.changesetid, 
                                                            CAST(COUNT(builds_changesetfile.changesetid) AS INT) AS filecount
                                                        FROM builds_changesetfile
                                                        GROUP BY builds_changesetfile.changesetid
                                                    ) changesetfiles 
                                                    ON cs.id = changesetfiles.changesetid
                                                    LEFT JOIN 
                                                    ( 
                                                        SELECT {Continua.Modules.Builds.Common.BuildConstants.Database.TableNames.ChangesetIssue}.changesetid, 
                                                            CAST(COUNT({Continua.Modules.Builds.Common.BuildConstants.Database.TableNames.ChangesetIssue}.changesetid) AS INT) AS issuecount
                                                        FROM {Continua.Modules.Builds.Common.BuildConstants.Database.TableNames.ChangesetIssue}
                                                        GROUP BY {Continua.Modules.Builds.Common.BuildConstants.Database.TableNames.ChangesetIssue}.changesetid
                                                    ) changesetissues 
                                                    ON cs.id = changesetissues.changesetid
                                                    LEFT JOIN 
                                                    ( 
	                                                    SELECT builds_changesettag.changesetid, 
                                                            CAST(MIN(builds_changesettag.name) AS TEXT) AS firsttagname, 
                                                            CAST(COUNT(builds_changesettag.changesetid) AS INT) AS tagcount
                                                        FROM builds_changesettag
                                                        GROUP BY builds_changesettag.changesetid
                                                    ) changesettags 
                                                    ON cs.id = changesettags.changesetid
                                                    LEFT JOIN builds_repository 
                                                    ON cs.repositoryid = builds_repository.id
                                                    LEFT JOIN core_user 
                                                    ON cs.userid = core_user.id
													LEFT JOIN builds_repositorybranch 
                                                    ON cs.branchid = builds_repositorybranch.id;";

		/// <summary>
		/// Produces one row per builds_buildchangeset link, so a changeset in two builds appears
		/// twice, each time with its own buildid and the same ordernumber. The RIGHT JOIN keeps a
		/// link whose changesetid has no builds_changeset row. For such a link, ordernumber and
		/// every other cs, repository, user and branch column is null, while filecount, issuecount
		/// and tagcount come out 0 through COALESCE. The aggregates and casts are the same as in
		/// ChangesetView.
		/// </summary>
		public static string BuildChangesetView =
			$@"CREATE VIEW builds_buildchangeset_view AS
														 SELECT builds_buildchangeset.buildid, 
	                                                        cs.id, 
	                                                        cs.revision AS repositorychangeid, 
	                                                        cs.username AS repositoryusername, 
	                                                        cs.created, 
															cs.ordernumber, 
	                                                        cs.comment, 
	                                                        cs.cacherevision, 
	                                                        cs.errormessage, 
	                                                        cs.userid, 
	                                                        cs.repositoryid, 
	                                                        cs.issueconnectorid, 
															cs.branchid,  
															builds_repositorybranch.path AS branch, 
															builds_repositorybranch.displayname AS branchdisplayname, 
	                                                        cs.parents, 
	                                                        cs.changesetstate, 
	                                                        COALESCE(changesetfiles.filecount, 0) AS filecount, 
	                                                        COALESCE(changesetissues.issuecount, 0) AS issuecount, 
	                                                        COALESCE(changesettags.tagcount, 0) AS tagcount, 
	                                                        changesettags.firsttagname,
	                                                        builds_repository.name AS repositoryname, 
	                                                        builds_repository.projectid AS repoprojectid, 
	                                                        core_user.username, 
	                                                        core_user.firstname, 
	                                                        core_user.lastname
                                                         FROM builds_changeset cs
                                                         RIGHT JOIN builds_buildchangeset
                                                         ON cs.id = builds_buildchangeset.changesetid
                                                         LEFT JOIN 
                                                         ( 
	                                                        SELECT builds_changesetfile.changesetid, 
		                                                        CAST(COUNT(builds_changesetfile.changesetid) AS INT) AS filecount
	                                                        FROM builds_changesetfile
	                                                        GROUP BY builds_changesetfile.changesetid
                                                         )  changesetfiles 
                                                         ON cs.id = changesetfiles.changesetid
                                                         LEFT JOIN 
                                                         ( 
	                                                        SELECT {Continua.Modules.Builds.Common.BuildConstants.Database.TableNames.ChangesetIssue}.changesetid, 
		                                                        CAST(COUNT({Continua.Modules.Builds.Common.BuildConstants.Database.TableNames.ChangesetIssue}.changesetid) AS INT) AS issuecount
	                                                        FROM {Continua.Modules.Builds.Common.BuildConstants.Database.TableNames.ChangesetIssue}
	                                                        GROUP BY {Continua.Modules.Builds.Common.BuildConstants.Database.TableNames.ChangesetIssue}.changesetid
                                                         ) changesetissues 
                                                         ON cs.id = changesetissues.changesetid
                                                         LEFT JOIN 
                                                         ( 
	                                                        SELECT builds_changesettag.changesetid, 
	                                                        CAST(MIN(builds_changesettag.name) AS text) AS firsttagname, 
	                                                        CAST(COUNT(builds_changesettag.changesetid) AS int) AS tagcount
                                                                FROM builds_changesettag
                                                                GROUP BY builds_changesettag.changesetid
                                                         ) changesettags 
                                                         ON cs.id = changesettags.changesetid
                                                         LEFT JOIN builds_repository ON cs.repositoryid = builds_repository.id
                                                         LEFT JOIN core_user ON cs.userid = core_user.id
														 LEFT JOIN builds_repositorybranch ON cs.branchid = builds_repositorybranch.id;";

		public override void Down()
		{
		}
	}
}
