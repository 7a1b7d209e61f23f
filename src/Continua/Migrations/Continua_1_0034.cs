/*
 * Replaces the build history summary view with the definition held in
 * BuildHistorySummaryViewCreateSql. The view returns one row per build whose summary state is
 * Historical or ArchivedHistory. Each row adds configuration, user, trigger and pin user details,
 * artifact, changeset and tag counts, and the first tag name.
 */
using FluentMigrator;
using Continua.Shared.Constants;
using Builds = Continua.Modules.Builds.Common.BuildConstants.Database;
using Enums = Continua.Modules.Builds.Enums;
namespace Continua.Migrations
{
    [Migration(34)]
    public class Continua_1_0034 : Migration
    {
        public override void Up()
        {
            // The view is dropped first because CREATE VIEW has no replace clause and would fail
            // while a view with this name exists; the drop itself fails if there is no such view.
            Execute.Sql($"drop view {Builds.TableNames.BuildHistorySummaryViewName}");
            Execute.Sql(BuildHistorySummaryViewCreateSql);
        }

        public override void Down()
        {
        }

        /// <summary>
        /// Each aggregate subquery is grouped by buildid, so it adds at most one row per build.
        /// Counts are sum(1) or count(*) of the matching rows, and a build with no matches gets
        /// null from the left join rather than 0. firsttagname is min(name), the lowest tag in the
        /// database's ordering. Configuration is an inner join, so builds without a matching
        /// configuration drop out. Pin user columns carry a pin prefix to keep them apart from the
        /// build user's username, firstname and lastname. Example: a build with tags b and a and no
        /// artifacts gets totaltags 2, firsttagname a and artifactcount null.
        /// </summary>
        public static string BuildHistorySummaryViewCreateSql = $@"create view {Builds.TableNames.BuildHistorySummaryViewName} as
										select	builds.id, builds.started, builds.finished, builds.workspaceid, builds.userid,
												builds.triggerid, builds.onlynotifytriggeringusers, builds.quietperiodlength, builds.quietperiodexpiry,
												builds.buildnumber, builds.version, builds.summarystate, builds.timeonqueue, config.name as configurationname,
												config.id as configurationid, x.total as artifactcount, users.username, users.firstname, users.lastname,
												trigs.name as triggername, buildchangeset.total as changesetcount, builds.state as buildstate, btag.totaltags as totaltags,
												btagname.firsttagname as firsttagname, builds.pinned as pinned, builds.pinuserid as pinuserid, builds.pincomment as pincomment,
												builds.branches as branches, pinusers.pinusername as pinusername, pinusers.pinfirstname as pinfirstname,pinusers.pinlastname as pinlastname
										from {Builds.TableNames.BuildDbTableName} AS builds 
										left outer join 
                                        ( 
                                            select {CoreTableNames.CoreUser}.id as pinuserid, {CoreTableNames.CoreUser}.username as pinusername,{CoreTableNames.CoreUser}.firstname as pinfirstname,{CoreTableNames.CoreUser}.lastname as pinlastname	
                                            FROM {CoreTableNames.CoreUser}
                                        ) pinusers ON builds.pinuserid = pinusers.pinuserid								
										left outer join
										(
                                            select buildid, sum(1) as total 
                                            from {Builds.TableNames.ArtifactDbTableName}
											group by buildid
                                        ) as x on builds.id = x.buildid 
                                        left outer join {CoreTableNames.CoreUser} as users on builds.userid = users.id 
                                        left outer join {Builds.TableNames.TriggerDbTableName} AS trigs on builds.triggerid = trigs.id 
                                        left outer join
                                        (
                                            select buildid, sum(1) AS total
											from {Builds.TableNames.BuildChangesetDbTableName}
											group by buildid
                                        ) AS buildchangeset on builds.id = buildchangeset.buildid 
                                        inner join {Builds.TableNames.ConfigurationDbTableName} as config on builds.configurationid = config.id 
                                        left outer join
										(
                                            select buildid, cast(count(*) as int) AS totaltags
											from {Builds.TableNames.BuildTagDbTableName}
											group by buildid
                                        ) as btag on builds.id = btag.buildid 
                                        left outer join
                                        (
                                            select buildid, min(name) AS firsttagname
											from {Builds.TableNames.BuildTagDbTableName}
											group by buildid
                                        ) as btagname on builds.id = btagname.buildid
										where (builds.summarystate = {((int) Enums.SummaryState.Historical)} or builds.summarystate = {((int) Enums.SummaryState.ArchivedHistory)})";
    }
}
