using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autofac;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.Agent.FileSync;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Application;
using Continua.Shared.IoC;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Variables;
using Continua.Stepping.Actions;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using ProtoBuf.Meta;
using Xunit;

namespace Continua.Tests.Programs
{
    public class AgentStageTests
    {
        /// <summary>
        /// The agent's stage job, in an application domain of its own that reads the agent's settings
        /// (workspace and logs moved to a test folder) and has the agent program as its entry assembly:
        /// the container built by the agent's start (which stops at RegisterIP), the startable singletons
        /// started, properties collected as the server asks, then a stage sent to Execute with its context
        /// passed through protobuf-net as WCF passes it. The agent's callbacks to the server fail here
        /// (Mono's named-pipe client), so the runner never hears its completion acknowledged: the test
        /// reads the results from the server's share, and the error of a second build, whose extra rule
        /// names an unknown variable, from the agent's log.
        /// </summary>
        [Fact]
        public void AStageSentByTheServerRunsAndSyncsItsWorkspaceBack()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var root = ProgramRunner.NewFolder();
            var share = Path.Combine(root, "share");
            VariableDTOMappings.ConfigureVariables();
            var build = new VariableNamespace("Build", new VariableNamespace("Configuration"));
            build.Add("Greeting", "", "hello", ElementType.Text);
            build.Add("Result", "", "", ElementType.Text);
            VariableUtilities.SerialiseNamespaceHierarchy(build, share);
            foreach (var file in new[] { "a.txt", "sub/b.txt" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(share, "input", file)));
                File.WriteAllText(Path.Combine(share, "input", file), file);
            }

