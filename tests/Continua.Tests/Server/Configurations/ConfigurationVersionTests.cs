/*
 * Checks that saved changes to a configuration's stages and build event handlers become new
 * configuration versions, and that every later reader gets the latest of those versions. Each test
 * first writes in short system sessions, each disposed before the next opens, and only then reads
 * in a fresh session. The first test has three readers: the configuration manager, a JSON export,
 * and a build started as a newly granted user. It waits for the export and for the build's stages
 * by polling rather than by fixed delays.
 */
using System;
using System.Linq;
using System.Threading;
using Autofac;
using Continua.Common.Membership;
using Continua.Core.Entities;
using Continua.Membership;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Projects;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Xunit;

namespace Continua.Tests.Server.Configurations
{
    /// <summary>
    /// A stage and a build event handler saved through the configuration service each make a new
    /// configuration version; a later session, the export (which reads in its own system session)
    /// and a build started then all take the last one saved.
    /// </summary>
    [Collection("Server")]
    public class ConfigurationVersionTests
    {
        private readonly ServerFixture _server;

        public ConfigurationVersionTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Each block below is its own session, so every read sees only what earlier sessions
        /// saved.
        /// </summary>
        [Fact]
        public void ANewSessionTheExportAndABuildTakeTheLastSavedVersion()
        {
            var project = ConfigurationTests.NewProject(_server);
            Guid id;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // The first session makes the configuration with a single enabled "Build" stage.
                id = ConfigurationTests.NewConfiguration(session, project, "Versions");
                session.Resolve<IConfigurationService>().UpdateStagesForConfig(id, new[] { new StageDefinitionDTO("Build", null, null) { Enabled = true } });
            }
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var service = session.Resolve<IConfigurationService>();
                // The second session replaces the stage list with Build plus Deploy, ordered 0 and
                // 1, and then saves a handler by project id and configuration name.
                service.UpdateStagesForConfig(id, new[] { new StageDefinitionDTO("Build", null, null) { Enabled = true }, new StageDefinitionDTO("Deploy", null, null) { Enabled = true, StageOrder = 1 } });
                var plugIn = new PlugInDTO("Tag Repository Changeset", new[] { new PlugInPropertyDTO("RepositoryId", Guid.NewGuid().ToString()), new PlugInPropertyDTO("BuildEvent", "1"), new PlugInPropertyDTO("TagName", "v") });
                service.SaveBuildEventHandler(project.Id, "Versions", new BuildEventHandlerDTO("Tag", null, plugIn) { Enabled = true });
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // GetConfigurations(true) is read in a third session, so Latest has to come from
                // what was stored and not from a cached object. The test expects version 4 after
                // the configuration is created and three saves follow.
                var latest = session.Resolve<IConfigurationManager>().GetConfigurations(true).Single(c => c.Id == id).Latest;
                // Sorting by StageOrder fixes the text to "Build Deploy" whatever order the stages
                // load in.
                Assert.Equal((4, "Build Deploy", "Tag"), (latest.Version, string.Join(" ", latest.Stages.OrderBy(s => s.StageOrder).Select(s => s.Name)), latest.BuildEventHandlers.Single().Name));

                var export = session.Resolve<IImportExportService>();
                var exporter = Guid.NewGuid();
                export.StartExport(new ExportSelectionDTO { ProjectId = project.Id, ConfigurationIds = { id }, FileName = "versions", ExportFormat = ExportFormat.Json }, exporter);
                // Polls for at most 200 × 50 ms, about 10 seconds, and stops early on Complete or
                // on Failed. Neither status is asserted here, so a failed or unfinished export
                // shows up as missing text in the asserts below.
                for (var i = 0; i < 200 && !export.GetExportStatusMessages(exporter, null).Any(m => m.Status == ExportStatus.Complete || m.Status == ExportStatus.Failed); i++)
                    Thread.Sleep(50);
                var content = export.GetExportContent(exporter);
                // The exported JSON writes a space after each colon, and these expected strings
                // depend on that.
                Assert.Contains("\"Name\": \"Tag\"", content);
                Assert.Contains("\"Name\": \"Deploy\"", content);

                // The user name is built from the configuration id, so each run gets a new user.
                // The scope further down resolves the same user by that name.
                var user = new User { UserName = "U" + id.ToString("N"), FirstName = "Ada", LastName = "Lovelace", Email = "ada@localhost" };
                session.Database.Insert(user);
                // The user is given Start, Stop and View on this project only, which is enough to
                // start a build of the configuration.
                session.Resolve<IAclManager>().CreateOrUpdateACLEntry(user, session.Database.Get<Project>(project.Id), new[] { BuildsPermissionSet.Start, BuildsPermissionSet.Stop, ConfigurationsPermissionSet.View }
                    .Select(p => new PermissionAssignment(p, AssignmentType.Allow)).ToArray(), null, false, false);
                // The user and its ACL entry are saved here, before the session ends, so the build
                // service's own session can find them.
                session.Database.SaveChanges();
            }
            // Registering an IWcfUser in a child scope makes the services resolved from it act as
            // that user.
            using (var scope = _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser("U" + id.ToString("N"))).As<IWcfUser>()))
            {
                var builds = scope.Resolve<IBuildService>();
                var buildId = builds.Start(id, BuildPriority.Normal, BuildChangesetAssociationOptions.Latest, false, false, false, null, null, null, "localhost").Id;
                string stages = null;
                // Each try opens a new system session and sleeps 50 ms after it, for at most 200
                // tries. The loop ends once the build has any stages, each written as
                // name@version.
                for (var i = 0; i < 200 && string.IsNullOrEmpty(stages); i++, Thread.Sleep(50))
                    using (var read = _server.SessionFactory.CreateSessionAsSystem())
                        stages = string.Join(" ", read.Database.Get<Build>(buildId).Stages.OrderBy(s => s.StageDefinition.StageOrder).Select(s => s.Name + "@" + s.StageDefinition.ConfigurationVersion.Version));
                // The build is stopped before the assertion so it does not keep running if the
                // assertion fails.
                builds.Stop(buildId);
                // Both stages must carry version 4, the same version the manager reported as
                // latest.
                Assert.Equal("Build@4 Deploy@4", stages);
            }
        }

        /// <summary>
        /// A stage's description stays in the version that the next saved change makes.
        /// </summary>
        [Fact]
        public void AStageKeepsItsDescriptionInTheNextVersion()
        {
            var project = ConfigurationTests.NewProject(_server);
            Guid id;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // The stage is saved with a description in the first session.
                id = ConfigurationTests.NewConfiguration(session, project, "Described");
                session.Resolve<IConfigurationService>().UpdateStagesForConfig(id, new[] { new StageDefinitionDTO("Build", "Compiles the code", null) { Enabled = true } });
            }
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var plugIn = new PlugInDTO("Tag Repository Changeset", new[] { new PlugInPropertyDTO("RepositoryId", Guid.NewGuid().ToString()), new PlugInPropertyDTO("BuildEvent", "1"), new PlugInPropertyDTO("TagName", "v") });
                // Only a build event handler is saved here, and the stage list is left untouched,
                // so the new version must copy the stage from the version before it.
                session.Resolve<IConfigurationService>().SaveBuildEventHandler(project.Id, "Described", new BuildEventHandlerDTO("Tag", null, plugIn) { Enabled = true });
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var latest = session.Resolve<IConfigurationManager>().GetConfigurations(true).Single(c => c.Id == id).Latest;
                Assert.Equal(("Tag", "Compiles the code"), (latest.BuildEventHandlers.Single().Name, latest.Stages.Single().Description));
            }
        }
    }
}
