using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Application;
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
            var builds = new[] { NewBuild(due, DateTime.UtcNow.AddHours(-2)).Id, NewBuild(due, DateTime.UtcNow.AddHours(-1)).Id };
            Call<IBuildExpirationPolicyService>(x => x.CreateOrUpdatePolicyRule(Rule(due, due.ConfigurationId, 1, null)));
            Policy(due, DateTime.Now.Hour);
            Policy(later, DateTime.Now.Hour + 1);
            var task = ScheduledTask("BuildCleanup");

            task();
            Assert.Equal(builds.Skip(1), BuildIds(due));
            var ran = LastExecuted(due);
            Assert.True(ran > DateTime.UtcNow.AddMinutes(-1));
            Assert.True(LastExecuted(later) < DateTime.UtcNow.AddHours(-12));

            var newest = NewBuild(due, DateTime.UtcNow).Id;
            task();
            Assert.Equal(new[] { builds[1], newest }, BuildIds(due));
            Assert.Equal(ran, LastExecuted(due));
        }

        private void Policy(Seed seed, int hour)
        {
            Call<IBuildExpirationPolicyService>(x => x.CreatePolicy(new BuildCleanupPolicyDTO { ConfigurationId = seed.ConfigurationId, HourToExecute = hour }));
            Sql("UPDATE builds_expirationpolicy SET lastexecuted = @yesterday WHERE configurationid = @ConfigurationId", new { yesterday = DateTime.UtcNow.AddDays(-1), seed.ConfigurationId });
        }

        private DateTime LastExecuted(Seed seed) => Query<DateTime>("SELECT lastexecuted FROM builds_expirationpolicy WHERE configurationid = @ConfigurationId", seed).Single();

        private List<int> BuildIds(Seed seed) => Query<int>("SELECT id FROM builds_build WHERE configurationid = @ConfigurationId ORDER BY id", seed);

        /// <summary>
        /// The task as the module added it to the scheduler that the container holds.
        /// </summary>
        private Action ScheduledTask(string name)
        {
            object Field(object x, string field) => x.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(x);
            var tasks = (IEnumerable)Field(_server.Container.Resolve<IApplicationScheduler>(), "_tasks");
            return tasks.Cast<object>().Where(x => (string)Field(x, "_name") == name).Select(x => (Action)Field(x, "_action")).Single();
        }
    }
}
