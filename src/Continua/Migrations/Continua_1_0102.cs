/*
 * Widens the changeset table's changesetstate column to a string of up to 10,485,760 characters
 * with an empty-string default. The changeset view and the build changeset view both select that
 * column, so Up drops both views, alters the column and then recreates the views from the SQL held
 * in the two static fields. Each view adds per-changeset file, issue and tag counts and
 * repository, user and branch names to the changeset columns, and the build view also adds the
 * build id. The drops have to come before the alter and the creates after it, since a plain CREATE
 * VIEW fails while a view of that name still exists.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    using global::Continua.Modules.Builds.Common;

    /// <summary>
    /// FluentMigrator applies migrations in ascending version order and records each applied
    /// version, so this one runs once, after 101 and before 103.
    /// </summary>
    [Migration(102, "Extended change set state size for svn externals.")]
    public class Continua_1_0102 : Migration
    {

        /// <summary>
        /// SQL that recreates the changeset view. Each subquery groups file, issue or tag rows by
        /// changesetid, so it yields at most one row per changeset; joining those tables directly
        /// would multiply rows, so 3 files and 2 tags would give 6 rows and counts of 6. COALESCE
        /// turns the NULL for a changeset with no files, issues or tags into 0, while firsttagname,
        /// the lowest tag name by MIN, stays NULL. Repository, user and branch are LEFT JOINed so a
        /// changeset whose userid or branchid matches nothing still appears, with NULL names.
        /// cs.username becomes repositoryusername so it does not clash with the user table's
        /// username.
        /// </summary>
        public static string ChangesetView =
            $@"CREATE VIEW {BuildConstants.Database.Views.Changeset} AS 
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
                                                        {BuildConstants.Database.TableNames.Branch}.path AS branch, 
                                                        {BuildConstants.Database.TableNames.Branch}.displayname AS branchdisplayname, 
                                                        cs.parents,  
                                                        cs.changesetstate,  
	                                                    COALESCE(changesetfiles.filecount, 0) AS filecount, 
                                                        COALESCE(changesetissues.issuecount, 0) AS issuecount, 
                                                        COALESCE(changesettags.tagcount, 0) AS tagcount,  
                                                        changesettags.firsttagname, 
                                                        {BuildConstants.Database.TableNames.Repository}.name AS repositoryname,  
                                                        {BuildConstants.Database.TableNames.Repository}.projectid AS repoprojectid, 
	                                                    {BuildConstants.Database.TableNames.User}.username,  
                                                        {BuildConstants.Database.TableNames.User}.firstname,  
                                                        {BuildConstants.Database.TableNames.User}.lastname
                                                    FROM {BuildConstants.Database.TableNames.Changeset} cs
                                                    LEFT JOIN 
                                                    ( 
	                                                    SELECT {BuildConstants.Database.TableNames.ChangesetFile}.changesetid, 
                                                            CAST(COUNT({BuildConstants.Database.TableNames.ChangesetFile}.changesetid) AS INT) AS filecount
                                                        FROM {BuildConstants.Database.TableNames.ChangesetFile}
                                                        GROUP BY {BuildConstants.Database.TableNames.ChangesetFile}.changesetid
                                                    ) changesetfiles 
                                                    ON cs.id = changesetfiles.changesetid
                                                    LEFT JOIN 
                                                    ( 
                                                        SELECT {BuildConstants.Database.TableNames.ChangesetIssue}.changesetid, 
                                                            CAST(COUNT({BuildConstants.Database.TableNames.ChangesetIssue}.changesetid) AS INT) AS issuecount
                                                        FROM {BuildConstants.Database.TableNames.ChangesetIssue}
                                                        GROUP BY {BuildConstants.Database.TableNames.ChangesetIssue}.changesetid
                                                    ) changesetissues 
                                                    ON cs.id = changesetissues.changesetid
                                                    LEFT JOIN 
                                                    ( 
	                                                    SELECT {BuildConstants.Database.TableNames.ChangesetTag}.changesetid, 
                                                            CAST(MIN({BuildConstants.Database.TableNames.ChangesetTag}.name) AS TEXT) AS firsttagname, 
                                                            CAST(COUNT({BuildConstants.Database.TableNames.ChangesetTag}.changesetid) AS INT) AS tagcount
                                                        FROM {BuildConstants.Database.TableNames.ChangesetTag}
                                                        GROUP BY {BuildConstants.Database.TableNames.ChangesetTag}.changesetid
                                                    ) changesettags 
                                                    ON cs.id = changesettags.changesetid
                                                    LEFT JOIN {BuildConstants.Database.TableNames.Repository} 
                                                    ON cs.repositoryid = {BuildConstants.Database.TableNames.Repository}.id
                                                    LEFT JOIN {BuildConstants.Database.TableNames.User} 
                                                    ON cs.userid = {BuildConstants.Database.TableNames.User}.id
						                            LEFT JOIN {BuildConstants.Database.TableNames.Branch} 
                                                    ON cs.branchid = {BuildConstants.Database.TableNames.Branch}.id;";

        /// <summary>
        /// SQL that recreates the build changeset view, selecting buildid followed by the same
        /// changeset columns as ChangesetView. The RIGHT JOIN keeps every build changeset link row,
        /// so a changeset linked to builds 7 and 9 appears twice, once per buildid. A link whose
        /// changesetid matches no changeset still appears, with its buildid, NULL changeset
        /// columns, and counts of 0 through COALESCE. The grouped count subqueries and the
        /// repository, user and branch LEFT JOINs work as in ChangesetView; they join on cs.id, so
        /// for such an unmatched link they contribute nothing.
        /// </summary>
        public static string BuildChangesetView =
            $@"CREATE VIEW {BuildConstants.Database.Views.BuildChangeset} AS
						 SELECT {BuildConstants.Database.TableNames.BuildChangeset}.buildid, 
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
						                                    {BuildConstants.Database.TableNames.Branch}.path AS branch, 
						                                    {BuildConstants.Database.TableNames.Branch}.displayname AS branchdisplayname, 
	                                                        cs.parents, 
	                                                        cs.changesetstate, 
	                                                        COALESCE(changesetfiles.filecount, 0) AS filecount, 
	                                                        COALESCE(changesetissues.issuecount, 0) AS issuecount, 
	                                                        COALESCE(changesettags.tagcount, 0) AS tagcount, 
	                                                        changesettags.firsttagname,
	                                                        {BuildConstants.Database.TableNames.Repository}.name AS repositoryname, 
	                                                        {BuildConstants.Database.TableNames.Repository}.projectid AS repoprojectid, 
	                                                        {BuildConstants.Database.TableNames.User}.username, 
	                                                        {BuildConstants.Database.TableNames.User}.firstname, 
	                                                        {BuildConstants.Database.TableNames.User}.lastname
                                                         FROM {BuildConstants.Database.TableNames.Changeset} cs
                                                         RIGHT JOIN {BuildConstants.Database.TableNames.BuildChangeset}
                                                         ON cs.id = {BuildConstants.Database.TableNames.BuildChangeset}.changesetid
                                                         LEFT JOIN 
                                                         ( 
		                                                    SELECT {BuildConstants.Database.TableNames.ChangesetFile}.changesetid, 
			                                                        CAST(COUNT({BuildConstants.Database.TableNames.ChangesetFile}.changesetid) AS INT) AS filecount
		                                                    FROM {BuildConstants.Database.TableNames.ChangesetFile}
		                                                    GROUP BY {BuildConstants.Database.TableNames.ChangesetFile}.changesetid
                                                         )  changesetfiles 
                                                         ON cs.id = changesetfiles.changesetid
                                                         LEFT JOIN 
                                                         ( 
		                                                    SELECT {BuildConstants.Database.TableNames.ChangesetIssue}.changesetid, 
			                                                        CAST(COUNT({BuildConstants.Database.TableNames.ChangesetIssue}.changesetid) AS INT) AS issuecount
		                                                    FROM {BuildConstants.Database.TableNames.ChangesetIssue}
		                                                    GROUP BY {BuildConstants.Database.TableNames.ChangesetIssue}.changesetid
                                                         ) changesetissues 
                                                         ON cs.id = changesetissues.changesetid
                                                         LEFT JOIN 
                                                         ( 
		                                                    SELECT {BuildConstants.Database.TableNames.ChangesetTag}.changesetid, 
		                                                    CAST(MIN({BuildConstants.Database.TableNames.ChangesetTag}.name) AS text) AS firsttagname, 
		                                                    CAST(COUNT({BuildConstants.Database.TableNames.ChangesetTag}.changesetid) AS int) AS tagcount
                                                                FROM {BuildConstants.Database.TableNames.ChangesetTag}
                                                                GROUP BY {BuildConstants.Database.TableNames.ChangesetTag}.changesetid
                                                         ) changesettags 
                                                         ON cs.id = changesettags.changesetid
                                                         LEFT JOIN {BuildConstants.Database.TableNames.Repository} ON cs.repositoryid = {BuildConstants.Database.TableNames.Repository}.id
                                                         LEFT JOIN {BuildConstants.Database.TableNames.User} ON cs.userid = {BuildConstants.Database.TableNames.User}.id
						                                 LEFT JOIN {BuildConstants.Database.TableNames.Branch} ON cs.branchid = {BuildConstants.Database.TableNames.Branch}.id;";

        /// <summary>
        /// FluentMigrator collects the expressions below and runs them in the order they are
        /// declared. The new size, 10,485,760, is 10 × 1024 × 1024 characters, and rows inserted
        /// without a state value receive the empty string set as the default.
        /// </summary>
        public override void Up()
        {
            // Drop the views that are dependent on the changeset table
            Execute.Sql($@"drop view {BuildConstants.Database.Views.Changeset}");
            // Dropped along with the changeset view because it also selects cs.changesetstate.
            // Neither drop uses IF EXISTS, so both views must exist when this migration runs or
            // the drop fails.
            Execute.Sql($@"drop view {BuildConstants.Database.Views.BuildChangeset}");

            // Alter the size of the changeset state column.
            Alter.Column(BuildConstants.Database.ChangesetColumns.ChangesetState)
                .OnTable(BuildConstants.Database.TableNames.Changeset)
                .AsString(10485760)
                .WithDefaultValue(string.Empty);

            // Recreate the views
            Execute.Sql(ChangesetView);
            // Neither view reads the other, so each create depends only on the tables it joins and
            // on the widened column being in place. After this step both views return the column
            // at its new size.
            Execute.Sql(BuildChangesetView);
        }

        public override void Down()
        {
        }
    }
}
