/*
 * Drives a full round of server work against a local Git repository, then searches the server log
 * for session errors. The test shares the other part of the class's repository helpers and its
 * Wait polling. Every unit of work runs in its own session or lifetime scope: each commit is
 * polled and its triggered build awaited, and between the fourth and fifth commits come a manual
 * build, an agent registration and an expiration run. A periodic trigger's build and an export
 * followed by an import come after that, and each is awaited before the next step. Only the part
 * of the log written after the test starts is checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Continua.Common.Expressions;
using Continua.Common.Membership;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.Membership;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories;
using Continua.Plugins.DTO;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Tests.PlugIns;
using Xunit;

namespace Continua.Tests.Server.Configurations
{
    public partial class RepositoryMonitorTests
    {
        /// <summary>
        /// The server's background work and later calls after new commits, with its singletons
        /// running: each commit polled queues a build through the repository trigger; between
        /// them a manual start, an agent's registration with its properties and a cleanup run;
        /// then a Periodic trigger queues its build and an import completes. Each unit of work
        /// runs in its own session, so the server's log holds no session error.
        /// </summary>
        [Fact]
        public void AfterNewCommitsTheServersWorkAndLaterCallsLeaveNoSessionErrorInTheLog()
        {
            // The log length at the start marks where this test's output begins. The checks at the
            // end read only the text after it.
            var logStart = _server.ReadLog().Length;
            var source = Path.Combine(_root, "source");
            Directory.CreateDirectory(source);
            // The source repository starts on a master branch with commits c1 and c2, before the
            // server ever sees it.
            RepositoryPlugInTests.Git(source, "init -q -b master");
            RepositoryPlugInTests.Git(source, "config user.name Ada");
            RepositoryPlugInTests.Git(source, "config user.email ada@localhost");
            RepositoryPlugInTests.Edit(source, "a.txt", "1", "c1");
            RepositoryPlugInTests.Edit(source, "a.txt", "2", "c2");
            // A fresh administrator name for each run. The scopes opened by AsUser act as this
            // user.
            var admin = "admin" + Guid.NewGuid().ToString("N");
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var user = new User { UserName = admin, FirstName = "Ada", LastName = "Lovelace", Email = "ada@localhost" };
                session.Database.Insert(user);
                // Guid.Empty together with SecurableType.Root grants Administrator at the root, so
                // it covers every project.
                session.Resolve<IAclManager>().CreateOrUpdateACLEntry(user, new LiteSecurable(Guid.Empty, SecurableType.Root),
                    new[] { new PermissionAssignment(AdministrationPermissionSet.Administrator, AssignmentType.Allow) }, null, false, true);
            }
            var project = ConfigurationTests.NewProject(_server);
            var repositoryId = AddRepository(project, "file://" + source);
            Guid configurationId;
            using (var scope = AsUser(admin))
            {
                var configurations = scope.Resolve<IConfigurationService>();
                // The configuration is created in the scope's own ISession, the same unit of work
                // the configuration service uses.
                configurationId = ConfigurationTests.NewConfiguration(scope.Resolve<ISession>(), project, "OnCommit");
                // Two stages, Build and then Test (StageOrder 1), so each triggered build has
                // stages to queue.
                configurations.UpdateStagesForConfig(configurationId, new[] { new StageDefinitionDTO("Build", null, null), new StageDefinitionDTO("Test", null, null) { StageOrder = 1 } });
                configurations.AssignRepositoriesToConfig(configurationId, new[] { new EntityDTO(repositoryId) });
                // A QuietPeriod of "0" lets the trigger queue a build as soon as a poll records
                // the commit.
                var trigger = new PlugInDTO("Repository", new List<PlugInPropertyDTO> { new PlugInPropertyDTO("RepositoryId", repositoryId.ToString()), new PlugInPropertyDTO("QuietPeriod", "0") });
                configurations.SaveTrigger(project.Id, "OnCommit", new TriggerDTO("On commit", null, trigger) { Enabled = true });
            }
            // Waits until c2 is recorded and LastChangeSetID has reached the NormalLoad status.
            // The commits made after that count as new changesets.
            WaitForChangesets(repositoryId, c => c.Contains("c2") && LastChangeSetId(repositoryId) == (int)GitInitialChangesetLoadStatus.NormalLoad);

            // Commits c3, c4 and c5 in turn. Each is followed by an immediate poll and a wait for
            // the build that the "On commit" trigger queues for that very comment.
            for (var i = 3; i <= 5; i++)
            {
                var comment = "c" + i;
                RepositoryPlugInTests.Edit(source, "a.txt", comment, comment);
                using (var scope = AsUser(admin))
                    scope.Resolve<IRepositoryService>().PollRepository(repositoryId);
                Assert.True(WaitForBuild(configurationId, b => b.StartedByTrigger?.Name == "On commit" && b.Changesets.Any(c => c.Changeset.Comment == comment)), "no build queued for " + comment);
                // The extra calls below run only after c4, so they fall between two
                // commit-triggered builds.
                if (i != 4)
                    continue;
                using (var scope = AsUser(admin))
                {
                    // A manual start alongside the builds the trigger queues.
                    scope.Resolve<IBuildService>().Start(configurationId, BuildPriority.Normal, BuildChangesetAssociationOptions.Latest, false, false, false, null, null, null, "localhost");
                    var agents = scope.Resolve<IAgentRegistrationService>();
                    // The same product version string is used to register the agent and to
                    // complete its property collection.
                    var version = Continua.Shared.Constants.Constants.ProductVersion.ToString();
                    var agentId = agents.RegisterV3("sessions-agent-" + Guid.NewGuid().ToString("N"), 1, version, false, null);
                    var collectionId = Guid.NewGuid();
                    // One batch holding one collector entry with a single text property. The
                    // collection id ties this batch to the completion call below.
                    agents.SendCollectedPropertiesBatch(agentId, collectionId, new Dictionary<Guid, List<PropertyDTO>>
                        { [Guid.NewGuid()] = new List<PropertyDTO> { new PropertyDTO("Tool", "Path", "/usr/bin/tool", ElementType.Text, true) } }, 1, 1);
                    Assert.True(agents.CompletePropertyCollection(agentId, collectionId, version).Success);
                    // The agent has to show up in the server agent manager's cache once collection
                    // completes.
                    Assert.Contains(scope.Resolve<IServerAgentManager>().GetCachedAgents(), a => a.Id == agentId);
                    // Runs the build expiration policies for this project only.
                    scope.Resolve<IBuildExpirationPolicyManager>().ExecutePolicies(true, false, project.Id);
                }
            }

            using (var scope = AsUser(admin))
            {
                // An hourly Periodic trigger with StartTrigger "OnSave" is saved on the same
                // configuration. The wait below expects a build from it soon after the save, not
                // an hour later.
                var periodic = new PlugInDTO("Periodic", new List<PlugInPropertyDTO> { new PlugInPropertyDTO("Interval", "01:00:00"), new PlugInPropertyDTO("StartTrigger", "OnSave") });
                scope.Resolve<IConfigurationService>().SaveTrigger(project.Id, "OnCommit", new TriggerDTO("Hourly", null, periodic) { Enabled = true });
            }
            Assert.True(WaitForBuild(configurationId, b => b.StartedByTrigger?.Name == "Hourly"), "the periodic trigger queued no build");

            using (var scope = AsUser(admin))
            {
                var service = scope.Resolve<IImportExportService>();
                // The current user's id is the key under which the export and the import track
                // their status and content.
                var userId = scope.Resolve<ISession>().CurrentUser.Id;
                // A second configuration, "Plain", with no stages or triggers. It is the only
                // configuration exported.
                var plainId = ConfigurationTests.NewConfiguration(scope.Resolve<ISession>(), project, "Plain");
                service.StartExport(new ExportSelectionDTO { ProjectId = project.Id, IncludeProjectDetails = true, ConfigurationIds = new List<Guid> { plainId }, FileName = "p" }, userId);
                Assert.True(Wait(() => service.GetExportStatusMessages(userId, null).Any(m => m.Status == ExportStatus.Complete)));
                var details = service.ParseImportedFile(service.GetExportContent(userId), userId);
                // The parsed file is imported into a new project. Its name and slug are "i" plus
                // 10 hex digits, so repeated runs do not collide.
                details.ProjectImportSelection = ProjectImportOption.ImportToNew;
                details.NewProjectName = details.NewProjectSlug = "i" + Guid.NewGuid().ToString("N").Substring(0, 10);
                var selections = new ImportSelectionDTO { ProjectDetails = details };
                // The configuration details are filled in from the selection before the single
                // entry is marked as chosen.
                selections.Configurations = service.GetImportedConfigurationDetails(selections, userId);
                selections.Configurations.Single().Selected = true;
                service.StartImport(selections, userId);
                Assert.True(Wait(() => service.GetImportStatusMessages(userId, null).Any(m => m.Status == ImportStatus.Complete)), "the import did not complete");
            }

            // These strings are the session and connection errors searched for. Only output
            // written after the test began is checked.
            var log = _server.ReadLog().Substring(logStart);
            Assert.DoesNotContain("HibernateException", log);
            Assert.DoesNotContain("A command is already in progress", log);
            Assert.DoesNotContain("Connection is busy", log);
        }

        /// <summary>
        /// A child lifetime scope whose IWcfUser is the given user name. The caller disposes it.
        /// </summary>
        private ILifetimeScope AsUser(string userName) =>
            _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser(userName)).As<IWcfUser>());

        /// <summary>
        /// Each poll opens a new system session. The builds are loaded with ToList before the
        /// predicate runs, so it works on loaded objects and may use null-conditional access.
        /// </summary>
        private bool WaitForBuild(Guid configurationId, Func<Build, bool> found) => Wait(() =>
        {
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
                return session.Database.Query<Build>().Where(b => b.Configuration.Id == configurationId).ToList().Any(found);
        });
    }
}
