using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Continua.Common.Expressions;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Membership;
using Continua.Common.Services.Faults;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.Membership;
using Continua.Modules.Builds;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.Logging;
using Continua.Shared;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using Xunit;
using Expression = Continua.Shared.Expressions.Expression;

namespace Continua.Tests.Server.Engine
{
    /// <summary>
    /// Builds queued through the build service and taken through the server module's build queue,
    /// stage queue, build controller and agent controller to the agents the agent registration
    /// service registered. No agent listens here, and there is no licence unless a test sets the
    /// count itself. Each test's agents take only its own configuration (an agent condition), so
    /// builds of other tests never reach them.
    /// </summary>
    [Collection("Server")]
    public partial class BuildEngineTests
    {
        private readonly ServerFixture _server;

        public BuildEngineTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Without a licence, the build waits at the licence check once its agent is reserved, and
        /// stopping it ends it as stopped.
        /// </summary>
        [Fact]
        public void AQueuedBuildWaitsForALicenceAndStopsAsStopped()
        {
            var (configurationId, configurationName, tool) = CreateConfiguration();
            RegisterAgent(configurationName, tool);

            var buildId = StartBuild(configurationId, configurationName);
            var waiting = WaitFor(buildId, b => b.State == BuildState.StageAwaitingLicence);
            Assert.Equal("Build delayed as concurrent build limit reached, with 0 running builds (licensed for up to 0 concurrent builds).", waiting.StatusMessage);

            using (var scope = AsUser(configurationName))
                scope.Resolve<IBuildService>().Stop(buildId);

            var stopped = WaitFor(buildId, b => b.State.IsTerminated());
            Assert.Equal(BuildState.BuildStoppedByUser, stopped.State);
            Assert.Equal(BuildState.StageStopped, Assert.Single(stopped.Stages).State);
        }

        /// <summary>
        /// An agent without the property the stage requires is refused with its reason; with a
        /// licence, the agent that has it is reserved, and as it does not answer, the stage is not
        /// started and waits for another agent.
        /// </summary>
        [Fact]
        public void WithALicenceTheMatchingAgentIsReservedAndOneThatDoesNotAnswerLeavesTheStageQueued()
        {
            var (configurationId, configurationName, tool) = CreateConfiguration();
            var refused = RegisterAgent(configurationName, "Other" + tool);
            SetLicences(1);
            try
            {
                var buildId = StartBuild(configurationId, configurationName);
                var noAgent = WaitFor(buildId, b => b.StatusMessage?.Contains(refused) == true);
                Assert.Equal(BuildState.StageAwaitingAgent, noAgent.State);
                Assert.Contains("No agents are currently available to execute the stage.", noAgent.StatusMessage);
                Assert.Contains($"<b>{refused}</b>: Requirement not met: The expression ['$Agent.{tool}.Tool$' exists] evaluated False.", noAgent.StatusMessage);

                var selected = RegisterAgent(configurationName, tool);
                var unreachable = WaitFor(buildId, b => b.StatusMessage?.Contains("Unable to communicate") == true);
                Assert.Equal(BuildState.StageAwaitingAgent, unreachable.State);
                Assert.StartsWith($"#HTML:Unable to communicate with selected agent '{selected}'. The agent did not answer at localhost:", unreachable.StatusMessage);
                Assert.EndsWith("Waiting for another agent...", unreachable.StatusMessage);
                Assert.Null(Assert.Single(unreachable.Stages).Started);

                using (var scope = AsUser(configurationName))
                    scope.Resolve<IBuildService>().Stop(buildId);
                Assert.Equal(BuildState.BuildStoppedByUser, WaitFor(buildId, b => b.State.IsTerminated()).State);
            }
            finally
            {
                SetLicences(0);
            }
        }