            var config = XDocument.Load(Path.Combine(bin, "Continua.Agent.Service.exe.config"));
            config.Root.Add(new XElement("appSettings", new XElement("add", new XAttribute("key", "Continua.Builds.AgentWorkspacePath"), new XAttribute("value", Path.Combine(root, "agent")))));
            foreach (var logger in config.Descendants("logger"))
                logger.SetAttributeValue("options", Path.Combine(root, "logs"));
            config.Save(Path.Combine(root, "agent.config"));
            var domain = AppDomain.CreateDomain("agent", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = Path.Combine(root, "agent.config") });
            domain.ExecuteAssembly(Path.Combine(bin, "Continua.Agent.Service.exe"), new[] { "-h" });
            domain.SetData("share", share);
            domain.DoCallBack(SendStages);
            // Read as the logger shares its file, so that its writes go on.
            string AgentLog() => string.Concat(Directory.GetFiles(Path.Combine(root, "logs")).Select(f => new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd()));
            SpinWait.SpinUntil(() => AgentLog().Contains("QueryException"), 30000);

            var variables = Path.Combine(share, "__variables");
            var output = Path.Combine(share, "output");
            Assert.Equal("1.8.0.151.Initialising 1.8.0.151 1", domain.GetData("answers"));
            Assert.Equal("False True", domain.GetData("completed"));
            Assert.Contains("<Value>hello world</Value>", File.ReadAllText(Path.Combine(variables, "VariableNamespaces.xml")));
            Assert.Equal(new[] { "a.txt", Path.Combine("sub", "b.txt") }, Directory.GetFiles(output, "*", SearchOption.AllDirectories).Select(f => f.Substring(output.Length + 1)).OrderBy(f => f));
            Assert.Equal(new[] { "VariableNamespaces.xml" }, Directory.GetFiles(variables, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Where(f => !f.EndsWith("_Environment.xml")));
            Assert.Contains("The expression \"%Missing%\\**\" contains errors: Unknown Variable : Missing", AgentLog());
        }

        /// <summary>
        /// In SSH mode the agent's repository cache has hg run plink with the build's login: the password
        /// reaches plink as one quoted argument, as the plink path does.
        /// </summary>
        [Fact]
        public void TheRepositoryCacheHandsPlinkThePasswordAsOneArgument()
        {
            var cache = new AgentRepositoryCache("cache", null, null, null);
            typeof(AgentRepositoryCache).GetMethod("SetSSHCommand", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cache, new object[] { "agent", "pass word" });
            var mercurial = (Continua.Shared.Utils.Mercurial)typeof(AgentRepositoryCache).GetField("_mercurial", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cache);
            Assert.EndsWith("\\plink.exe\\\" -ssh -C -l agent -pw \\\"pass word\\\" -batch\"", mercurial.SSHCommand);
        }

        private sealed class Agent : Continua.Agent.Service.AgentService
        {
            public void Start() => OnStart(new string[0]);
        }

        private static void SendStages()
        {
            try
            {
                new Agent().Start();
            }
            catch (NotSupportedException)
            {
                // The start stops at its first RegisterIP (known limit); the container is built by then.
            }
            var container = RootContainer.ApplicationContainer;
            foreach (var startable in container.Resolve<IEnumerable<IStartableSingleton>>())
                startable.OnApplicationStarting();

            var agent = container.Resolve<IAgentService>();
            var ping = agent.Ping();
            var collector = new PropertyCollectorDTO { Id = Guid.NewGuid(), Namespace = "OS", PlugIn = new PlugInDTO("Operating System") };
            agent.BatchUpdateCollectorsAndInitiateCollection(Guid.NewGuid(), Guid.NewGuid(), new List<PropertyCollectorDTO> { collector }, 1, "1");
            SpinWait.SpinUntil(() => !agent.Ping().EndsWith(".Initialising"), 30000);

            BuildDTOMappings.Configure();
            var stage = new SetVariableAction { Name = "Set Result", Variable = "Result", Values = new[] { "%Greeting% world" }, ExpandVariableReferences = true };
            stage.Next = new IfAction("%Result%", Operator.Equals, "hello world") { Name = "If", FirstChild = new FileCopyAction { Name = "Copy", Source = "input", FilePatterns = new[] { "**" }, Destination = "output" } };
            stage.Next.Next = new ElseAction { Name = "Else", FirstChild = new SetVariableAction { Name = "Set", Variable = "Result", Values = new[] { "else" } } };
            // Build 8 runs the same stage once build 7 has synced, with one more rule naming a variable that does not exist.
            foreach (var (build, rule) in new[] { (7, ""), (8, "\nmissing < %Missing%\\**") })
            {
                var context = new AgentExecutionContextDTO
                {
                    Build = new BuildDTO(build) { ShortId = build.ToString(), UnitTests = new PageableEnumeration<UnitTestDTO>(new[] { new UnitTestDTO { Fixture = "F" } }, 1, 10, 1) },
                    Configuration = new ConfigurationDTO(),
                    Project = new Continua.Common.Services.DataTransferObjects.ProjectDTO(),
                    Stage = new StageDTO { Id = Guid.NewGuid() },
                    TransportContext = new TransportContextDTO { UncPath = (string)AppDomain.CurrentDomain.GetData("share"), LocalAgent = true },
                    WorkspaceRules = Mapping<WorkspaceRule, WorkspaceRuleDTO>.Map(WorkspaceRule.Parse("__variables\\* > __variables\ninput\\** > input\n__variables < __variables\\*\noutput < output\\**" + rule))
                };
                var sent = (AgentExecutionContextDTO)RuntimeTypeModel.Default.DeepClone(context);
                AppDomain.CurrentDomain.SetData("answers", ping + " " + agent.Ping() + " " + sent.Build.UnitTests.Count(t => t.Fixture == "F"));
                var callId = Guid.NewGuid();
                container.Resolve<IAgentExecutionService>().Execute(callId, ActionSerializer.Serialize(stage), sent);
                SpinWait.SpinUntil(() => File.Exists(Path.Combine(context.TransportContext.UncPath, "output", "sub", "b.txt")), 60000);
                // The runner still holds the call (its completion never reaches the server), so the call has not completed.
                if (build == 7)
                    AppDomain.CurrentDomain.SetData("completed", agent.CheckRunningState(callId).callCompleted + " " + agent.CheckRunningState(Guid.NewGuid()).callCompleted);
            }
        }
    }
}
