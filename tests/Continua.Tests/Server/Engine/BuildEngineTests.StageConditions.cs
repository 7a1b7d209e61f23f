/*
 * Checks how a build moves through stages that have skip, promote and gate conditions. The
 * conditions are added to a configuration's saved version, a build is started, and the test
 * asserts the stage states and messages the engine records. It then marks a stage completed
 * directly in the database and continues the build through the build controller, calling it by
 * reflection.
 */
using System.Linq;
using Autofac;
using Continua.Common.Expressions;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Common;
using Xunit;
using Expression = Continua.Shared.Expressions.Expression;

namespace Continua.Tests.Server.Engine
{
    public partial class BuildEngineTests
    {
        /// <summary>
        /// The first stage's skip condition is met, so the build goes on to the second; that one is
        /// promoted automatically but its promote condition is not met, so it waits for promotion.
        /// Once it has succeeded, its unmet gate fails the build when the controller continues it.
        /// </summary>
        [Fact]
        public void StageSkipPromoteAndGateConditionsDecideHowTheBuildGoesOn()
        {
            // The tool is ignored because this test registers no agent.
            var (configurationId, configurationName, _) = CreateConfiguration();
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // The latest version holds the single stage "Build" that CreateConfiguration
                // added.
                var version = session.Database.Get<Configuration>(configurationId).Latest;
                // For this stage $Stage.Name$ is "Build", so the skip condition holds and the
                // stage ends up StageNotRun.
                version.Stages.Single().SkipConditions.Add(new Expression("$Stage.Name$", Operator.Equals, "Build"));
                // Order 1 puts Test after Build (order 0), and Deploy follows at order 2.
                var test = new StageDefinition(version.Configuration.Project, version, "Test", 1);
                // For Test, $Stage.Name$ is "Test", so both this promote condition and the gate
                // below evaluate to false.
                test.PromoteConditions.Add(new Expression("$Stage.Name$", Operator.Equals, "Release"));
                test.GateConditions.Add(new Expression("$Stage.Name$", Operator.Equals, "Release"));
                version.Stages.Add(test);
                version.Stages.Add(new StageDefinition(version.Configuration.Project, version, "Deploy", 2));
                // Saved before StartBuild, which reads the configuration in another scope.
                session.Database.SaveChanges();
            }

            var buildId = StartBuild(configurationId, configurationName);
            var waiting = WaitFor(buildId, b => b.State == BuildState.StagePendingPromotion);
            // Sorting by name fixes the order as Build, Deploy, Test; Deploy is never reached, so
            // it stays StageNotRun.
            Assert.Equal("Build:StageNotRun Deploy:StageNotRun Test:StagePendingPromotion", string.Join(" ", waiting.Stages.OrderBy(s => s.Name).Select(s => s.Name + ":" + s.State)));
            Assert.Equal("Stage 'Test' is waiting to be promoted as the following promote conditions were not met:\r\n"
                         + "The expression ['$Stage.Name$' equals 'Release'] evaluated to False. 'Test' does not equal 'Release'.", waiting.StatusMessage);
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // The skip message is no longer the build's status message, so the test looks for
                // it among the build's stored statuses.
                Assert.Contains("Stage 'Build' skipped as the following skip conditions were met:\r\n"
                                + "The expression ['$Stage.Name$' equals 'Build'] evaluated to True. 'Build' equals 'Build'.",
                    session.Database.Query<BuildStatus>(false).Where(s => s.BuildId == buildId).Select(s => s.Message).ToList());
                // Test is marked completed without any agent running it, so continuing the build
                // goes straight to its gate check.
                session.Database.Get<Build>(buildId).Stages.Single(s => s.Name == "Test").State = BuildState.StageCompleted;
                session.Database.SaveChanges();
            }

            // The controller interface is looked up by name, and ContinueBuild is invoked on the
            // registered instance with the build id.
            var controller = typeof(BuildsServerModule).Assembly.GetType("Continua.Modules.Builds.IBuildController");
            controller.GetMethod("ContinueBuild").Invoke(_server.Container.Resolve(controller), new object[] { buildId });
            // Waits for any terminated state and then checks which one it is: the unmet gate fails
            // the whole build even though Test completed.
            var failed = WaitFor(buildId, b => b.State.IsTerminated());
            Assert.Equal(BuildState.BuildFailed, failed.State);
            Assert.Equal("Build failed as stage 'Test' did not meet the following gate conditions:\r\n"
                         + "The expression ['$Stage.Name$' equals 'Release'] evaluated to False. 'Test' does not equal 'Release'.", failed.StatusMessage);
        }
    }
}
