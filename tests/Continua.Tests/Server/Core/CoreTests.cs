/*
 * Covers core server services through the shared server fixture: projects and their variables,
 * masked variables, server properties, property collectors and shared resource quotas. Every test
 * writes in one session or lifetime scope and reads back in another, so each result comes from
 * stored data. Names are made unique with a new Guid, so runs against the same database do not
 * collide. The property collector test also runs as a user with no rights, to check that the
 * service refuses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Autofac;
using Continua.Common.Expressions;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.Faults;
using Continua.Common.SharedResources;
using Continua.Core.Entities;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Plugins.DTO;
using Continua.Projects;
using Continua.Properties;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Variables;
using Continua.SharedResources;
using Continua.Variables.Common.DataTransferObjects;
using Xunit;

namespace Continua.Tests.Server
{
    /// <summary>
    /// Classes in the "Server" collection share one ServerFixture, and xUnit runs them one after
    /// another, not in parallel.
    /// </summary>
    [Collection("Server")]
    public class CoreTests
    {
        private readonly ServerFixture _server;

        public CoreTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// A project is made below the application namespace with its variables, found by its slug
        /// in another session, and a second project of the same name is refused.
        /// </summary>
        [Fact]
        public void ProjectIsCreatedAndReadBackBySlug()
        {
            var name = "Core " + Guid.NewGuid().ToString("N");
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var variables = new[] { new Variable("Version", null, "Version", "1.2", ElementType.Text) };
                // The fourth argument, 5, comes back as NextBuildNumber, and the Version variable
                // is given the value "1.2".
                session.Resolve<IProjectManager>().Create(name, "A project", null, 5, "1.0.{0}", false, -1, variables);
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var projects = session.Resolve<IProjectManager>();
                // The slug is looked up in upper case with underscores for spaces. For example,
                // "Core 1a2b" becomes "CORE_1A2B".
                var project = projects.GetProjectBySlug(name.Replace(" ", "_").ToUpper());
                Assert.Equal(name, project.Name);
                Assert.Equal(5, project.NextBuildNumber);
                Assert.Equal("1.2", project.Variables.Resolve("Version").Value);
                // The project's variables sit below the Application namespace, so anything not set
                // on the project resolves from there.
                Assert.Equal("Application", project.Variables.Parent.Name);
                Assert.Equal(project.Id, projects.GetProjectIdBySlug(project.Slug));
                // The same name is refused even with a different third argument, so the name alone
                // has to be unique.
                Assert.Throws<ValidationException>(() => projects.Create(name, null, "other-" + name, null, null, false, -1, null));
                Assert.False(projects.TryGetProjectBySlug("missing-" + name, out _));
            }
        }

        /// <summary>
        /// A masked text variable of a new project, and one masked when edited as the web edits it,
        /// are stored encrypted and read back as their values.
        /// </summary>
        [Fact]
        public void MaskedProjectVariablesAreStoredEncrypted()
        {
            Guid projectId;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // Token is masked when the project is created. Key starts as a plain text
                // variable.
                var variables = new[] { new Variable("Token", null, "", "s3cret", ElementType.Text, false, false, true, false), new Variable("Key", null, "", "k3y", ElementType.Text) };
                projectId = session.Resolve<IProjectManager>().Create("Masked " + Guid.NewGuid().ToString("N"), null, null, null, null, false, -1, variables).Id;
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var key = session.Resolve<IProjectManager>().GetProjectById(projectId).Variables.Resolve("Key");
                // Key is updated by its id with a flag set, the same way the web masks a variable
                // it edits.
                session.Resolve<IVariablesService>().UpdateVariable(new VariableDTO("Key", "", "n3w", ElementType.Text, true, false, false) { Id = key.Id }, projectId);
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var stored = session.Resolve<IProjectManager>().GetProjectById(projectId).Variables;
                // For each variable the test expects its plain value back, and expects that value
                // not to appear inside EncryptedValue.
                Assert.Equal(new[] { ("s3cret", false), ("n3w", false) }, new[] { "Token", "Key" }.Select(n => stored.Resolve(n)).Select(v => (v.Value, v.EncryptedValue.Contains(v.Value))));
            }
        }

        /// <summary>
        /// A setting set through the service as the web sets it is read by the server's classes,
        /// and unset it gives its default again.
        /// </summary>
        [Fact]
        public void ServerPropertyIsSetReadAndUnsetToItsDefault()
        {
            using (var scope = _server.Container.BeginLifetimeScope())
            {
                var core = scope.Resolve<ICoreService>();
                var properties = scope.Resolve<IServerPropertyManager>();
                // "Server.ProjectsView.Menu"/"PageSize" starts at its default, 20.
                Assert.Equal(20, properties.GetPropertyValue<int>("Server.ProjectsView.Menu", "PageSize"));

                var set = core.SetServerProperty(new PropertyDTO { Namespace = "Server.ProjectsView.Menu", PropertyName = "PageSize", Value = "7" });
                Assert.Equal(7, properties.GetPropertyValue<int>("Server.ProjectsView.Menu", "PageSize"));
                // The lookup by lower-case names still finds "7", so names match regardless of
                // case.
                Assert.Equal("7", core.GetServerPropertyByName("server.projectsview.menu", "pagesize").Value);

                // Unsetting a built-in property returns it with its default value, "20", and the
                // manager reads 20 again.
                var unset = core.UnsetServerProperty(set.Id);
                Assert.Equal("20", unset.Value);
                Assert.Equal(20, properties.GetPropertyValue<int>("Server.ProjectsView.Menu", "PageSize"));

                // A property in a new namespace with a random name is marked as user created.
                var own = core.SetServerProperty(new PropertyDTO { Namespace = "Server.Tests", PropertyName = Guid.NewGuid().ToString("N"), Value = "x" });
                Assert.True(own.IsUserCreated);
                // Unsetting a user-created property returns null, and afterwards it cannot be
                // found by name, so it is deleted and not reset.
                Assert.Null(core.UnsetServerProperty(own.Id));
                Assert.Null(core.GetServerPropertyByName(own.Namespace, own.PropertyName));
            }
        }

        /// <summary>
        /// A collector is saved, listed and deleted as the web's collectors page does it, and a
        /// user without the right to manage the server is refused.
        /// </summary>
        [Fact]
        public void PropertyCollectorIsSavedListedAndDeletedByAnAdministratorOnly()
        {
            var @namespace = "Tests." + Guid.NewGuid().ToString("N");
            var plugIn = new PlugInDTO("Environment Variable", new[] { new PlugInPropertyDTO("Name", "PATH") });
            using (var scope = _server.Container.BeginLifetimeScope())
            {
                var core = scope.Resolve<ICoreService>();
                // The saved collector lists its property names from the plug-in's Name value, here
                // ["PATH"].
                var saved = core.SavePropertyCollector(new PropertyCollectorDTO { Namespace = @namespace, PlugIn = plugIn, RunOn = PropertyCollectorRunOn.Server });
                Assert.True(saved.UserCreated);
                Assert.Equal(new[] { "PATH" }, saved.PropertyNames);

                var listed = core.GetPropertyCollectors().Single(c => c.Namespace == @namespace);
                Assert.Equal("PATH", listed.PlugIn.Properties.Single(p => p.Name == "Name").Value);
                Assert.Contains(core.GetPropertyCollectorPlugIns(), p => p.Name == plugIn.Name);

                core.DeletePropertyCollector(saved.Id);
                Assert.DoesNotContain(core.GetPropertyCollectors(), c => c.Namespace == @namespace);
                // An unknown plug-in name is refused with a ValidationFault.
                Assert.Throws<FaultException<ValidationFault>>(() => core.SavePropertyCollector(new PropertyCollectorDTO { Namespace = @namespace, PlugIn = new PlugInDTO("No such plug-in") }));
            }

            var userName = "core" + Guid.NewGuid().ToString("N");
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // The user is saved with no ACL entry, so it has no rights on the server.
                session.Database.Insert(new User { UserName = userName, FirstName = "Grace", LastName = "Hopper", Email = "grace@localhost" });
                session.Database.SaveChanges();
            }
            // Services resolved from this scope act as the new user. Both saving and listing
            // collectors must be refused with a SecurityFault.
            using (var scope = _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser(userName)).As<IWcfUser>()))
            {
                var core = scope.Resolve<ICoreService>();
                Assert.Throws<FaultException<SecurityFault>>(() => core.SavePropertyCollector(new PropertyCollectorDTO { Namespace = @namespace, PlugIn = plugIn }));
                Assert.Throws<FaultException<SecurityFault>>(() => core.GetPropertyCollectors());
            }
        }

        /// <summary>
        /// A quota list saved through the manager is read back by the lock manager, which matches
        /// its labels to a lock's wildcard expression with their quotas.
        /// </summary>
        [Fact]
        public void SharedResourceWithQuotasIsReadBackByTheLockManager()
        {
            var name = "Compilers" + Guid.NewGuid().ToString("N");
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // Guid.Empty ids mark all three quota items as new. Their quotas are x86 = 2, x64
                // = 1 and arm = 3.
                var items = new List<SharedResourceItemDTO> { new SharedResourceItemDTO(Guid.Empty, "x86", 2), new SharedResourceItemDTO(Guid.Empty, "x64", 1), new SharedResourceItemDTO(Guid.Empty, "arm", 3) };
                session.Resolve<ISharedResourceManager>().SaveSharedResource(Guid.Empty, null, "Tools", name, SharedResourceType.QuotaList, false, false, items);
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // The group is found by the lower-case "tools" although it was saved as "Tools",
                // with the Server location.
                var resource = session.Resolve<ISharedResourceManager>().GetSharedResourceByName("tools", name, Common.Enums.SharedResourceLocation.Server);
                Assert.Equal(3, resource.Items.Count);
                // The build and its project and configuration exist only in memory and are never
                // saved.
                var build = new Build(new Configuration(new Project("P", new VariableNamespace("Application")), "C", null, null).Latest);
                // A read lock with quota 1 that asks, through the expression "x*", for every item
                // whose label starts with x.
                var locks = new List<SharedResourceLock> { new SharedResourceLock(null, resource, SharedResourceLockOperation.AcquireExpression, SharedResourceLockType.Read, 1, "x*") };

                var result = session.Resolve<ISharedResourceLockManager>().ExpandSharedResourceLockLabelsUsingDescriptor(session, build, null, locks, new RootDescriptor(0, "", ""));

                Assert.Null(result.ErrorMessage);
                // "x*" matches x86 and x64 but not arm. After an ordinal sort, "x64:1" comes
                // before "x86:2", and each label keeps its saved quota.
                Assert.Equal(new[] { "x64:1", "x86:2" }, locks[0].MatchingSharedResourceItems.Select(i => i.Label + ":" + i.GetQuota()).OrderBy(x => x));
            }
        }
    }
}
