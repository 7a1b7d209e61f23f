/*
 * Drives configuration save, read, clone and disable through the IConfigurationService resolved
 * from system sessions on the server container. Each using block opens its own session, so what
 * one block writes is read back in a later block rather than from the same session's state. The
 * project helper commits with SaveChanges so later sessions can see the project. The test also
 * checks that a name differing only in case from an existing configuration is rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Projects;
using Continua.Stepping.Common;
using Xunit;

namespace Continua.Tests.Server.Configurations
{
    /// <summary>
    /// Configurations saved, read, copied and disabled through the ConfigurationService as the web
    /// calls it, on the server module's container.
    /// </summary>
    [Collection("Server")]
    public class ConfigurationTests
    {
        private readonly ServerFixture _server;

        public ConfigurationTests(ServerFixture server)
        {
            _server = server;
        }

        internal static Project NewProject(ServerFixture server)
        {
            using (var session = server.SessionFactory.CreateSessionAsSystem())
            {
                // A random name keeps projects apart, since the server fixture is shared by the
                // whole collection.
                var name = "P" + Guid.NewGuid().ToString("N").Substring(0, 10);
                var project = session.Resolve<IProjectManager>().Create(name, null, name.ToLower(), null, null, false, 0, new List<Shared.Variables.Variable>());
                // Committed here so sessions opened later can find the project.
                session.Database.SaveChanges();
                return project;
            }
        }

        /// <summary>
        /// Returns just the new configuration's id; the DTO sets only name, enabled flag and
        /// project.
        /// </summary>
        internal static Guid NewConfiguration(ISession session, Project project, string name) =>
            session.Resolve<IConfigurationService>().AddConfiguration(new ConfigurationDTO
                { Name = name, Enabled = true, Project = new SecurableEntityDTO { Id = project.Id } }).Id;

        [Fact]
        public void TwoStagesAreSavedAndReadBackWithTheirActionsThenCopiedAndTheCopyDisabled()
        {
            var project = NewProject(_server);
            Guid id;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                id = NewConfiguration(session, project, "Nightly");
                var actions = new FileCopyAction { Source = "src", Next = new MSBuildAction { ProjectFile = "a.sln" } };
                // Build carries a serialized two-action chain; Test has no actions and StageOrder
                // 1, so it sorts after Build.
                var stages = new[] { new StageDefinitionDTO("Build", null, ActionSerializer.Serialize(actions)), new StageDefinitionDTO("Test", null, null) { StageOrder = 1 } };
                // An empty string means the stages were saved without an error message.
                Assert.Equal(string.Empty, session.Resolve<IConfigurationService>().UpdateStagesForConfig(id, stages));
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var service = session.Resolve<IConfigurationService>();
                var read = service.GetConfigurationById(id, true);
                Assert.Equal(new[] { "Build", "Test" }, read.Stages.Select(s => s.Name));
                var loaded = ActionSerializer.Deserialize(read.Stages[0].Actions);
                // The chain comes back in order: the copy action first, then the MSBuild action as
                // its Next.
                Assert.Equal(("src", "a.sln"), (((FileCopyAction)loaded).Source, ((MSBuildAction)loaded.Next).ProjectFile));

                // The source is looked up by project slug and configuration name.
                var copy = service.CloneConfiguration(project.Slug, "Nightly", "Nightly copy", project.Id, null, false);
                service.DisableConfiguration(copy.Id);
                // "nightly" clashes with "Nightly", so the duplicate-name check ignores case.
                Assert.Contains("already exists", Assert.ThrowsAny<Exception>(() => NewConfiguration(session, project, "nightly")).Message);
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var configurations = session.Resolve<IConfigurationManager>().GetConfigurationsByProjectId(project.Id);
                // The clone keeps Nightly enabled and shows only the copy as disabled.
                Assert.Equal(new[] { ("Nightly", true), ("Nightly copy", false) }, configurations.Select(c => (c.Name, c.Enabled)));
                // The copy carries over both stages, and its Build stage still deserializes to a
                // FileCopyAction.
                Assert.Equal(new[] { "Build", "Test" }, configurations[1].Latest.Stages.OrderBy(s => s.StageOrder).Select(s => s.Name));
                Assert.IsType<FileCopyAction>(ActionSerializer.Deserialize(configurations[1].Latest.Stages.First(s => s.Name == "Build").Actions));
            }
        }
    }
}
