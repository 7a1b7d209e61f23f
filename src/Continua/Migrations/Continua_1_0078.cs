/*
 * Redefines builds_metrics_buildduration_view. The view gives one row per finished build with its
 * queue time, its success as an integer, its version, its configuration and a duration summed over
 * its stages. Each provider gets its own statement through IfDatabase, and only the statement that
 * matches the running database executes. Builds are filtered to the listed states with both start
 * and finish times, then joined to their stages that have both times. The rows are grouped so that
 * each build's stage durations add up to one value.
 */
using FluentMigrator;

namespace Continua.Migrations;

[Migration(78)]
public class Continua_1_0078 : Migration
{
    /// <summary>
    /// On a provider that matches neither name, Up changes nothing. In the PostgreSQL statement, a
    /// stage that runs 1 day 2:03:04.6 gives ((1*24+2)*60+3)*60+4.6 = 93784.6 seconds. The cast to
    /// bigint rounds that to 93785 before the stages are summed.
    /// </summary>
    public override void Up()
    {
        // ALTER VIEW needs the view to exist already and replaces its whole definition. Each
        // DateDiff result is cast to bigint before SUM, so the sum is computed as bigint rather
        // than int. buildsuccess is cast to int in the inner query, so the view exposes it as an
        // integer. Every non-aggregated column of the outer SELECT appears in GROUP BY, which both
        // databases require. The state list is the same in both statements, so both providers
        // count the same builds.
        this.IfDatabase("sqlserver").Execute.Sql("ALTER VIEW builds_metrics_buildduration_view AS \r\n" +
                                                 "\t\t\t\t\t\tSELECT \r\n" +
                                                 "\t\t\t\t\t\tbuild.id, \r\n" +
                                                 "\t\t\t\t\t\tbuild.finished, \r\n" +
                                                 "\t\t\t\t\t\tbuild.timeonqueue, \r\n" +
                                                 "\t\t\t\t\t\tbuild.buildsuccess, \r\n" +
                                                 "\t\t\t\t\t\tbuild.version, \r\n" +
                                                 "\t\t\t\t\t\tSUM(CAST(DateDiff(second, stage.finished, stage.started) as bigint)) as duration,\r\n" +
                                                 "\t\t\t\t\t\tbuild.configurationid\r\n" +
                                                 "\t\t\t\t\t\tFROM (SELECT b.id, \r\n" +
                                                 "\t\t\t\t\t\tb.finished, \r\n" +
                                                 "\t\t\t\t\t\tb.timeonqueue, \r\n" +
                                                 "\t\t\t\t\t\tCAST(b.buildsuccess as int) as buildsuccess,\r\n" +
                                                 "\t\t\t\t\t\tb.version, \r\n" +
                                                 "\t\t\t\t\t\tv.configurationid\r\n" +
                                                 "\t\t\t\t\t\tFROM\r\n" +
                                                 "\t\t\t\t\t\tbuilds_build b\r\n" +
                                                 "\t\t\t\t\t\tINNER JOIN builds_configurationversion v on v.id = b.configurationversionid\r\n" +
                                                 "\t\t\t\t\t\tWHERE  (b.state in (12, 13, 14, 15, 17)) AND b.finished is NOT NULL AND b.started is NOT NULL\r\n" +
                                                 "\t\t\t\t\t\t) AS build\r\n" +
                                                 "\t\t\t\t\t\tINNER JOIN builds_stage stage on stage.buildid = build.id AND stage.started IS NOT NULL AND stage.finished IS NOT NULL\r\n" +
                                                 "\t\t\t\t\t\tGROUP BY build.id, build.finished, build.timeonqueue, build.buildsuccess, build.version, build.configurationid");

        // PostgreSQL uses CREATE OR REPLACE, which needs the column names and types to stay the
        // same as the existing view. The interval is split into parts and the parts are nested:
        // days times 24 plus hours, times 60 plus minutes, times 60 plus seconds. Only builds in
        // the listed states with both timestamps are counted, and only stages with both
        // timestamps. A build with no such stage is left out of the view by the inner join.
        this.IfDatabase("postgres").Execute.Sql("CREATE OR REPLACE VIEW builds_metrics_buildduration_view AS \r\n" +
                                                 "\t\t\t\t\t\tSELECT \r\n" +
                                                 "\t\t\t\t\t\tbuild.id, \r\n" +
                                                 "\t\t\t\t\t\tbuild.finished, \r\n" +
                                                 "\t\t\t\t\t\tbuild.timeonqueue, \r\n" +
                                                 "\t\t\t\t\t\tbuild.buildsuccess, \r\n" +
                                                 "\t\t\t\t\t\tbuild.version, \r\n" +
                                                 "\t\t\t\t\t\tSUM((((date_part('day'::text, stage.finished - stage.started) * 24::double precision + date_part('hour'::text, stage.finished - stage.started)) * 60::double precision + date_part('minute'::text, stage.finished - stage.started)) * 60::double precision + date_part('second'::text, stage.finished - stage.started))::bigint)::bigint AS duration,\r\n" +
                                                 "\t\t\t\t\t\tbuild.configurationid\r\n" +
                                                 "\t\t\t\t\t\tFROM (SELECT b.id, \r\n" +
                                                 "\t\t\t\t\t\tb.finished, \r\n" +
                                                 "\t\t\t\t\t\tb.timeonqueue, \r\n" +
                                                 "\t\t\t\t\t\tCAST(b.buildsuccess as int) as buildsuccess,\r\n" +
                                                 "\t\t\t\t\t\tb.version, \r\n" +
                                                 "\t\t\t\t\t\tv.configurationid\r\n" +
                                                 "\t\t\t\t\t\tFROM\r\n" +
                                                 "\t\t\t\t\t\tbuilds_build b\r\n" +
                                                 "\t\t\t\t\t\tINNER JOIN builds_configurationversion v on v.id = b.configurationversionid\r\n" +
                                                 "\t\t\t\t\t\tWHERE  (b.state in (12, 13, 14, 15, 17)) AND b.finished is NOT NULL AND b.started is NOT NULL\r\n" +
                                                 "\t\t\t\t\t\t) AS build\r\n" +
                                                 "\t\t\t\t\t\tINNER JOIN builds_stage stage on stage.buildid = build.id AND stage.started IS NOT NULL AND stage.finished IS NOT NULL\r\n" +
                                                 "\t\t\t\t\t\tGROUP BY build.id, build.finished, build.timeonqueue, build.buildsuccess, build.version, build.configurationid");
    }

    public override void Down()
    {
    }
}
