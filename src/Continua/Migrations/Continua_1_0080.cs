/*
 * Redefines builds_metrics_buildduration_view on SQL Server only, so each build's duration is the
 * sum of its stages' seconds from start to finish. On other providers this migration does nothing.
 */
using FluentMigrator;

namespace Continua.Migrations;

[Migration(80)]
public class Continua_1_0080 : Migration
{
    public override void Up()
    {
        // DateDiff(second, a, b) counts the second boundaries crossed going from a to b. A stage
        // started at 10:00:00 and finished at 10:01:30 gives 90, and one from 10:00:00.9 to
        // 10:00:01.1 gives 1. A build with stages of 90 and 30 seconds shows 120. The state
        // filter, the null checks and the grouping decide which builds and stages are counted, and
        // ALTER VIEW fails if the view does not exist yet.
        this.IfDatabase("sqlserver").Execute.Sql("ALTER VIEW builds_metrics_buildduration_view AS \r\n" +
                                                 "\t\t\t\t\t\tSELECT \r\n" +
                                                 "\t\t\t\t\t\tbuild.id, \r\n" +
                                                 "\t\t\t\t\t\tbuild.finished, \r\n" +
                                                 "\t\t\t\t\t\tbuild.timeonqueue, \r\n" +
                                                 "\t\t\t\t\t\tbuild.buildsuccess, \r\n" +
                                                 "\t\t\t\t\t\tbuild.version, \r\n" +
                                                 "\t\t\t\t\t\tSUM(CAST(DateDiff(second, stage.started, stage.finished) as bigint)) as duration,\r\n" +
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