        /// <summary>
        /// An administrator authorises an agent: it is listed with the authorisation naming the user
        /// and is reserved for a build, which waits for a licence; comments on the build are added,
        /// updated and deleted, each read back as the build's page reads them.
        /// </summary>
        [Fact]
        public void AnAgentAUserAuthorisedTakesABuildThatUsersCommentOn()
        {
            var (configurationId, name, tool) = CreateConfiguration();
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
                session.Resolve<IAclManager>().CreateOrUpdateACLEntry(session.Database.Query<User>(false).Single(u => u.UserName == name), new LiteSecurable(Guid.Empty, SecurableType.Root),
                    new[] { new PermissionAssignment(AdministrationPermissionSet.Administrator, AssignmentType.Allow) }, null, false, true);
            var hostname = RegisterAgent(name, tool, name);
            using (var scope = AsUser(name))
            {
                var agent = scope.Resolve<IAgentRegistrationService>().GetRegisteredAgents().Single(a => a.Hostname == hostname);
                Assert.True(agent.Status.HasFlag(AgentStatus.Authorized));
                Assert.Equal(name, agent.Authorization.User.UserName);
                Assert.Contains(scope.Resolve<IAgentRegistrationService>().GetRegisteredAgentsWithStatus(new[] { AgentStatus.Authorized }), a => a.Hostname == hostname);
            }

            var buildId = StartBuild(configurationId, name);
            Assert.StartsWith("Build delayed as concurrent build limit reached", WaitFor(buildId, b => b.State == BuildState.StageAwaitingLicence).StatusMessage);
            T Call<T>(Func<IBuildService, T> call) { using (var scope = AsUser(name)) return call(scope.Resolve<IBuildService>()); }
            string Read() { using (var scope = AsUser(name)) return string.Join("|", scope.Resolve<IBuildUIService>().GetBuildSummaryById(buildId, new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.AllComments }).Comments.Select(c => c.Message + "/" + c.User.Name + "/" + c.LastEditedBy?.Name)); }

            var added = Call(s => s.AddBuildComment(buildId, " Looks good "));
            Assert.Equal((1, "Looks good/Ada Lovelace/"), (added.CommentCount, Read()));
            Assert.Equal("Ship it", Call(s => s.UpdateBuildComment(buildId, added.Hash, "Ship it")).Message);
            Assert.Equal("Ship it/Ada Lovelace/Ada Lovelace", Read());
            Assert.True(Call(s => s.DeleteBuildComment(buildId, added.Hash)));
            Assert.Equal("", Read());
            Call(s => s.Stop(buildId));
            Assert.Equal(BuildState.BuildStoppedByUser, WaitFor(buildId, b => b.State.IsTerminated()).State);
        }

        /// <summary>
        /// A user who may view the configuration but not its artifacts is given the build's list of
        /// artifacts, and refused an artifact's paths and size as its download is refused; the
        /// system is given them.
        /// </summary>
        [Fact]
        public void AnArtifactIsRefusedToAUserWithoutTheRightToViewArtifacts()
        {
            var (configurationId, name, tool) = CreateConfiguration();
            var (buildId, artifactId) = StoppedBuildWithArtifact(configurationId, name, tool);
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
                Assert.EndsWith("Output/app.zip", session.Resolve<IArtifactService>().GetArtifact(buildId, artifactId).UncFullPath);

            using (var scope = AsUser(name))
            {
                var service = scope.Resolve<IArtifactService>();
                Assert.Equal("app.zip", Assert.Single(service.GetArtifactsForBuild(buildId, Paging.Default).Items).FileName);
                Assert.Throws<FaultException<SecurityFault>>(() => service.GetArtifact(buildId, artifactId));
            }
        }

