using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Continua.Tests.Programs
{
    public class AgentServiceTests
    {
        [Fact]
        public void HelpListsTheRunModes()
        {
            var (exitCode, output) = ProgramRunner.Run("Continua.Agent.Service.exe", AppDomain.CurrentDomain.BaseDirectory, "-h");

            Assert.Equal(0, exitCode);
            Assert.Contains("Options:", output);
            Assert.Contains("-c, --console", output);
            Assert.Contains("-i, --install", output);
            Assert.Contains("-u, --uninstall", output);
        }

        /// <summary>
        /// Console mode reads 'q' from the console, so the agent runs under a pseudo-terminal (script). It builds
        /// its container, sets up and starts the agent module, which registers the agent's WCF services, and stops
        /// on 'q'. Under Mono the start ends before the services open (the certificate key is not part of this
        /// build, and Mono does not implement net.tcp with TransportWithMessageCredential): the agent reports the
        /// failure and stops by itself, as its code does.
        /// </summary>
        [Fact]
        public void ConsoleModeRegistersItsServicesAndStops()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var logs = Path.Combine(folder, "Logs");
            if (Directory.Exists(logs))
                Directory.Delete(logs, true);

            var startInfo = new ProcessStartInfo("script", "-qec \"mono Continua.Agent.Service.exe -c\" /dev/null")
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

                var deadline = DateTime.UtcNow.AddSeconds(60);
                while (DateTime.UtcNow < deadline && !process.HasExited && !Printed(output, "has started") && !Printed(output, "Stopping..."))
                    Thread.Sleep(200);
                try
                {
                    process.StandardInput.Write("q");
                    process.StandardInput.Flush();
                }
                catch (IOException)
                {
                    // The agent already stopped by itself.
                }
                Assert.True(process.WaitForExit(60000), "The agent did not stop.");
                process.WaitForExit();
            }

            var console = output.ToString();
            Assert.Contains("Service: ContinuaAgent.", console);
            Assert.Contains("Application is being set up.", console);
            Assert.Contains("Stopping...", console);
            Assert.Contains("Application is shutting down.", console);

            var log = File.ReadAllText(Directory.GetFiles(logs, "ContinuaAgent-*.log")[0]);
            Assert.Contains("Application is starting.", log);
            Assert.Contains("Registering service: AgentService", log);
        }

        private static bool Printed(StringBuilder output, string text)
        {
            lock (output)
                return output.ToString().Contains(text);
        }
    }
}
