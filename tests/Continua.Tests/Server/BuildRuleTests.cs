/*
 * Checks builds-module rules that need no database. It tests how ArtifactRule.Parse reads one line
 * of a stage's artifact rules and which error codes it records. It checks how Build.SetState
 * derives the summary state and success flag from a state. It checks which stage end state each
 * Result maps to. Each case is an InlineData row.
 */
using System.Linq;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Xunit;

namespace Continua.Tests.Server
{
    /// <summary>
    /// Rules of the builds module that need no server: a stage's artifact rules and the states a
    /// build and its stages take.
    /// </summary>
    public class BuildRuleTests
    {
        /// <summary>
        /// Each line of a stage's artifact rules, as the artifact manager reads them, summarised as
        /// "pattern|viewer|filter|destination|clean|preserve|errors"; an archive rule starts "zip:".
        /// </summary>
        [Theory]
        [InlineData(@"output\**\*.dll", @"output\**\*.dll||||False|False|")]
        [InlineData("NUnit | results/*.xml", "results/*.xml|nunit|||False|False|")]
        [InlineData("pdf | report.pdf", "report.pdf|pdf|||False|False|InvalidViewerType")]
        [InlineData(" | report.pdf", "report.pdf||||False|False|ViewerTypeNotSpecified")]
        [InlineData("out/app.zip:bin/** -> deploy", "zip:out/app.zip||bin/**|deploy|False|False|")]
        [InlineData("out/app.zip >> deploy/site", "zip:out/app.zip|||deploy/site|True|True|")]
        [InlineData("out/app.zip <- deploy", "zip:out/app.zip|||deploy|False|False|InvalidOperator")]
        [InlineData("out/app.tar:bin -> deploy", "zip:out/app.tar||bin|deploy|False|False|UnsupportedArchiveType")]
        [InlineData("out/app.zip:a:b -> deploy", "zip:out/app.zip||a|deploy|False|False|DoubleColonArchiveRule")]
        [InlineData("-> deploy", "zip:|||deploy|False|False|MissingArchive")]
        [InlineData("out/app.zip:bin", "zip:||||False|False|NoOperator")]
        [InlineData("a.zip -> b > c", "zip:||||False|False|TwoOperators")]
        public void ArtifactRulesAreReadLineByLine(string line, string expected)
        {
            // The rule line is surrounded by a comment line, an empty line and a whitespace-only
            // line. Parse must skip all three, because Assert.Single fails unless exactly one rule
            // comes back.
            var rule = Assert.Single(ArtifactRule.Parse("# artifacts\n\n" + line + "\n   \n"));

            // Booleans print as True or False and several errors are joined with commas, which
            // produces the row format of the expected strings.
            var summary = string.Join("|", (rule.IsArchive ? "zip:" : "") + rule.Pattern, rule.ViewerType, rule.ArchiveFilter, rule.ArchiveDestination,
                rule.ArchiveCleanTarget, rule.ArchivePreservePaths, string.Join(",", rule.ErrorMessages));
            // In the rows, "->" gives a destination with clean and preserve off, while ">>" turns
            // both on. A viewer name is lowercased, and an unknown one such as pdf is dropped with
            // InvalidViewerType. An archive rule with no operator or with two operators keeps no
            // pattern, while "<-" keeps the pattern and destination but records InvalidOperator.
            Assert.Equal(expected, summary);
            // IsValid must be true exactly when no error message was recorded.
            Assert.Equal(rule.ErrorMessages.Count == 0, rule.IsValid);
        }

        /// <summary>
        /// Setting a build's state sets the summary state the build lists read and whether it
        /// succeeded; a build waiting for promotion has succeeded so far.
        /// </summary>
        [Theory]
        [InlineData(BuildState.BuildInitialising, BuildSummaryState.Initial, false)]
        [InlineData(BuildState.BuildAwaitingSharedResources, BuildSummaryState.Queued, false)]
        [InlineData(BuildState.StageInitialising, BuildSummaryState.Running, false)]
        [InlineData(BuildState.BuildCompleting, BuildSummaryState.Running, false)]
        [InlineData(BuildState.StagePendingPromotion, BuildSummaryState.Finished, true)]
        [InlineData(BuildState.BuildCompleted, BuildSummaryState.Finished, true)]
        [InlineData(BuildState.BuildStoppedByUser, BuildSummaryState.Finished, false)]
        [InlineData(BuildState.BuildDiscarded, BuildSummaryState.Discarded, false)]
        public void ABuildStateSetsTheSummaryStateAndSuccess(BuildState state, BuildSummaryState summary, bool success)
        {
            // A bare build of a new configuration's Latest is enough here, since only in-memory
            // state is read.
            var build = new Build(new Configuration(new Core.Entities.Project("P", null), "C", null, null).Latest);
            // The build is first put in BuildCompleted, so each row checks moving on from a
            // successful finished build. For example, BuildStoppedByUser afterwards yields success
            // false.
            build.SetState(BuildState.BuildCompleted);

            build.SetState(state);

            // The three values are compared as one tuple, so a failing row shows all of them
            // together.
            Assert.Equal((state, summary, success), (build.State, build.SummaryState, build.BuildSuccess));
        }

        [Theory]
        [InlineData(Result.Success, BuildState.StageCompleted)]
        [InlineData(Result.StageSuccessStopRequestedByAction, BuildState.StageCompleted)]
        [InlineData(Result.BuildSuccessStopRequestedByAction, BuildState.StageCompleted)]
        [InlineData(Result.StopRequested, BuildState.StageStopped)]
        [InlineData(Result.Error, BuildState.StageError)]
        [InlineData(Result.Failure, BuildState.StageFailed)]
        [InlineData(Result.BuildFailureStopRequestedByAction, BuildState.StageFailed)]
        public void AStageEndsInTheStateOfItsResult(Result result, BuildState state)
        {
            // Success results count as StageCompleted, including the two stop requests made by an
            // action after success. A failure stop requested by an action counts as StageFailed.
            Assert.Equal(state, Build.GetBuildStateFromResult(result));
        }
    }
}
