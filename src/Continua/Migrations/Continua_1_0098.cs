/*
 * Recreates the two changeset views so they expose builds_changeset.errormessage. Up drops each
 * view and runs the CREATE VIEW text held in the public static fields ChangesetView and
 * BuildChangesetView. Both views join changesets to per-changeset file, issue and tag aggregates
 * and to the repository, user and branch rows. The changeset-issue table name is interpolated from
 * BuildConstants when the static fields are initialized; every other table name is written
 * literally.
 */
using FluentMigrator;

namespace Continua.Migrations
{
	[Migration(98, "Update to changeset views to include error message")]
	public class Continua_1_0098 : Migration
	{
		/// <summary>
		/// Each drop runs before its create because CREATE VIEW fails when a view of that name
		/// already exists. The plain DROP VIEW has no IF EXISTS, so both views must already be
		/// present when this migration runs.
		/// </summary>
		public override void Up()
		{
			//changeset views
			Execute.Sql("drop view builds_changeset_view");
			// Between the drop above and this call, builds_changeset_view does not exist, so the
			// two statements have to run as a pair.
			Execute.Sql(ChangesetView);

			// Same drop-then-create sequence for the per-build view.
			Execute.Sql("drop view builds_buildchangeset_view");
			// BuildChangesetView reads builds_buildchangeset and the changeset tables directly,
			// not builds_changeset_view, so the order of the two recreations does not matter.
			Execute.Sql(BuildChangesetView);
		}

		/// <summary>
		/// Produces one row per builds_changeset row. The file, issue and tag subqueries each group
		/// by changesetid, so each of those three LEFT JOINs adds at most one row and never
		/// duplicates a changeset. COALESCE turns a missing aggregate into 0. For example, a
		/// changeset with 3 files and no tags shows filecount 3, tagcount 0 and a null
		/// firsttagname. firsttagname is the lowest tag name by MIN, and the counts are cast to
		/// INT, which in PostgreSQL replaces COUNT's bigint. Repository, user and branch columns
		/// are null when the linked row is absent.
		/// </summary>
		public static string ChangesetView =
			$@"CREATE VIEW builds_changeset_view AS 
                                                    SELECT cs.id, 
                                                        cs.revision AS repositorychangeid, 
                                                        cs.username AS repositoryusername, 
                                                        cs.created, 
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
		/// Produces one row per builds_buildchangeset link, carrying its buildid, so a changeset
		/// linked to two builds appears twice. The RIGHT JOIN keeps a link even when its
		/// changesetid has no builds_changeset row. In that case every cs column and every
		/// repository, user and branch column is null. The three counts still come out 0 through
		/// COALESCE, because cs.id is null and no aggregate row matches. The MIN tag name and INT
		/// casts work as in ChangesetView.
		/// </summary>
		public static string BuildChangesetView =
			$@"CREATE VIEW builds_buildchangeset_view AS
														 SELECT builds_buildchangeset.buildid, 
	                                                        cs.id, 
	                                                        cs.revision AS repositorychangeid, 
	                                                        cs.username AS repositoryusername, 
	                                                        cs.created, 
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
