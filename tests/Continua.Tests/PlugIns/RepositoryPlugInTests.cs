/*
 * Drives the repository plug-ins for Git, the file system, Subversion and Plastic SCM through the
 * same calls the monitor makes, against git repositories built in folders under the test's root
 * and against shell scripts named svn.exe and cm.exe that answer the plug-ins' commands. Each test
 * builds a Poll, which sends the plug-in through a Repository's stored settings, builds an
 * execution context whose server properties name the tool folder, and wraps a cache folder.
 * Initialised and Changesets then call InitialiseRepository and GetNewChangesets under the cache's
 * write lock. Git and Edit run git in a folder and fail the test on any nonzero exit, so setup
 * errors surface with git's own output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Caching;
using Continua.Shared.Logging;
using Xunit;

namespace Continua.Tests.PlugIns
{
    /// <summary>
    /// Repository plug-ins polled as the repository monitor polls them: the stored plug-in settings of a
    /// Repository, a RepositoryExecutionContext with its changeset and branch factories, and the
    /// repository cache folder held under its lock.
    /// </summary>
    public class RepositoryPlugInTests
    {
        /// <summary>
        /// Every source repository, tools folder and cache of this instance is placed under this
        /// folder; xUnit builds one instance per test, so each test gets its own call to NewFolder.
        /// </summary>
        private readonly string _root = ProgramRunner.NewFolder();

        public RepositoryPlugInTests()
        {
            // Runs before every test, ahead of the round trip through stored settings that each
            // Poll makes.
            RepositoryPlugInRegistration.Register();
        }

        [Fact]
        public void GitReportsTheBranchHeadsFirstThenNewCommitsBranchesAndTags()
        {
            var source = NewGitRepository();
            var poll = new Poll(this, GitPlugIn(source)).Initialised();

            // Three polls after initialisation: the first reports only master's head, the second
            // the remaining branch heads, the third nothing; none of them triggers a build, and
            // LastChangeSetID ends at 1.
            var initial = Enumerable.Range(0, 3).Select(i => poll.Changesets()).ToList();

            Assert.Equal(new[] { ("master", "second") }, initial[0].Select(c => (c.Branch.Path, c.Comment)));
            Assert.Equal(new[] { ("feature", "feat"), ("master", "second") }, initial[1].Select(c => (c.Branch.Path, c.Comment)).OrderBy(c => c.Path));
            Assert.All(initial[0].Concat(initial[1]), c => Assert.False(c.TriggerBuild));
            Assert.Empty(initial[2]);
            Assert.Equal(1, poll.Context.LastChangeSetID);

            // Past the initial load, master gets a commit and an annotated tag, and a new branch
            // hotfix gets one commit of its own.
            Edit(source, "a.txt", "3", "third");
            Git(source, "tag -a v2.0 -m release");
            Git(source, "checkout -q -b hotfix");
            Edit(source, "c.txt", "new", "hot");
            var changes = poll.Changesets();

            // Tag changesets are left out so only commits are compared; ordering by branch path
            // puts hotfix first, so commits[0] is hotfix (c.txt Added) and commits[1] is master
            // (a.txt Modified).
            var commits = changes.Where(c => c.TagChangeInfo == null && c.TriggerBuild).OrderBy(c => c.Branch.Path).ToList();
            Assert.Equal(new[] { ("hotfix", "hot", "Ada"), ("master", "third", "Ada") }, commits.Select(c => (c.Branch.Path, c.Comment, c.RepositoryUserName)));
            Assert.Equal(new[] { ("c.txt", RepositoryAction.Added) }, commits[0].ChangesetFiles.Select(f => (f.Name, f.Action)));
            Assert.Equal(new[] { ("a.txt", RepositoryAction.Modified) }, commits[1].ChangesetFiles.Select(f => (f.Name, f.Action)));
            // The master changeset's revision must match the commit id git reports for master;
            // Trim drops git's trailing newline.
            Assert.Equal(Git(source, "rev-parse master").Trim(), commits[1].VCSRevision);
            var tag = Assert.Single(changes, c => c.TagChangeInfo != null);
            Assert.Equal(("v2.0", "release"), (tag.TagChangeInfo.Name, tag.Comment));
            // A further poll with nothing new returns no changesets.
            Assert.Empty(poll.Changesets());
        }

        /// <summary>
        /// A repository past its initial load (the stored last changeset id is 1) with new commits on
        /// master and on two new branches.
        /// </summary>
        [Theory]
        [InlineData(BranchMonitorType.SingleBranch, null, new[] { "master" })]
        [InlineData(BranchMonitorType.ByPattern, "^release/", new[] { "master", "release/2" })]
        public void GitKeepsTheChangesetsOfTheMonitoredBranches(BranchMonitorType monitor, string pattern, string[] branches)
        {
            var source = NewGitRepository();
            var plugIn = GitPlugIn(source);
            plugIn.BranchMonitorType = monitor;
            plugIn.BranchPattern = pattern;
            var poll = new Poll(this, plugIn).Initialised();
            // A stored last changeset id of 1 marks the initial load as done, so the commits below
            // are reported as new.
            poll.Context.LastChangeSetID = 1;

            // hotfix and release/2 both branch from master after its new commit, and each adds a
            // file named after the branch with '/' replaced by '-', e.g. release-2.txt.
            Edit(source, "a.txt", "3", "third");
            foreach (var branch in new[] { "hotfix", "release/2" })
            {
                Git(source, "checkout -q -b " + branch + " master");
                Edit(source, branch.Replace('/', '-') + ".txt", "x", "on " + branch);
            }

            // Only triggering changesets count: SingleBranch expects master alone, and ByPattern
            // with "^release/" expects master and release/2; hotfix is expected in neither case.
            Assert.Equal(branches, poll.Changesets().Where(c => c.TriggerBuild).Select(c => c.Branch.Path).Distinct().OrderBy(b => b));
        }

        /// <summary>
        /// A post-checkout script outside every repository cache folder, given one argument and run after
        /// each checkout by the shell beside git (here a link named sh.exe to bash). The test's App.config sets
        /// Continua.ExecuteRepositoryServerSideScripts to AlwaysExceptRepositoryCacheFolders.
        /// </summary>
        [Fact]
        public void GitRunsAPostCheckoutScriptFromOutsideTheCacheFolders()
        {
            // The script writes each of its arguments on its own line to a file at its own path
            // plus ".args". The space in its name means the path has to reach the shell as one
            // argument.
            var script = Path.Combine(ProgramRunner.NewFolder(), "post checkout.sh");
            File.WriteAllText(script, "printf '%s\\n' \"$@\" > \"$0.args\"\n");
            var plugIn = GitPlugIn(NewGitRepository());
            plugIn.PostCheckoutScript = script;
            plugIn.ScriptArguments = "x";
            var poll = new Poll(this, plugIn).Initialised();
            // The tools folder already exists because the Poll above was built without server
            // properties; sh.exe is linked beside the git.exe link there.
            using (var link = Process.Start(new ProcessStartInfo("ln", $"-s /bin/bash \"{Path.Combine(_root, "tools", "sh.exe")}\"") { UseShellExecute = false }))
                link.WaitForExit();
            // The first changeset of the initial poll is master's head, and that is what is
            // checked out.
            var head = poll.Changesets()[0];

            poll.Cache.WithLock(LockType.Write, cache => Assert.True(poll.Repository.PlugIn.UpdateToChangeset(poll.Context, cache, head)));

            // A single line "x" shows that ScriptArguments arrived as exactly one argument.
            Assert.Equal(new[] { "x" }, File.ReadAllLines(script + ".args"));
        }

        /// <summary>
        /// The runner initialises the repository through its plug-in; when that fails (here: no
        /// server property names the folder of git) the repository is left errored with the reason.
        /// </summary>
        [Fact]
        public void AFailedInitialisationLeavesTheRepositoryErroredWithTheReason()
        {
            // An empty dictionary, unlike null, skips the tools folder, so no "Git.Default.Path"
            // property exists and initialisation has no folder for git.
            var poll = new Poll(this, GitPlugIn(NewGitRepository()), new Dictionary<string, string>());
            var runner = new RepositoryRunner(Log.Write, poll.Context, poll.Repository, poll.Cache);

            poll.Cache.WithLock(LockType.Write, cache => Assert.False(runner.CheckInitialisation()));

            Assert.Equal(RepositoryState.ErroredInitialising, poll.Repository.GetState());
            Assert.Contains("'Git.Default' does not have a value", poll.Repository.CurrentOperation);
            // A second check on the errored repository returns false as well.
            poll.Cache.WithLock(LockType.Write, cache => Assert.False(runner.CheckInitialisation()));
        }

        [Fact]
        public void FileSystemReportsAddedModifiedAndDeletedFilesOnce()
        {
            var source = Path.Combine(_root, "source");
            Directory.CreateDirectory(source);
            var poll = new Poll(this, new FileSystemRepositoryPlugIn { DirectoryPath = source, Recursive = true });

            // An empty source folder yields one initial changeset on branch "default", and the
            // next poll yields none.
            var initial = Assert.Single(poll.Changesets());
            Assert.Equal(("default", "Continua CI initial changeset detection"), (initial.Branch.Path, initial.Comment));
            Assert.Empty(poll.Changesets());

            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "1");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "1");
            File.WriteAllText(Path.Combine(source, "sub", "skip.log"), "1");
            // The exclude pattern is set just before this poll, so sub/skip.log is dropped and
            // only a.txt and sub/b.txt are reported as added.
            poll.Context.PathExcludePatterns = "**/*.log";
            Assert.Equal(new[] { ("a.txt", RepositoryAction.Added), ("b.txt", RepositoryAction.Added) }, Files(Assert.Single(poll.Changesets())));
            // Added files are copied into the cache folder with their subfolder kept.
            Assert.Equal("1", File.ReadAllText(Path.Combine(poll.Cache.Folder, "sub", "b.txt")));

            File.WriteAllText(Path.Combine(source, "a.txt"), "changed");
            // The write time is moved a minute ahead so that a.txt's time differs from the one
            // seen at the last poll.
            File.SetLastWriteTimeUtc(Path.Combine(source, "a.txt"), DateTime.UtcNow.AddMinutes(1));
            File.Delete(Path.Combine(source, "sub", "b.txt"));
            File.WriteAllText(Path.Combine(source, "c.txt"), "1");
            // All three changes arrive in one changeset; Files sorts them by name.
            Assert.Equal(new[] { ("a.txt", RepositoryAction.Modified), ("b.txt", RepositoryAction.Deleted), ("c.txt", RepositoryAction.Added) }, Files(Assert.Single(poll.Changesets())));
            // The deletion is carried into the cache folder too.
            Assert.False(File.Exists(Path.Combine(poll.Cache.Folder, "sub", "b.txt")));
            Assert.Empty(poll.Changesets());
        }

        [Fact]
        public void FileSystemWithoutRecursionIgnoresSubfoldersAndRefusesAMissingFolder()
        {
            var source = Path.Combine(_root, "flat");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "1");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "1");
            // Recursive is left unset, so sub/b.txt must not be reported.
            var poll = new Poll(this, new FileSystemRepositoryPlugIn { DirectoryPath = source });

            Assert.Equal(new[] { ("a.txt", RepositoryAction.Added) }, Files(Assert.Single(poll.Changesets())));

            var missing = new Poll(this, new FileSystemRepositoryPlugIn { DirectoryPath = Path.Combine(_root, "missing") });
            // Building the Poll does not fail on the missing folder; the ValidationException comes
            // from the first poll.
            Assert.Contains("does not point to an existing directory", Assert.Throws<Shared.Exceptions.ValidationException>(() => missing.Changesets()).Message);
        }

        /// <summary>
        /// A working copy that svn still finds too old after each upgrade: the checkout is tried once
        /// more after the upgrade, then fails. svn.exe here is a script answering each checkout with
        /// svn's upgrade error (the fifth passes, so that a retry loop ends).
        /// </summary>
        [Fact]
        public void SubversionRetriesACheckoutOnceAfterAnUpgrade()
        {
            var tools = Path.Combine(_root, "svn");
            var svn = Path.Combine(tools, "svn.exe");
            Directory.CreateDirectory(tools);
            // The script exits 0 for any command but checkout. Each checkout appends a line to
            // svn.exe.checkouts and, until that file holds five lines, prints svn's upgrade error
            // and exits 1.
            File.WriteAllText(svn, "#!/bin/sh\n[ \"$1\" = checkout ] || exit 0\necho >> \"$0.checkouts\"\n[ $(wc -l < \"$0.checkouts\") -ge 5 ] && exit 0\n" +
                "echo \"svn: E155036: Please see the 'svn upgrade' command\" >&2\nexit 1\n");
            // The mark lets the script be run directly as a program.
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", $"+x \"{svn}\"") { UseShellExecute = false }))
                chmod.WaitForExit();
            var plugIn = new SubversionRepositoryPlugIn { RepositoryURL = "svn://localhost/repo", DefaultBranch = "trunk", BranchesPath = "branches", TagsPath = "tags", PropertyNamespace = "Subversion" };
            // The property name is PropertyNamespace plus ".Path", in the same way Poll sets
            // "Git.Default.Path" for Git.
            var poll = new Poll(this, plugIn, new Dictionary<string, string> { { "Subversion.Path", tools } });

            poll.Cache.WithLock(LockType.Write, cache => Assert.False(poll.Repository.PlugIn.InitialiseRepository(poll.Context, cache)));

            // Two lines mean two checkouts: the first and the single retry after the upgrade. A
            // loop of retries would have reached the fifth and passed.
            Assert.Equal(2, File.ReadAllLines(svn + ".checkouts").Length);
        }

        /// <summary>
        /// A Plastic SCM 4 log whose items name one path in the workspace and one repository path.
        /// cm.exe here is a script answering "version" and "log" (the log in the custom XML that the
        /// plug-in asks the older clients for) and passing every other command.
        /// </summary>
        [Fact]
        public void PlasticSCM4KeepsItemPathsOutsideTheWorkspace()
        {
            var tools = Path.Combine(_root, "plastic");
            var cm = Path.Combine(tools, "cm.exe");
            Directory.CreateDirectory(tools);
            var plugIn = new PlasticSCMRepositoryPlugin { ServerURL = "localhost:8087", Repository = "repo", Branch = "/main", PropertyNamespace = "PlasticSCM" };
            var poll = new Poll(this, plugIn, new Dictionary<string, string> { { "PlasticSCM.Path", tools } });
            // The cache folder's absolute path is written into the scripted log, so that one item
            // names a path inside the workspace.
            Directory.CreateDirectory(poll.Cache.Folder);
            // For "version" the script prints a 4.x version; for "log" it prints one revision,
            // numbered 2, with a changed item under the cache folder and an added item at a
            // repository path. Every command exits 0.
            File.WriteAllText(cm, "#!/bin/sh\n[ \"$1\" = version ] && echo 4.1.10.0\n[ \"$1\" = log ] && echo \"<revision><cs>2</cs><branch>/main</branch><owner>ada</owner>" +
                "<datetime>2026-01-02 10:00:00</datetime><comment>c</comment><items><item><type>C</type><path>" + poll.Cache.Folder + "/lib/b.cs</path></item>" +
                "<item><type>A</type><path>/src/a.cs</path></item></items></revision>\"\nexit 0\n");
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", $"+x \"{cm}\"") { UseShellExecute = false }))
                chmod.WaitForExit();
            // The stored id of 1 is below the log's revision 2.
            poll.Context.LastChangeSetID = 1;

            var files = Assert.Single(poll.Changesets()).ChangesetFiles.Select(f => (f.RelativePath, f.Name));

            // The workspace path loses its cache-folder prefix and becomes /lib, while the
            // repository path /src/a.cs is kept as given.
            Assert.Equal(new[] { ("/lib", "b.cs"), ("/src", "a.cs") }, files);
        }

        /// <summary>
        /// Sorting by name keeps the assertions independent of the order in which the plug-in
        /// reports files.
        /// </summary>
        private static IEnumerable<(string, RepositoryAction)> Files(IChangeset changeset) => changeset.ChangesetFiles.Select(f => (f.Name, f.Action)).OrderBy(f => f.Name);

        /// <summary>
        /// The namespace "Git.Default" matches the "Git.Default.Path" server property that Poll
        /// supplies by default, and tags are reported as changesets of their own.
        /// </summary>
        private static GitRepositoryPlugIn GitPlugIn(string source) => new GitRepositoryPlugIn
        {
            RepositoryURL = "file://" + source,
            Branch = "master",
            DefaultBranch = "master",
            PropertyNamespace = "Git.Default",
            TagMonitoringMode = TagsMode.DetectAndListAsNewChangeset,
            // A blobless clone is read through the git program. A full clone is read through
            // LibGit2Sharp, whose native libgit2 needs OpenSSL 1.0, which this platform lacks.
            BloblessClone = TrueFalseDefault.True
        };

        /// <summary>
        /// A repository with two commits on master, the tag v1.0 and a branch "feature".
        /// </summary>
        private string NewGitRepository()
        {
            // A GUID in the name keeps several repositories under one test root apart.
            var folder = Path.Combine(_root, "git-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Git(folder, "init -q -b master");
            // A blobless clone fetches with a filter, and the source only serves such fetches with
            // uploadpack.allowFilter set.
            Git(folder, "config uploadpack.allowFilter true");
            // Commits need an author, and the first test reads it back as RepositoryUserName.
            Git(folder, "config user.name Ada");
            Git(folder, "config user.email ada@localhost");
            // The resulting history has a.txt committed twice on master, v1.0 tagging the second
            // commit, and feature adding b.txt from there; master is checked out again at the end.
            Edit(folder, "a.txt", "1", "first");
            Edit(folder, "a.txt", "2", "second");
            Git(folder, "tag v1.0");
            Git(folder, "checkout -q -b feature");
            Edit(folder, "b.txt", "1", "feat");
            Git(folder, "checkout -q master");
            return folder;
        }

        /// <summary>
        /// The message goes inside double quotes on git's command line, so it must not contain one
        /// itself.
        /// </summary>
        internal static void Edit(string folder, string file, string text, string message)
        {
            File.WriteAllText(Path.Combine(folder, file), text);
            Git(folder, "add -A");
            Git(folder, "commit -q -m \"" + message + "\"");
        }

        internal static string Git(string folder, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // The returned text is standard output followed by standard error; the rev-parse
                // caller trims it to get the commit id.
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Any nonzero exit fails the test, with the command and everything it printed.
                Assert.True(process.ExitCode == 0, "git " + arguments + ": " + output);
                return output;
            }
        }

        /// <summary>
        /// One repository as the monitor holds it. The plug-in goes through the Repository's stored
        /// settings (XML) and back. The server's "Git.Default" property collector reports the folder of
        /// git.exe; here that folder holds a link named git.exe to this machine's git.
        /// </summary>
        private sealed class Poll
        {
            public Poll(RepositoryPlugInTests test, RepositoryPlugIn plugIn, Dictionary<string, string> serverProperties = null)
            {
                // Storing the plug-in in a throwaway Repository yields its settings string. The
                // kept Repository receives only that string, so every setting the tests use comes
                // back from storage.
                var stored = new Repository("repo", plugIn).RepoData.PlugInString;
                // The eight hex characters of ShortId also name the cache folder, cache-<ShortId>.
                Repository = new Repository { Name = "repo", ShortId = Guid.NewGuid().ToString("N").Substring(0, 8) };
                Repository.RepoData.PlugInString = stored;
                // Null selects the default: a tools folder under the test root holding a git.exe
                // link. It is created by the first such Poll and reused by later ones.
                if (serverProperties == null)
                {
                    var tools = Path.Combine(test._root, "tools");
                    if (!Directory.Exists(tools))
                    {
                        Directory.CreateDirectory(tools);
                        // The first PATH directory holding a file named git is used; First throws
                        // if there is none.
                        var git = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Select(d => Path.Combine(d, "git")).First(File.Exists);
                        using (var link = Process.Start(new ProcessStartInfo("ln", $"-s \"{git}\" \"{Path.Combine(tools, "git.exe")}\"") { UseShellExecute = false }))
                            link.WaitForExit();
                    }
                    serverProperties = new Dictionary<string, string> { { "Git.Default.Path", tools } };
                }
                Context = new RepositoryExecutionContext(Repository, serverProperties, false, Repository.RepoData, Repository.Id, Repository.ShortId, 60, null, true, null);
                // Cancellation tokens are set before any plug-in call uses the context.
                Context.SetCancellationTokens();
                Cache = new RepositoryCache(Repository.Id, Path.Combine(test._root, "cache-" + Repository.ShortId), null, null, Log.Write);
            }

            public Repository Repository { get; }
            public RepositoryExecutionContext Context { get; }
            public RepositoryCache Cache { get; }

            /// <summary>
            /// As the repository runner initialises a repository without a valid working copy.
            /// </summary>
            public Poll Initialised()
            {
                // Initialisation must succeed, and returning this lets a test chain the call onto
                // the constructor.
                Cache.WithLock(LockType.Write, cache => Assert.True(Repository.PlugIn.InitialiseRepository(Context, cache)));
                return this;
            }

            public List<IChangeset> Changesets()
            {
                var changesets = new List<IChangeset>();
                // AddRange enumerates the plug-in's changesets while the write lock is still held,
                // so the returned list is complete once the lock is released.
                Cache.WithLock(LockType.Write, cache => changesets.AddRange(Repository.PlugIn.GetNewChangesets(Context, cache)));
                return changesets;
            }
        }
    }
}
