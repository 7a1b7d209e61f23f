/*
 * Tests the builds module's cleanup policies against the server fixture's shared database.
 * Configurations, builds and rules are seeded through the class's helpers, and policies are
 * created through the expiration policy service. Each policy's last run is then backdated with SQL
 * to yesterday, so a run today counts as due. The scheduled task is read from the container's
 * scheduler by reflection and invoked directly, so no timer is involved. Results are read back
 * from the policy and build tables, filtered by the seeded configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Autofac;
using Continua.Common.Membership;
using Continua.Common.Services.Faults;
using Continua.Core.Entities;
using Continua.Membership;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Xunit;

namespace Continua.Tests.Server.UnitTests
{
    public partial class UnitTestAndCleanupTests
    {
        /// <summary>
        /// The cleanup task that the module gives the scheduler runs a policy whose hour has come and
        /// that last ran yesterday: the build its rule expires is deleted and LastExecuted set. Run
        /// again in the same hour it changes nothing; a policy whose hour is later today is not run.
        /// </summary>
        [Fact]
        public void TheScheduledCleanupRunsAPolicyOnceADayFromItsHour()
        {
            var due = NewConfiguration();
            var later = NewConfiguration();
            // Two builds, two hours and one hour old, are kept in creation order so they can be
            // compared with BuildIds, which orders by id.
            var builds = new[] { NewBuild(due, DateTime.UtcNow.AddHours(-2)).Id, NewBuild(due, DateTime.UtcNow.AddHours(-1)).Id };
            Call<IBuildExpirationPolicyService>(x => x.CreateOrUpdatePolicyRule(Rule(due, due.ConfigurationId, 1, null)));
            // The due policy's hour is the current local hour, and the other's is the next hour,
            // so only the first is due today.
            Policy(due, DateTime.Now.Hour);
            Policy(later, DateTime.Now.Hour + 1);
            // The task under test is taken from the scheduler rather than rebuilt, so the test
            // runs the very action the module registered.
            var task = ScheduledTask("BuildCleanup");

            task();
            // The rule removes the older build and keeps the later one, so only the second id is
            // left.
            Assert.Equal(builds.Skip(1), BuildIds(due));
            var ran = LastExecuted(due);
            Assert.True(ran > DateTime.UtcNow.AddMinutes(-1));
            // The later policy still has yesterday's backdated stamp, because its hour has not
            // come yet.
            Assert.True(LastExecuted(later) < DateTime.UtcNow.AddHours(-12));

            // A new build added after the first run must survive the second run, since the policy
            // has already run today.
            var newest = NewBuild(due, DateTime.UtcNow).Id;
            task();
            Assert.Equal(new[] { builds[1], newest }, BuildIds(due));
            // The unchanged stamp shows that the second run skipped the policy entirely.
            Assert.Equal(ran, LastExecuted(due));
        }

        /// <summary>
        /// A user who may only view a configuration cannot create its cleanup policy, and an edit
        /// right on one configuration does not reach the policy of another; where the user may edit
        /// the policy is created.
        /// </summary>
        [Fact]
        public void ACleanupPolicyIsChangedOnlyWithEditRightsOnItsOwnScope()
        {
            var mine = NewConfiguration();
            var other = NewConfiguration();
            Policy(other, 3);
            // The other policy's id is needed to try updating it from a scope where the user has
            // no edit right there.
            var otherPolicy = Query<Guid>("SELECT id FROM builds_expirationpolicy WHERE configurationid = @ConfigurationId", other).Single();
            // The user name is unique because every server test shares one database.
            var name = "cleaner" + Guid.NewGuid().ToString("N");
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var user = new User { UserName = name, FirstName = "Ada", LastName = "Lovelace", Email = "ada@localhost" };
                session.Database.Insert(user);
                var acls = session.Resolve<IAclManager>();
                // The user may view and edit in mine's project, but may only view in the other
                // project.
                acls.CreateOrUpdateACLEntry(user, session.Database.Get<Project>(mine.ProjectId), new[] { ConfigurationsPermissionSet.View, ConfigurationsPermissionSet.Edit }
                    .Select(p => new PermissionAssignment(p, AssignmentType.Allow)).ToArray(), null, false, false);
                acls.CreateOrUpdateACLEntry(user, session.Database.Get<Project>(other.ProjectId), new[] { new PermissionAssignment(ConfigurationsPermissionSet.View, AssignmentType.Allow) }, null, false, false);
                // The rows are committed before the scoped service below reads the user and its
                // rights.
                session.Database.SaveChanges();
            }

            // Registering the WcfUser in the scope makes the resolved service act as that user.
            using (var scope = _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser(name)).As<IWcfUser>()))
            {
                var service = scope.Resolve<IBuildExpirationPolicyService>();
                Assert.Throws<FaultException<SecurityFault>>(() => service.CreatePolicy(new BuildCleanupPolicyDTO { ConfigurationId = other.ConfigurationId, HourToExecute = 5 }));
                // The update carries the other policy's id but mine's configuration id. It must
                // still fail, because rights are judged on the policy's own scope; any fault type
                // passes.
                Assert.ThrowsAny<FaultException>(() => service.UpdatePolicy(new BuildCleanupPolicyDTO { Id = otherPolicy, ConfigurationId = mine.ConfigurationId, HourToExecute = 5 }));
                service.CreatePolicy(new BuildCleanupPolicyDTO { ConfigurationId = mine.ConfigurationId, HourToExecute = 5 });
            }

            // The other policy keeps hour 3 and mine gets hour 5, so only the permitted create
            // took effect.
            Assert.Equal(new[] { 3 }, Query<int>("SELECT hourtoexecute FROM builds_expirationpolicy WHERE configurationid = @ConfigurationId", other));
            Assert.Equal(new[] { 5 }, Query<int>("SELECT hourtoexecute FROM builds_expirationpolicy WHERE configurationid = @ConfigurationId", mine));
        }

        private void Policy(Seed seed, int hour)
        {
            Call<IBuildExpirationPolicyService>(x => x.CreatePolicy(new BuildCleanupPolicyDTO { ConfigurationId = seed.ConfigurationId, HourToExecute = hour }));
            // Backdating lastexecuted makes the policy look as if it last ran yesterday.
            Sql("UPDATE builds_expirationpolicy SET lastexecuted = @yesterday WHERE configurationid = @ConfigurationId", new { yesterday = DateTime.UtcNow.AddDays(-1), seed.ConfigurationId });
        }

        /// <summary>
        /// Single holds because these tests create one policy per configuration.
        /// </summary>
        private DateTime LastExecuted(Seed seed) => Query<DateTime>("SELECT lastexecuted FROM builds_expirationpolicy WHERE configurationid = @ConfigurationId", seed).Single();

        private List<int> BuildIds(Seed seed) => Query<int>("SELECT id FROM builds_build WHERE configurationid = @ConfigurationId ORDER BY id", seed);

        /// <summary>
        /// The task as the module added it to the scheduler that the container holds.
        /// </summary>
        private Action ScheduledTask(string name)
        {
            // This reads a private instance field by name.
            object Field(object x, string field) => x.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(x);
            var tasks = (IEnumerable)Field(_server.Container.Resolve<IApplicationScheduler>(), "_tasks");
            // Exactly one scheduled task must carry the name; Single throws otherwise.
            return tasks.Cast<object>().Where(x => (string)Field(x, "_name") == name).Select(x => (Action)Field(x, "_action")).Single();
        }
    }
}
