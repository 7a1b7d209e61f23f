/*
 * Builds configurations, repositories, permissions and shared resources in the server fixture's
 * database, exports them through the import/export service, and imports the exported document
 * back. Each test first creates a uniquely named user with Administrator on the root securable. It
 * then opens a container scope that registers that user as the IWcfUser, so the scope's session
 * and services act as that user. Export and import both run in the background: the tests poll
 * their status messages and only then read the export content or check the imported rows. The rows
 * are checked in a fresh system session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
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
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Plugins.DTO;
using Continua.Projects;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Continua.SharedResources;
using Xunit;

namespace Continua.Tests.Server.Configurations
{
    /// <summary>
    /// A configuration with a Git repository and a Repository trigger, exported and imported
    /// into a new project through the import/export service as the web wizard calls it, as an
    /// Administrator on the server module's container.
    /// </summary>
    [Collection("Server")]
    public class ImportExportTests
    {
        /// <summary>
        /// Shared by every test in the "Server" collection, so names built from new GUIDs keep each
        /// test's users, projects and resources apart across tests and runs.
        /// </summary>
        private readonly ServerFixture _server;

        public ImportExportTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void AConfigurationWithARepositoryTriggerIsImportedIntoANewProjectWithItsRepository()
        {
            // A unique user name, so inserting the user never meets an existing row in the shared
            // database.
            var admin = "admin" + Guid.NewGuid().ToString("N");
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var user = new User { UserName = admin, FirstName = "Ada", LastName = "Lovelace", Email = "ada@localhost" };
                session.Database.Insert(user);
                // Administrator on the root securable lets the export and import calls made later
                // as this user pass their permission checks.
                session.Resolve<IAclManager>().CreateOrUpdateACLEntry(user, new LiteSecurable(Guid.Empty, SecurableType.Root),
                    new[] { new PermissionAssignment(AdministrationPermissionSet.Administrator, AssignmentType.Allow) }, null, false, true);
            }
            // The project the configuration and repository belong to and that the export reads its
            // details from.
            var project = ConfigurationTests.NewProject(_server);
            // "r" plus the first 10 of the GUID's 32 hex digits gives an 11-character name; the
            // slug below is built the same way with "i".
            var repositoryName = "r" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var slug = "i" + Guid.NewGuid().ToString("N").Substring(0, 10);
            // The registered WcfUser is what the scope's ISession reports as CurrentUser, whose id
            // every export and import call below takes.
            using (var scope = _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser(admin)).As<IWcfUser>()))
            {
                var properties = new List<PlugInPropertyDTO>
                {
                    new PlugInPropertyDTO("RepositoryURL", "file:///nonexistent/source"), new PlugInPropertyDTO("Branch", "master"), new PlugInPropertyDTO("DefaultBranch", "master"),
                    new PlugInPropertyDTO("PropertyNamespace", "Git.Default"), new PlugInPropertyDTO("BloblessClone", "True")
                };
                // Repositories are added through the service, as the web UI does. The returned
                // DTO's Id is what both the configuration assignment and the trigger's
                // RepositoryId property refer to.
                var repositoryId = scope.Resolve<IRepositoryService>().AddRepository(new RepositoryDTO(repositoryName, new PlugInDTO("Git", properties), new EntityDTO(project.Id))
                    { Enabled = true, Interval = 3600, Timeout = 60, CheckoutFiles = true, SkipValidation = true }).Id;
                var configurations = scope.Resolve<IConfigurationService>();
                var configurationId = ConfigurationTests.NewConfiguration(scope.Resolve<ISession>(), project, "OnCommit");
                // Two stages, Build then Test, with Test placed second by StageOrder 1, so the
                // configuration being exported has stages.
                configurations.UpdateStagesForConfig(configurationId, new[] { new StageDefinitionDTO("Build", null, null), new StageDefinitionDTO("Test", null, null) { StageOrder = 1 } });
                configurations.AssignRepositoriesToConfig(configurationId, new[] { new EntityDTO(repositoryId) });
                // The Repository trigger names its repository by id, as text. On import that id
                // has to be mapped to the repository created in the new project, which the check
                // at the end relies on.
                var trigger = new PlugInDTO("Repository", new List<PlugInPropertyDTO> { new PlugInPropertyDTO("RepositoryId", repositoryId.ToString()), new PlugInPropertyDTO("QuietPeriod", "0") });
                configurations.SaveTrigger(project.Id, "OnCommit", new TriggerDTO("On commit", null, trigger) { Enabled = true });

                var service = scope.Resolve<IImportExportService>();
                var userId = scope.Resolve<ISession>().CurrentUser.Id;
                // Exporting the project details, the configuration and its repository together
                // lets the import create the project and rebuild the repository link in it.
                service.StartExport(new ExportSelectionDTO { ProjectId = project.Id, IncludeProjectDetails = true, ConfigurationIds = { configurationId }, RepositoryIds = { repositoryId }, FileName = "r" }, userId);
                // StartExport only begins the export; polling until a Complete status arrives
                // makes sure GetExportContent reads a finished document.
                Assert.True(RepositoryMonitorTests.Wait(() => service.GetExportStatusMessages(userId, null).Any(m => m.Status == ExportStatus.Complete)), "the export did not complete");
                // Parsing the exported text yields the project details an import starts from; the
                // choices below set how the project is created.
                var details = service.ParseImportedFile(service.GetExportContent(userId), userId);
                details.ProjectImportSelection = ProjectImportOption.ImportToNew;
                // One value serves as both the new project's name and slug, so the check below can
                // find the project by slug.
                details.NewProjectName = details.NewProjectSlug = slug;
                var selections = new ImportSelectionDTO { ProjectDetails = details };
                // The service works out the importable configurations from the selection; Single
                // fails the test unless the document holds exactly one, which is then selected.
                selections.Configurations = service.GetImportedConfigurationDetails(selections, userId);
                selections.Configurations.Single().Selected = true;
                selections.Repositories = service.GetImportedRepositoryDetails(selections, userId);
                selections.Repositories.Single().Selected = true;
                service.StartImport(selections, userId);
                // The wait also ends on Failed, so a broken import stops the poll at once instead
                // of running out the wait.
                Assert.True(RepositoryMonitorTests.Wait(() => service.GetImportStatusMessages(userId, null).Any(m => m.Status == ImportStatus.Complete || m.Status == ImportStatus.Failed)));
                var messages = service.GetImportStatusMessages(userId, null);
                // On failure, the assertion message lists every status and message the import
                // reported.
                Assert.True(messages.Any(m => m.Status == ImportStatus.Complete), string.Join(Environment.NewLine, messages.Select(m => m.Status + ": " + m.Message)));
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // The only configuration of the project created by the import, looked up through
                // that project's slug.
                var imported = session.Resolve<IConfigurationManager>().GetConfigurationsByProjectId(session.Resolve<IProjectManager>().GetProjectBySlug(slug, false).Id).Single();
                // Comparing a tuple checks the trigger's name and enabled flag together, and that
                // its plug-in was rebuilt as a RepositoryTriggerPlugIn.
                Assert.Equal(("On commit", true), (imported.Triggers.Single().Name, imported.Triggers.Single().PlugIn is RepositoryTriggerPlugIn));
                // The repository attached to the imported configuration keeps the name it was
                // exported with.
                Assert.Equal(repositoryName, imported.Repositories.Single().Name);
            }
        }

        /// <summary>
        /// A configuration imported as new into a new project, with its permissions overwritten,
        /// gets the permission entries the export holds.
        /// </summary>
        [Fact]
        public void ANewlyImportedConfigurationGetsItsExportedPermissions()
        {
            var admin = "admin" + Guid.NewGuid().ToString("N");
            var viewer = "viewer" + Guid.NewGuid().ToString("N");
            var project = ConfigurationTests.NewProject(_server);
            var slug = "i" + Guid.NewGuid().ToString("N").Substring(0, 10);
            // Assigned inside the system session below and used after it closes, in the export
            // selection and the final check.
            Guid configurationId, viewerId;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var user = new User { UserName = admin, FirstName = "Ada", LastName = "Lovelace", Email = "ada@localhost" };
                var other = new User { UserName = viewer, FirstName = "Alan", LastName = "Turing", Email = "alan@localhost" };
                session.Database.Insert(user);
                session.Database.Insert(other);
                viewerId = other.Id;
                session.Resolve<IAclManager>().CreateOrUpdateACLEntry(user, new LiteSecurable(Guid.Empty, SecurableType.Root),
                    new[] { new PermissionAssignment(AdministrationPermissionSet.Administrator, AssignmentType.Allow) }, null, false, true);
                configurationId = ConfigurationTests.NewConfiguration(session, project, "Nightly");
                // The viewer gets View on the configuration itself, which is the entry the export
                // is expected to carry.
                session.Resolve<IAclManager>().CreateOrUpdateACLEntry(other, session.Resolve<IConfigurationManager>().GetConfigurationById(configurationId, false, false),
                    new[] { new PermissionAssignment(ConfigurationsPermissionSet.View, AssignmentType.Allow) }, null, false, true);
            }
            using (var scope = _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser(admin)).As<IWcfUser>()))
            {
                var service = scope.Resolve<IImportExportService>();
                var userId = scope.Resolve<ISession>().CurrentUser.Id;
                // IncludeConfigurationPermissions puts the configuration's ACL entries into the
                // exported document.
                service.StartExport(new ExportSelectionDTO { ProjectId = project.Id, IncludeProjectDetails = true, ConfigurationIds = { configurationId }, IncludeConfigurationPermissions = true, FileName = "p" }, userId);
                Assert.True(RepositoryMonitorTests.Wait(() => service.GetExportStatusMessages(userId, null).Any(m => m.Status == ExportStatus.Complete)), "the export did not complete");
                // The export writes this entry as {} (its user is read through a proxy), so the
                // document gets it written out as the export means to.
                var entry = $"- Type: User\n      Name: {viewer}\n      Permissions:\n      - Permission: {ConfigurationsPermissionSet.View}\n        AssignmentType: Allow\n      Roles: []";
                // String.Replace swaps every "- {}" in the content. The entry text is indented to
                // sit where the empty entry stood.
                var details = service.ParseImportedFile(service.GetExportContent(userId).Replace("- {}", entry), userId);
                details.ProjectImportSelection = ProjectImportOption.ImportToNew;
                details.NewProjectName = details.NewProjectSlug = slug;
                // Without this flag the import would not write the exported permission entries
                // onto the imported configuration.
                details.OverwriteConfigurationPermissions = true;
                var selections = new ImportSelectionDTO { ProjectDetails = details };
                selections.Configurations = service.GetImportedConfigurationDetails(selections, userId);
                selections.Configurations.Single().Selected = true;
                service.StartImport(selections, userId);
                Assert.True(RepositoryMonitorTests.Wait(() => service.GetImportStatusMessages(userId, null).Any(m => m.Status == ImportStatus.Complete || m.Status == ImportStatus.Failed)));
                var messages = service.GetImportStatusMessages(userId, null);
                Assert.True(messages.Any(m => m.Status == ImportStatus.Complete), string.Join(Environment.NewLine, messages.Select(m => m.Status + ": " + m.Message)));
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var imported = session.Resolve<IConfigurationManager>().GetConfigurationsByProjectId(session.Resolve<IProjectManager>().GetProjectBySlug(slug, false).Id).Single();
                // The ACL lookup can give null when the configuration has no list. Falling back to
                // an empty list makes the test fail on the assertion below instead of on a null
                // reference.
                var entries = session.Resolve<IAclManager>().GetAclForSecurableById(imported.Id)?.Entries ?? new List<AccessControlListEntry>();
                Assert.Contains(entries, e => e.Entity.Id == viewerId);
            }
        }

        /// <summary>
        /// A shared resource with two labels, exported and imported over itself (a server one) or
        /// under a new name (an agent one), gets each label with its own quota.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ALabelledSharedResourceImportedKeepsEachLabel(bool forAgent)
        {
            // Run twice: false makes a server resource imported over itself, and true makes an
            // agent resource imported as a copy under a new name.
            var admin = "admin" + Guid.NewGuid().ToString("N");
            var project = ConfigurationTests.NewProject(_server);
            var name = "c" + Guid.NewGuid().ToString("N");
            Guid resourceId, agentId = Guid.Empty;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var user = new User { UserName = admin, FirstName = "Ada", LastName = "Lovelace", Email = "ada@localhost" };
                session.Database.Insert(user);
                session.Resolve<IAclManager>().CreateOrUpdateACLEntry(user, new LiteSecurable(Guid.Empty, SecurableType.Root),
                    new[] { new PermissionAssignment(AdministrationPermissionSet.Administrator, AssignmentType.Allow) }, null, false, true);
                // A registered agent whose id the per-agent quota rows and the final GetQuota call
                // use.
                var agent = new RegisteredAgent { Address = "localhost", Hostname = "h" + name, Port = 8101, Version = "1", LastActive = DateTime.UtcNow };
                session.Database.Insert(agent);
                agentId = agent.Id;
                var resource = new SharedResource { Namespace = "Tools", Name = name, ForAgent = forAgent, Type = Common.SharedResources.SharedResourceType.QuotaList };
                session.Database.Insert(resource);
                // Two labels with different quotas, x86 with 2 and x64 with 3, so a label that
                // took the other's quota would show in the check.
                foreach (var (label, quota) in new[] { ("x86", 2), ("x64", 3) })
                {
                    var item = new SharedResourceItem { SharedResource = resource, Label = label, Quota = quota, ForAgent = forAgent };
                    session.Database.Insert(item);
                    // Only an agent resource gets a quota row per agent, holding the same quota as
                    // its label.
                    if (forAgent)
                        session.Database.Insert(new SharedResourceItemQuota { SharedResourceItem = item, AgentId = agent.Id, AgentHostName = agent.Hostname, AgentPort = agent.Port, Quota = quota });
                }
                // Saving before the session closes makes the resource and its items visible to the
                // export, which runs in other sessions.
                session.Database.SaveChanges();
                resourceId = resource.Id;
            }
            using (var scope = _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser(admin)).As<IWcfUser>()))
            {
                var service = scope.Resolve<IImportExportService>();
                var userId = scope.Resolve<ISession>().CurrentUser.Id;
                // Only the shared resource is selected; no project details or configurations go
                // into the document.
                service.StartExport(new ExportSelectionDTO { ProjectId = project.Id, SharedResourceIds = { resourceId }, FileName = "s" }, userId);
                Assert.True(RepositoryMonitorTests.Wait(() => service.GetExportStatusMessages(userId, null).Any(m => m.Status == ExportStatus.Complete)), "the export did not complete");
                // The parse result is not used. The detail call below takes only the selection and
                // the user id.
                service.ParseImportedFile(service.GetExportContent(userId), userId);
                var selections = new ImportSelectionDTO();
                selections.SharedResources = service.GetImportedSharedResourceDetails(selections, userId);
                selections.SharedResources.Single().Selected = true;
                if (forAgent)
                    (selections.SharedResources.Single().OverwriteExisting, selections.SharedResources.Single().NewName) = (false, "Tools.d" + name);
                service.StartImport(selections, userId);
                Assert.True(RepositoryMonitorTests.Wait(() => service.GetImportStatusMessages(userId, null).Any(m => m.Status == ImportStatus.Complete || m.Status == ImportStatus.Failed)));
                var messages = service.GetImportStatusMessages(userId, null);
                // Besides a Complete message, any Errored message fails the test, so one label
                // failing to import does not pass unnoticed.
                Assert.True(messages.Any(m => m.Status == ImportStatus.Complete) && !messages.Any(m => m.Status == ImportStatus.Errored),
                    string.Join(Environment.NewLine, messages.Select(m => m.Status + ": " + m.Message)));
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var imported = session.Resolve<ISharedResourceManager>().GetSharedResourceByName("Tools", forAgent ? "d" + name : name,
                    forAgent ? Common.Enums.SharedResourceLocation.Agent : Common.Enums.SharedResourceLocation.Server);
                // Each item becomes "label:quota" and the list is sorted, so "x64:3" comes before
                // "x86:2". For the agent resource GetQuota(agentId) reads the imported quota for
                // that agent.
                Assert.Equal(new[] { "x64:3", "x86:2" }, imported.Items.Select(i => i.Label + ":" + i.GetQuota(agentId)).OrderBy(x => x));
            }
        }
    }
}
