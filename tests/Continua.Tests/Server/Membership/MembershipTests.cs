/*
 * Checks the server's authorization and authentication against rows each test writes itself. Each
 * test first writes a project, user, group, role or ACL entries in a system session. It then
 * checks them through a child container scope that carries the user's name, in the same way as a
 * service call. A fresh unique name per test keeps its rows apart from other tests on the shared
 * database.
 */
using System;
using System.ServiceModel;
using Autofac;
using Continua.Common.Membership;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.Faults;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.Membership;
using Continua.Modules.Builds;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using Xunit;

namespace Continua.Tests.Server.Membership
{
    [Collection("Server")]
    public class MembershipTests
    {
        private readonly ServerFixture _server;

        public MembershipTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// A user with no entry is refused on the server and on a project; the system session is not.
        /// </summary>
        [Fact]
        public void UserWithoutPermissionIsRefused()
        {
            var name = NewName();
            Project project;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                project = NewProject(session, name);
                NewUser(session, name);
                session.Database.SaveChanges();
                // A system session passes a project check even though it has no ACL entry, unlike
                // the user below.
                session.Resolve<IAuthorizationManager>().EnsureHasAllPermissions(project, ProjectsPermissionSet.Edit);
            }

            // The session above is disposed by now, so the checks run in a new scope where the
            // authorization manager acts for this user.
            AsUser(name, auth =>
            {
                // The user has no entry anywhere, so both the server-wide Create check and the
                // project View check throw.
                Assert.Throws<SecurityException>(() => auth.EnsureHasAllPermissions(ProjectsPermissionSet.Create));
                Assert.Throws<SecurityException>(() => auth.EnsureHasAllPermissions(project, ProjectsPermissionSet.View));
            });
        }

        /// <summary>
        /// An entry on a project for the user's group, with a role, gives its permissions and those
        /// they include on the project and its configurations; a deny on one configuration takes a
        /// permission back there alone.
        /// </summary>
        [Fact]
        public void ProjectEntryIsInheritedByItsConfigurations()
        {
            var name = NewName();
            Project project;
            Configuration configuration, denied;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                project = NewProject(session, name);
                configuration = new Configuration(project, "C1", null, null) { Id = Guid.NewGuid() };
                denied = new Configuration(project, "C2", null, null) { Id = Guid.NewGuid() };
                var group = new Group { Name = name };
                var role = new Role { Name = name, Permissions = { BuildsPermissionSet.Start } };
                session.Database.Insert(group);
                session.Database.Insert(role);
                var user = NewUser(session, name, group);
                var acls = session.Resolve<IAclManager>();
                // The group gets Edit on the project directly and Start through the role, so the
                // user receives both through membership alone.
                acls.CreateOrUpdateACLEntry(group, project, new[] { new PermissionAssignment(ProjectsPermissionSet.Edit, AssignmentType.Allow) }, new[] { role }, false, false);
                // The deny is on the user and only on the second configuration, so it cuts Start
                // there and nowhere else.
                acls.CreateOrUpdateACLEntry(user, denied, new[] { new PermissionAssignment(BuildsPermissionSet.Start, AssignmentType.Deny) }, null, false, true);
            }

            AsUser(name, auth =>
            {
                // View was never assigned, so it passing here shows that Edit includes it.
                Assert.True(auth.HasAllPermissions(project, ProjectsPermissionSet.Edit, ProjectsPermissionSet.View, BuildsPermissionSet.Start));
                auth.EnsureHasAllPermissions(configuration, ProjectsPermissionSet.Edit, BuildsPermissionSet.Start);
                // The deny named only Start, so Edit inherited from the project still holds on the
                // denied configuration.
                Assert.True(auth.HasAllPermissions(denied, ProjectsPermissionSet.Edit));
                Assert.Throws<SecurityException>(() => auth.EnsureHasAllPermissions(denied, BuildsPermissionSet.Start));
                // Without a configuration or project, the check is server-wide, and a project
                // entry does not carry up to it.
                Assert.False(auth.HasAllPermissions(ProjectsPermissionSet.Edit));
            });
        }

        /// <summary>
        /// Authenticate accepts the right password and refuses a wrong one and an unknown user with
        /// a fault, as the web's API filter expects; the principal of a user that the server-wide
        /// list makes administrator holds every permission.
        /// </summary>
        [Fact]
        public void AuthenticateChecksTheStoredPassword()
        {
            var name = NewName();
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var user = NewUser(session, name);
                // Administrator is granted on the root securable, which is the server-wide level
                // checked further down.
                session.Resolve<IAclManager>().CreateOrUpdateACLEntry(user, new LiteSecurable(Guid.Empty, SecurableType.Root),
                    new[] { new PermissionAssignment(AdministrationPermissionSet.Administrator, AssignmentType.Allow) }, null, false, true);
            }

            using (var scope = _server.Container.BeginLifetimeScope())
            {
                var service = scope.Resolve<IMembershipService>();
                // The upper-cased name is accepted, so the user name lookup ignores case.
                Assert.NotNull(service.Authenticate(name.ToUpper(), "secret"));
                // This password differs from the stored one only in case, and it is refused, so
                // the password check keeps case.
                Assert.Throws<FaultException<SecurityFault>>(() => service.Authenticate(name, "Secret"));
                Assert.Throws<FaultException<SecurityFault>>(() => service.Authenticate(name + "x", "secret"));

                var principal = service.GetUserPrincipalByUserName(name);
                Assert.Contains(principal.Permissions, p => p.IsAdmin);
                // ManageCIAgents was never granted, so finding it here shows that Administrator
                // expands to the other permissions.
                Assert.Contains(principal.Permissions, p => p.Name == CIServerPermissionSet.ManageCIAgents);
            }
        }

        private void AsUser(string userName, Action<IAuthorizationManager> check)
        {
            // Registering the WcfUser in the child scope makes everything resolved there act for
            // that name, as in a service call.
            using (var scope = _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser(userName)).As<IWcfUser>()))
                check(scope.Resolve<IAuthorizationManager>());
        }

        /// <summary>
        /// The prefix plus a 32-digit hex GUID gives a name that is also usable as a slug and is
        /// unique on the shared database.
        /// </summary>
        private static string NewName() => "member" + Guid.NewGuid().ToString("N");

        private static Project NewProject(ISession session, string name)
        {
            var application = new VariableNamespace("Application");
            var project = new Project(name, application) { Slug = name };
            session.Database.Insert(application);
            session.Database.Insert(project);
            return project;
        }

        private static User NewUser(ISession session, string name, params Group[] groups)
        {
            // The password is stored as the hash of "secret", and the Authenticate test logs in
            // with that plain text.
            var user = new User { UserName = name, FirstName = "Ada", LastName = "Lovelace", Email = "ada@localhost", Password = "secret".Hash() };
            foreach (var group in groups)
                user.Groups.Add(group);
            session.Database.Insert(user);
            return user;
        }
    }
}
