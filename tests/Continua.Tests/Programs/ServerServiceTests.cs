using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Continua.Migrations;
using Continua.Tests.Migrations;
using Xunit;

namespace Continua.Tests.Programs
{
    /// <summary>
    /// The server program under Mono, run from a folder that links the built program and holds its
    /// configuration pointed at a database the test creates.
    /// </summary>
    public class ServerServiceTests
    {
        /// <summary>
        /// The program's own classes stand in the program only, not also in the library it
        /// references (which would make every reference to them ambiguous).
        /// </summary>
        [Fact]
        public void TheProgramsClassesStandInTheProgramOnly()
        {
            Assert.Equal("Continua.Server.Service", typeof(Continua.Server.Service.ServerService).Assembly.GetName().Name);
            Assert.Null(typeof(Continua.Modules.Builds.BuildsServerModule).Assembly.GetType("Continua.Server.Service.Program"));
        }

        [Fact]
        public void MigrateAppliesEveryVersionOnceAndReportsEach()
        {
            using (var database = new MigrationRunnerTests.TestDatabase())
            {
                var exe = ServerFolder(database.ConnectionString);

                var (exitCode, output) = ProgramRunner.Run(exe, Path.GetDirectoryName(exe), "--migrate");
                Assert.Equal(0, exitCode);
                Assert.Contains("294: Continua_1_0294 migrated", output);
                Assert.Contains(294L, database.Query<long>("select version from versioninfo"));

                (exitCode, output) = ProgramRunner.Run(exe, Path.GetDirectoryName(exe), "-m");
                Assert.Equal(0, exitCode);
                Assert.DoesNotMatch(@"\d+: \S+ migrated", output);
                Assert.Contains("Database migrations completed.", output);
            }
        }

        /// <summary>
        /// Console mode sets up the server module on the migrated database and starts it: the
        /// broker starts and the services register until the first TCP registration, which stops
        /// at the certificate key that is not part of this build; the server then shuts down.
        /// </summary>
        [Fact]
        public void ConsoleModeSetsUpTheModuleRegistersItsServicesAndStops()
        {
            using (var database = new MigrationRunnerTests.TestDatabase())
            {
                MigrationRunner.Execute(MigrationRunner.DatabaseType.Postgres, database.ConnectionString, null, (type, message) => { });
                var exe = ServerFolder(database.ConnectionString);
                var folder = Path.GetDirectoryName(exe);

                var startInfo = new ProcessStartInfo("script", "-qec \"mono Continua.Server.Service.exe -c\" /dev/null")
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                var output = new StringBuilder();
                using (var process = Process.Start(startInfo))
                {
                    process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                    process.BeginOutputReadLine();

                    var deadline = DateTime.UtcNow.AddSeconds(90);
                    while (DateTime.UtcNow < deadline && !process.HasExited && !Printed(output, "has started") && !Printed(output, "Stopping..."))
                        Thread.Sleep(200);
                    try
                    {
                        process.StandardInput.Write("q");
                        process.StandardInput.Flush();
                    }
                    catch (IOException)
                    {
                        // The server already stopped by itself.
                    }
                    Assert.True(process.WaitForExit(60000), "The server did not stop.");
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }

                var console = output.ToString();
                Assert.Contains("Service: Continua.", console);
                Assert.Contains("Application is being set up.", console);
                Assert.Contains("Stopping...", console);
                Assert.Contains("Application is shutting down.", console);

                var log = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "Logs"), "Continua-*.log")[0]);
                Assert.Contains("Starting message broker", log);
                Assert.Contains("Registering service: BuildService", log);
                Assert.Contains("Registering service: AgentCallbackService", log);
                Assert.Contains("NotSupportedException: The certificate key derivation is not part of this build.", log);
            }
        }

        /// <summary>
        /// A new folder with links to the test's output folder, the program copied and its
        /// configuration's connection string replaced.
        /// </summary>
        private static string ServerFolder(string connectionString)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            var folder = ProgramRunner.NewFolder();
            Process.Start(new ProcessStartInfo("sh", $"-c 'ln -s \"{bin}\"/* \"{folder}\"/'") { UseShellExecute = false }).WaitForExit();
            foreach (var name in new[] { "Continua.Server.Service.exe", "Continua.Server.Service.exe.config", "Logs" })
                if (File.Exists(Path.Combine(folder, name)) || Directory.Exists(Path.Combine(folder, name)))
                    File.Delete(Path.Combine(folder, name));
            File.Copy(Path.Combine(bin, "Continua.Server.Service.exe"), Path.Combine(folder, "Continua.Server.Service.exe"));
            var config = File.ReadAllText(Path.Combine(bin, "Continua.Server.Service.exe.config"));
            config = Regex.Replace(config, "(<property name=\"connection.connection_string\">)[^<]*", m => m.Groups[1].Value + connectionString);
            File.WriteAllText(Path.Combine(folder, "Continua.Server.Service.exe.config"), config);
            return Path.Combine(folder, "Continua.Server.Service.exe");
        }

        private static bool Printed(StringBuilder output, string text)
        {
            lock (output)
                return output.ToString().Contains(text);
        }
    }
}
