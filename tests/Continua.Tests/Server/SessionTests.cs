/*
 * Checks that sessions from the shared server fixture store and load a project with its variables
 * and a user. A system session writes the rows, and a second system session reads them back. Last,
 * a session resolved in a scope that carries a WcfUser name runs as that user rather than as the
 * system.
 */
using System;
using System.Linq;
using Autofac;
using Continua.Common.Expressions;
using Continua.Core.Entities;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Continua.Shared.Variables;
using Xunit;

namespace Continua.Tests.Server
{
    [Collection("Server")]
    public class SessionTests
    {
        private readonly ServerFixture _server;

        public SessionTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// A system session writes a project (with its variables) and a user through the maps, a
        /// second one reads them back, and a session in a service call's scope runs as its caller.
        /// </summary>
        [Fact]
        public void SessionsWriteAndReadProjectsAndUsersAsTheirUser()
        {
            var name = "Session " + Guid.NewGuid().ToString("N");
            Guid userId;
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                Assert.True(session.CurrentUser.IsSystem);
                var application = new VariableNamespace("Application");
                // Spaces in the name become dashes for the slug.
                var project = new Project(name, application) { Slug = name.Replace(' ', '-') };
                project.Variables.Add("Version", "The version", "1.2", ElementType.Text);
                var user = new User { UserName = name, FirstName = "Ada", LastName = "Lovelace", Email = "ada@localhost" };
                session.Database.Insert(application);
                session.Database.Insert(project);
                session.Database.Insert(user);
                session.Database.SaveChanges();
                // The id is kept so that the later sessions can find this same user.
                userId = user.Id;
            }

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // The lookup goes through NameLower using the lower-cased name, so this relies on
                // the stored column holding the name in lower case.
                var project = session.Database.Query<Project>().Single(p => p.NameLower == name.ToLowerInvariant());
                Assert.Equal(name, project.Name);
                Assert.Equal("1.2", project.Variables.Resolve("Version").Value);
                // The project's variables chain up to the Application namespace inserted with it.
                Assert.Equal("Application", project.Variables.Parent.Name);
                Assert.Equal("Lovelace", session.Database.Get<User>(userId).LastName);
            }

            using (var scope = _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser(name)).As<IWcfUser>()))
            {
                var session = scope.Resolve<ISession>();
                // Two resolves give the same instance, so there is one session per scope.
                Assert.Same(session, scope.Resolve<ISession>());
                // The principal comes from the WcfUser name, which matches the user written above.
                Assert.Equal(userId, session.Principal.Id);
                Assert.False(session.CurrentUser.IsSystem);
            }
        }
    }
}