        /// <summary>
        /// A user who may view the artifacts of one configuration is given its build's artifact, but
        /// not another configuration's artifact asked for with that build's id.
        /// </summary>
        [Fact]
        public void AnArtifactIsGivenOnlyWithTheIdOfItsOwnBuild()
        {
            var (configurationId, name, tool) = CreateConfiguration();
            var (buildId, artifactId) = StoppedBuildWithArtifact(configurationId, name, tool);
            var other = CreateConfiguration();
            var (_, otherArtifactId) = StoppedBuildWithArtifact(other.Id, other.Name, other.Tool);
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
                session.Resolve<IAclManager>().CreateOrUpdateACLEntry(session.Database.Query<User>(false).Single(u => u.UserName == name), session.Database.Get<Configuration>(configurationId),
                    new[] { new PermissionAssignment(BuildsPermissionSet.ViewArtifacts, AssignmentType.Allow) }, null, false, true);

            using (var scope = AsUser(name))
            {
                var service = scope.Resolve<IArtifactService>();
                Assert.Equal("app.zip", service.GetArtifact(buildId, artifactId).FileName);
                Assert.ThrowsAny<FaultException>(() => service.GetArtifact(buildId, otherArtifactId));
            }
        }

        /// <summary>
        /// A server variable that refers to a masked one, read with expansion as the Load Variable
        /// action does: the build gets the real value, and the message shows only the mask.
        /// </summary>
        [Fact]
        public void AnExpandedServerVariableGivesItsValueAndShowsTheMaskedOne()
        {
            var configuration = new Configuration(new Project("Masked", new VariableNamespace("Application")), "Masked", null, null);
            configuration.VariableNamespace.Add("Token", "", "s3cret", ElementType.Text, maskValue: true);
            configuration.VariableNamespace.Add("Header", "", "Bearer %Token%", ElementType.Text);
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var result = session.Resolve<IBuildManager>().GetServerVariableValue(new Build(configuration.Latest), "Header", true);
                Assert.Equal(("Bearer s3cret", "Bearer **********"), (result.MaskedReturnValue.Value, result.MaskedReturnValue.MaskedValue));
                Assert.DoesNotContain(result.Messages, m => m.Text.Contains("s3cret"));
            }
        }

        /// <summary>
        /// A build event handler that expands an expression with a masked variable for a build is
        /// given its value and, to show, the masked one.
        /// </summary>
        [Fact]
        public void ABuildEventExpansionGivesTheValueAndShowsTheMaskedOne()
        {
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var configuration = session.Database.Get<Configuration>(CreateConfiguration().Id);
                configuration.VariableNamespace.Add("Token", "", "s3cret", ElementType.Text, maskValue: true);
                var build = new Build(configuration.Latest) { Version = "1" };
                build.Workspace = new Workspace(build);
                session.Database.Insert(build);
                session.Database.SaveChanges();
                var result = ((BuildEventBuildManager)session.Resolve<IBuildEventBuildManager>()).ExpandQueryExpressionForBuildWithMask(build.Id, "Bearer %Token%");
                Assert.Equal(("Bearer s3cret", "Bearer **********"), (result.Value, result.MaskedValue));
            }
        }

        /// <summary>
        /// A build event handler that sets a variable the build has not set yet sets the build's
        /// own variable and leaves the configuration's as it was.
        /// </summary>
        [Fact]
        public void ABuildEventSetsTheBuildVariableAndNotTheConfigurationOne()
        {
            var configurationId = CreateConfiguration().Id;
            int buildId;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var configuration = session.Database.Get<Configuration>(configurationId);
                configuration.VariableNamespace.Add("Version", "", "1", ElementType.Text);
                var build = new Build(configuration.Latest) { Version = "1" };
                session.Database.Insert(build);
                session.Database.SaveChanges();
                buildId = build.Id;
                Assert.True(session.Resolve<IBuildEventBuildManager>().SetBuildVariableValue(new StageRunner(), buildId, "Version", "2", out _));
                session.Database.SaveChanges();
            }
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
                Assert.Equal(("2", "1"), (session.Database.Get<Build>(buildId).Variables.Resolve("Version").Value,
                    session.Database.Get<Configuration>(configurationId).VariableNamespace.Resolve("Version").Value));
        }

        /// <summary>
        /// A build event that persists a new value of a build variable, set by the build or not yet,
        /// asking for the workspace's variables to be updated, saves the new value to the server
        /// variable and leaves it in the build's workspace.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void APersistedNewValueReachesTheServerAndTheWorkspaceVariables(bool setByTheBuild)
        {
            var (configurationId, name, tool) = CreateConfiguration();
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                session.Database.Get<Configuration>(configurationId).VariableNamespace.Add("Version", "", "1", ElementType.Text);
                session.Database.SaveChanges();
            }
            RegisterAgent(name, tool);
            var buildId = StartBuild(configurationId, name);
            WaitFor(buildId, b => b.State == BuildState.StageAwaitingLicence);

            try
            {
                using (var session = _server.SessionFactory.CreateSessionAsSystem())
                {
                    if (setByTheBuild)
                        session.Database.Get<Build>(buildId).Variables.SetValue("Version", "1");
                    session.Resolve<IBuildEventBuildManager>().PersistVariable(new StageRunner(), buildId, "Version", false, null, "2", SetVariableOperation.Replace, true, out _, out _);
                    Assert.Equal("2", session.Database.Get<Build>(buildId).Workspace.GetVariables().Resolve("Version").Value);
                }
                using (var session = _server.SessionFactory.CreateSessionAsSystem())
                    Assert.Equal("2", session.Database.Get<Configuration>(configurationId).VariableNamespace.Resolve("Version").Value);
            }
            finally
            {
                using (var scope = AsUser(name))
                    scope.Resolve<IBuildService>().Stop(buildId);
                WaitFor(buildId, b => b.State.IsTerminated());
            }
        }

        /// <summary>
        /// A log export that ran out of time is still shown as timed out once its task has ended,
        /// not as a complete log file.
        /// </summary>
        [Fact]
        public void ALogExportThatTimedOutIsNotReportedAsComplete()
        {
            var folder = "Ws" + Guid.NewGuid().ToString("N");
            var sessions = _server.Container.Resolve<ILogSessionManager>();
            Assert.True(sessions.StartLogExport(folder));
            var export = Task.Factory.StartNew(f => sessions.CompleteLogExport((string)f, LogFileStatus.GenerationTimedOut), folder);
            export.Wait();
            using (var scope = _server.Container.BeginLifetimeScope())
            {
                var service = scope.Resolve<IBuildLogService>();
                service.GetType().GetMethod("OnLogWriteComplete", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { export });
            }
            Assert.Equal(LogFileStatus.GenerationTimedOut, sessions.GetLogExportStatus(folder));
        }

        /// <summary>
        /// A poll of a finished build's log a minute after its action ran is given no execution
        /// again and learns that the build has finished.
        /// </summary>
        [Fact]
        public void ALogPollAfterTheLastChangeReportsTheBuildFinished()
        {
            var (buildId, item, _, _) = FinishedBuildWithLog();
            item.SetLastUpdatedString(DateTime.UtcNow.AddMinutes(1));
            var items = new LogItemsToUpdateDTO();
            items.Actions.Add(item);

            using (var scope = _server.Container.BeginLifetimeScope())
            {
                var updates = scope.Resolve<IBuildLogService>().GetUpdates(buildId, items, 25);
                Assert.Empty(updates.Executions);
                Assert.True(updates.BuildFinished);
            }
        }

        /// <summary>
        /// A poll with an action updated a minute after its child action ran, and that action's
        /// execution updated a minute before, gives the execution its child action.
        /// </summary>
        [Fact]
        public void ALogPollGivesAnExecutionTheActionsNewerThanItsOwnUpdate()
        {
            var (buildId, action, execution, childId) = FinishedBuildWithLog();
            action.SetLastUpdatedString(DateTime.UtcNow.AddMinutes(1));
            execution.SetLastUpdatedString(DateTime.UtcNow.AddMinutes(-1));
            var items = new LogItemsToUpdateDTO();
            items.Actions.Add(action);
            items.Executions.Add(execution);

            using (var scope = _server.Container.BeginLifetimeScope())
            {
                var child = Assert.Single(scope.Resolve<IBuildLogService>().GetUpdates(buildId, items, 25).Actions);
                Assert.Equal((childId, "execution"), (child.Id, child.ParentRowId));
            }
        }

        /// <summary>
        /// A finished build whose log holds an action with one execution, in which a child action
        /// ran once; the ids of the action's and the child's executions are given as log items.
        /// </summary>
        private (int BuildId, LogItemDTO Action, LogItemDTO Execution, Guid ChildActionId) FinishedBuildWithLog()
        {
            var configurationId = CreateConfiguration().Id;
            string folder;
            int buildId;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var build = new Build(session.Database.Get<Configuration>(configurationId).Latest) { Version = "1", State = BuildState.BuildCompleted };
                build.Workspace = new Workspace(build);
                session.Database.Insert(build);
                session.Database.SaveChanges();
                (buildId, folder) = (build.Id, build.Workspace.LocalLocation);
            }

            var sessions = _server.Container.Resolve<ILogSessionManager>();
            var writer = sessions.OpenSessionForWriting(folder);
            var stageId = Guid.NewGuid();
            LogAction action = new LogAction("Group", "Group"), child = new LogAction("Log", "Log");
            Execution execution = new Execution(), childExecution = new Execution();
            writer.BeginAction(stageId, null, action);
            execution.Begin(1);
            writer.BeginExecution(action, execution, null);
            writer.BeginAction(stageId, action, child);
            childExecution.Begin(1);
            writer.BeginExecution(child, childExecution, execution);
            childExecution.End(SteppingActionResult.Success);
            writer.EndExecution(childExecution);
            execution.End(SteppingActionResult.Success);
            writer.EndExecution(execution);
            sessions.CloseSession(writer);
            return (buildId, new LogItemDTO { StageId = stageId, ActionId = action.Id, RowId = "action" },
                new LogItemDTO { StageId = stageId, ActionId = action.Id, ExecutionId = execution.Id, RowId = "execution" }, child.Id);
        }

        /// <summary>
        /// A project and configuration with one stage that requires the tool's agent property, and
        /// a user who may start and stop its builds, named like the configuration.
        /// </summary>
        private (Guid Id, string Name, string Tool) CreateConfiguration()
        {
            var name = "Engine " + Guid.NewGuid().ToString("N");
            var tool = "EngineTool" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var application = new VariableNamespace("Application");
                var project = new Project(name, application) { Slug = name.Replace(' ', '-') };
                var configuration = new Configuration(project, name, null, null);
                var stage = new StageDefinition(project, configuration.Latest, "Build", 0);
                stage.AgentRequirements.Add(new Expression("$Agent." + tool + ".Tool$"));
                stage.UpdateAllRequirements();
                configuration.Latest.Stages.Add(stage);
                session.Database.Insert(application);
                session.Database.Insert(project);
                session.Database.Insert(configuration);
                var user = new User { UserName = name, FirstName = "Ada", LastName = "Lovelace", Email = "ada@localhost" };
                session.Database.Insert(user);
                session.Resolve<IAclManager>().CreateOrUpdateACLEntry(user, project, new[]
                {
                    new PermissionAssignment(BuildsPermissionSet.Start, AssignmentType.Allow),
                    new PermissionAssignment(BuildsPermissionSet.Stop, AssignmentType.Allow),
                    new PermissionAssignment(ConfigurationsPermissionSet.View, AssignmentType.Allow)
                }, null, false, false);
                session.Database.SaveChanges();
                return (configuration.Id, name, tool);
            }
        }

        /// <summary>
        /// Registers, authorises and reports the properties of an agent on a port nothing listens
        /// on, as an agent and the web do; it has the tool's property and the file transport, and
        /// takes only the given configuration. The web's calls are made as the user, if one is named.
        /// </summary>
        private string RegisterAgent(string configurationName, string tool, string userName = null)
        {
            var hostname = "engine-agent-" + Guid.NewGuid().ToString("N");
            var version = Continua.Shared.Constants.Constants.ProductVersion.ToString();
            using (var scope = userName == null ? _server.Container.BeginLifetimeScope() : AsUser(userName))
            {
                var service = scope.Resolve<IAgentRegistrationService>();
                var agentId = service.RegisterV3(hostname, FreePort(), version, false, null);
                service.Authorize(agentId);
                service.UpdateAgentConditions(agentId, new List<ExpressionDTO>
                {
                    new ExpressionDTO { Left = "$Configuration.Name$", Operator = Operator.Equals, Right = configurationName }
                }, true);

                var collectionId = Guid.NewGuid();
                service.SendCollectedPropertiesBatch(agentId, collectionId, new Dictionary<Guid, List<PropertyDTO>>
                {
                    [Guid.NewGuid()] = new List<PropertyDTO> { new PropertyDTO(tool, "Tool", "/usr/bin/tool", ElementType.Text, true) },
                    [Guid.NewGuid()] = new List<PropertyDTO> { new PropertyDTO("ServerFileTransport", "UNCAvailable", "True", ElementType.Text, true) }
                }, 1, 1);
                Assert.True(service.CompletePropertyCollection(agentId, collectionId, version).Success);
            }
            return hostname;
        }

        /// <summary>
        /// A build of the configuration, stopped while it waits for a licence, with an artifact.
        /// </summary>
        private (int BuildId, Guid ArtifactId) StoppedBuildWithArtifact(Guid configurationId, string name, string tool)
        {
            RegisterAgent(name, tool);
            var buildId = StartBuild(configurationId, name);
            WaitFor(buildId, b => b.State == BuildState.StageAwaitingLicence);
            using (var scope = AsUser(name))
                scope.Resolve<IBuildService>().Stop(buildId);
            WaitFor(buildId, b => b.State.IsTerminated());
            var artifact = new Artifact("app.zip", "Output", 42, "hash", "", new Dictionary<string, string>());
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                session.Database.Get<Build>(buildId).Artifacts.Add(artifact);
                session.Database.SaveChanges();
            }
            return (buildId, artifact.Id);
        }

        private int StartBuild(Guid configurationId, string userName)
        {
            using (var scope = AsUser(userName))
            {
                return scope.Resolve<IBuildService>().Start(configurationId, BuildPriority.Normal, BuildChangesetAssociationOptions.Latest,
                    false, false, false, null, null, null, "localhost").Id;
            }
        }

        /// <summary>
        /// The scope of a service call the web makes for the user.
        /// </summary>
        private ILifetimeScope AsUser(string userName)
        {
            return _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser(userName)).As<IWcfUser>());
        }

        /// <summary>
        /// Only a test sets the licence count: nothing in the server does.
        /// </summary>
        private void SetLicences(int count)
        {
            var type = typeof(BuildsServerModule).Assembly.GetType("Continua.Modules.Builds.IBuildController");
            type.GetProperty("TotalBuildLicences").SetValue(_server.Container.Resolve(type), count);
        }

        private Build WaitFor(int buildId, Func<Build, bool> condition)
        {
            var watch = Stopwatch.StartNew();
            Build build = null;
            while (watch.Elapsed < TimeSpan.FromSeconds(90))
            {
                using (var session = _server.SessionFactory.CreateSessionAsSystem())
                {
                    build = session.Database.Get<Build>(buildId);
                    if (build != null && condition(build))
                    {
                        build.Stages.Count.ToString();
                        return build;
                    }
                    if (build != null && build.State.IsTerminated())
                        break;
                }
                Thread.Sleep(250);
            }
            throw new Xunit.Sdk.XunitException($"Build {buildId} is {build?.State}: {build?.StatusMessage}");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(Dns.GetHostAddresses("localhost")[0], 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
