/*
 * Unit tests for shared building blocks: plug-in type registration by base type, the file logger's
 * level filtering, filtered string splitting, the application scheduler's repeat-and-stop
 * behaviour, and the Autofac request-logging module. Each test drives one component through its
 * public calls and checks the result it leaves behind: a registry's contents, a log file's lines,
 * a joined list, a run counter, or a later resolution.
 */
using System;
using System.IO;
using System.Threading;
using Autofac;
using Autofac.Core;
using Continua.Shared.Application;
using Continua.Shared.Extensibility;
using Continua.Shared.Extensions;
using Continua.Shared.IoC;
using Continua.Shared.Logging;
using Continua.Stepping.Actions;
using Xunit;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Tests.Foundations
{
    public class FoundationTests
    {
        [Fact]
        public void TypeDiscoveryRegistersOnlyTypesOfItsBase()
        {
            TypeDiscovery<Action>.RegisterPluginType(typeof(GroupAction));

            Assert.Contains(typeof(GroupAction), TypeDiscovery<Action>.GetTypes());
            // FoundationTests does not derive from Action, so registering it throws, and the next
            // assertion checks that the failed call added nothing.
            Assert.Throws<ArgumentException>(() => TypeDiscovery<Action>.RegisterPluginType(typeof(FoundationTests)));
            Assert.DoesNotContain(typeof(FoundationTests), TypeDiscovery<Action>.GetTypes());
        }

        /// <summary>
        /// Each level writes the messages of its own importance and above; only Debug also writes
        /// the debug message, whose "{0}" stays literal because no format arguments are passed.
        /// </summary>
        [Theory]
        [InlineData(Level.Minimal, "high")]
        [InlineData(Level.Normal, "medium|high")]
        [InlineData(Level.Information, "low|medium|high")]
        [InlineData(Level.Debug, "debug {0}|low|medium|high")]
        public void FileLoggerWritesTheMessagesOfItsLevel(Level level, string expected)
        {
            var folder = ProgramRunner.NewFolder();
            var fileLogger = new FileLogger { Level = level, Options = folder };
            ILogger log = new CompositeLogger(new ILogger[] { fileLogger });
            // The settings name "Agent" becomes the log file's prefix, which the read below
            // depends on.
            log.SetUp(new LoggerSettings("Agent", fileLogger));

            log.Debug("Test", "debug {0}");
            log.Information(Importance.Low, "Test", "low");
            log.Warning("Test", "medium");
            log.Error(Importance.High, "Test", "high");

            var lines = File.ReadAllLines(Path.Combine(folder, "Agent-" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
            // Everything up to and including "[Test] " (seven characters) is cut from each line,
            // so "… [Test] high" becomes "high" whatever the logger writes before the category.
            Assert.Equal(expected, string.Join("|", Array.ConvertAll(lines, l => l.Substring(l.IndexOf("[Test] ", StringComparison.Ordinal) + 7))));
        }

        /// <summary>
        /// The include rule drops an entry wherever it stands, also the last one and a lone one, as
        /// the Git plug-in drops ".git" and ".hg" paths from its lists of changed files.
        /// </summary>
        [Theory]
        [InlineData("src/a.cs\n.gitignore\nsrc/b.cs\n.gitmodules", "src/a.cs|src/b.cs")]
        [InlineData(".gitignore", "")]
        public void SplitWithYieldKeepsOnlyTheEntriesItsRuleIncludes(string input, string expected)
        {
            // Both '\n' and '\r' split and empty entries are removed, so CRLF text yields no blank
            // entries; the rule drops ".gitignore" and ".gitmodules" even when one is last or
            // alone.
            var entries = input.SplitWithYield(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries, l => !l.StartsWith(".git"));

            Assert.Equal(expected, string.Join("|", entries));
        }

        [Fact]
        public void SchedulerRepeatsATaskPastFailuresUntilStopped()
        {
            var runs = 0;
            var scheduler = new ApplicationScheduler(Log.Write);
            // The task throws on its first run only; Interlocked is used because it runs on the
            // scheduler's thread while the test reads the count.
            scheduler.AddTask("Count", TimeSpan.FromMilliseconds(10), () => { if (Interlocked.Increment(ref runs) == 1) throw new InvalidOperationException(); }, TimeSpan.Zero);

            scheduler.Start();
            // A count of three proves that runs continued after the first one threw; the 30-second
            // cap makes the test fail rather than hang.
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref runs) >= 3, 30000));
            scheduler.Stop();
            var stoppedAt = Volatile.Read(ref runs);
            // The sleep spans about ten 10 ms intervals, so an unchanged count shows that no run
            // happened after Stop.
            Thread.Sleep(100);

            Assert.Equal(stoppedAt, Volatile.Read(ref runs));
        }

        /// <summary>
        /// Failed resolutions leave no depth behind in the request-logging module, so later ones on
        /// the same thread still resolve.
        /// </summary>
        [Fact]
        public void LogRequestsModuleForgetsTheDepthOfFailedResolutions()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<LogRequestsModule>();
            // This registration throws on every resolve, which Autofac surfaces as
            // DependencyResolutionException.
            builder.Register<IDisposable>(c => throw new InvalidOperationException());
            builder.Register(c => new object());

            using (var container = builder.Build())
            {
                for (var i = 0; i < 20; i++)
                    Assert.Throws<DependencyResolutionException>(() => container.Resolve<IDisposable>());
                // Twenty failures on this thread must leave the module able to resolve this
                // registration afterwards.
                Assert.NotNull(container.Resolve<object>());
            }
        }
    }
}
