/*
 * Adds a Git repository to a project and checks, through the server's repository monitor, that its
 * commits are recorded as changesets and that a repository trigger queues a build for a new
 * commit. An unreachable URL is also checked: the repository is marked errored and the monitor
 * keeps running. For each test instance the constructor links this machine's git and hg into the
 * locations the server looks in, and points "Git.Default.Path" at the tools folder. The helpers
 * below read state through new system sessions and poll with Wait, which the partial part in the
 * Sessions file uses too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Repositories;
using Autofac;
using Continua.Plugins.DTO;
using Continua.Properties;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Tests.PlugIns;
using Xunit;

namespace Continua.Tests.Server.Configurations
{
    /// <summary>
    /// A Git repository added to a project through the RepositoryService and polled by the server
    /// module's repository monitor. The server runs git from the folder its "Git.Default.Path"
    /// property names, and keeps its repository cache with the Mercurial it finds beside itself
    /// (hg/hg.exe): here links to this machine's git and hg.
    /// </summary>
    [Collection("Server")]
    public partial class RepositoryMonitorTests
    {
        private readonly ServerFixture _server;
        /// <summary>
        /// A new folder for each test instance, holding the tools links and the test's source
        /// repository.
        /// </summary>
        private readonly string _root = ProgramRunner.NewFolder();

        public RepositoryMonitorTests(ServerFixture server)
        {
            _server = server;
            var tools = Path.Combine(_root, "tools");
            Directory.CreateDirectory(tools);
            // The link is named git.exe inside the tools folder that the server property set below
            // points to.
            Link("git", Path.Combine(tools, "git.exe"));
            // hg is linked beside the test assembly, in the hg folder under its base directory.
            Link("hg", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hg", "hg.exe"));
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
                session.Resolve<IServerPropertyManager>().SetProperty(new PropertyDTO { Namespace = "Git.Default", PropertyName = "Path", Value = tools }, false);
        }

        [Fact]
        public void TheMonitorRecordsTheCommitsAsChangesetsAndANewCommitTriggersABuild()
        {
            var source = Path.Combine(_root, "source");
            Directory.CreateDirectory(source);
            RepositoryPlugInTests.Git(source, "init -q -b master");
            RepositoryPlugInTests.Git(source, "config user.name Ada");
            RepositoryPlugInTests.Git(source, "config user.email ada@localhost");
            RepositoryPlugInTests.Edit(source, "a.txt", "1", "first");
            var project = ConfigurationTests.NewProject(_server);
            var repositoryId = AddRepository(project, "file://" + source);

            // The Git plug-in's first load takes a few polls; later commits come as new changesets.
            Assert.Contains("first", WaitForChangesets(repositoryId, c => c.Contains("first") && LastChangeSetId(repositoryId) == (int)GitInitialChangesetLoadStatus.NormalLoad));

            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var configurationId = ConfigurationTests.NewConfiguration(session, project, "OnCommit");
                var configurations = session.Resolve<IConfigurationService>();
                configurations.AssignRepositoriesToConfig(configurationId, new[] { new EntityDTO(repositoryId) });
                var trigger = new PlugInDTO("Repository", new List<PlugInPropertyDTO> { new PlugInPropertyDTO("RepositoryId", repositoryId.ToString()), new PlugInPropertyDTO("QuietPeriod", "0") });
                configurations.SaveTrigger(project.Id, "OnCommit", new TriggerDTO("On commit", null, trigger) { Enabled = true });
            }

            RepositoryPlugInTests.Edit(source, "a.txt", "2", "second");
            // Polls right away instead of waiting for the monitor's own schedule, since
            // repositories are added with an Interval of 3600.
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
                session.Resolve<IRepositoryService>().PollRepository(repositoryId);
            Assert.Contains("second", WaitForChangesets(repositoryId, c => c.Contains("second")));

            // The build goes through the build queue; with no stages it then completes at once.
            Assert.True(Wait(() =>
            {
                using (var session = _server.SessionFactory.CreateSessionAsSystem())
                    return session.Database.Query<Build>().Where(b => b.Configuration.Project.Id == project.Id && b.StartedByTrigger.Name == "On commit").ToList()
                        .Any(b => b.Changesets.Any(c => c.Changeset.Comment == "second"));
            }), "the repository trigger queued no build for the new commit");
        }

        [Fact]
        public void AnUnreachableRepositoryIsLeftErroredAndTheMonitorRunsOn()
        {
            // The URL names a folder that is never created.
            var repositoryId = AddRepository(ConfigurationTests.NewProject(_server), "file://" + Path.Combine(_root, "missing"));

            Assert.True(Wait(() => Status(repositoryId).IsErrored), "the repository was not marked errored");
            // The cast to the concrete RepositoryMonitor is needed to read IsRunning. The monitor
            // must still be running after the failed poll.
            Assert.True(((RepositoryMonitor)_server.Container.Resolve<IRepositoryMonitor>()).IsRunning);
        }

        private Guid AddRepository(Core.Entities.Project project, string url)
        {
            // The Git plug-in's properties: a file URL, master as both branch and default branch,
            // the Git.Default property namespace for the tool path, and a blobless clone.
            var properties = new List<PlugInPropertyDTO>
            {
                new PlugInPropertyDTO("RepositoryURL", url), new PlugInPropertyDTO("Branch", "master"), new PlugInPropertyDTO("DefaultBranch", "master"),
                new PlugInPropertyDTO("PropertyNamespace", "Git.Default"), new PlugInPropertyDTO("BloblessClone", "True")
            };
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                // The name is "r" plus the first 10 hex digits of a new Guid. SkipValidation is
                // set, so an unreachable URL can still be added.
                var repository = new RepositoryDTO("r" + Guid.NewGuid().ToString("N").Substring(0, 10), new PlugInDTO("Git", properties), new EntityDTO(project.Id))
                    { Enabled = true, Interval = 3600, Timeout = 60, CheckoutFiles = true, SkipValidation = true };
                return session.Resolve<IRepositoryService>().AddRepository(repository).Id;
            }
        }

        /// <summary>
        /// LastChangeSetID is compared with GitInitialChangesetLoadStatus.NormalLoad (cast to int)
        /// to tell when the initial load has finished.
        /// </summary>
        private int LastChangeSetId(Guid repositoryId)
        {
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
                return session.Database.Get<Repository>(repositoryId).RepoData.LastChangeSetID;
        }

        private RepositoryStatusDTO Status(Guid repositoryId)
        {
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
                return session.Resolve<IRepositoryService>().GetRepositoryStatusDetails(repositoryId);
        }

        /// <summary>
        /// Returns the comments from the last read, even if Wait ran out of time. Callers then fail
        /// on their own Contains assertion. Wait calls the lambda at least once, so the list is
        /// never null.
        /// </summary>
        private List<string> WaitForChangesets(Guid repositoryId, Func<List<string>, bool> done)
        {
            List<string> comments = null;
            Wait(() =>
            {
                using (var session = _server.SessionFactory.CreateSessionAsSystem())
                    comments = session.Resolve<IRepositoryService>().GetChangesetsForRepository(repositoryId).Select(c => c.Comment).ToList();
                return done(comments);
            });
            return comments;
        }

        internal static bool Wait(Func<bool> done)
        {
            // Checks before each 500 ms sleep, for up to 90 seconds, so a condition that is
            // already true returns at once. It returns false only after the deadline passes.
            for (var stopwatch = Stopwatch.StartNew(); stopwatch.Elapsed < TimeSpan.FromSeconds(90); Thread.Sleep(500))
            {
                if (done())
                    return true;
            }
            return false;
        }

        private static void Link(string program, string link)
        {
            // An existing link is kept, so repeated construction does not run ln again.
            if (File.Exists(link))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            // The target is the first PATH folder that contains the program. First throws if no
            // such folder exists.
            var target = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Select(d => Path.Combine(d, program)).First(File.Exists);
            // ln -sf makes a symbolic link, replacing any file at that path, and the method waits
            // until ln exits.
            using (var ln = Process.Start(new ProcessStartInfo("ln", $"-sf \"{target}\" \"{link}\"") { UseShellExecute = false }))
                ln.WaitForExit();
        }
    }
}
