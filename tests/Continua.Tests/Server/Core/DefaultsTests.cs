using System;
using System.Linq;
using System.Threading;
using Autofac;
using Continua.Common.Services.Contracts;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Properties;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Tests.Server.Configurations;
using Xunit;

namespace Continua.Tests.Server
{
    [Collection("Server")]
    public class DefaultsTests
    {
        private readonly ServerFixture _server;

        public DefaultsTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// The module's start (the fixture runs it) stores the fixed and default collectors, of which
        /// the agents are sent those that run on agents, and the default issue connectors; a second
        /// start adds none and keeps a user's change to a default, which a revert brings back.
        /// </summary>
        [Fact]
        public void TheStartStoresTheDefaultsOnceAndKeepsAUsersChange()
        {
            using (var scope = _server.Container.BeginLifetimeScope())
            {
                var core = scope.Resolve<ICoreService>();
                var collectors = core.GetPropertyCollectors().ToList();
                Assert.Equal(PropertyCollectorRunOn.Agent, Assert.Single(collectors, c => c.Namespace == "ServerFileTransport").RunOn);
                Assert.Contains(collectors, c => c.Namespace == "Mercurial.Default" && c.RunOn == PropertyCollectorRunOn.Server);
                var bash = Assert.Single(collectors, c => c.Namespace == "Bash.Default");
                Assert.False(bash.UserCreated);
                var sent = scope.Resolve<IPropertyCollectorManager>().GetPropertyCollectors(false);
                Assert.Equal(new[] { "Env", "LocalDataFolder", "OS", "ServerFileTransport" }, sent.Where(c => c.PlugIn is NonEditablePropertyCollectorPlugin).Select(c => c.Namespace));
                var agents = scope.Resolve<IAgentRegistrationService>();
                var hostname = "defaults-agent-" + Guid.NewGuid().ToString("N");
                var version = Continua.Shared.Constants.Constants.ProductVersion.ToString();
                agents.Authorize(agents.RegisterV3(hostname, 1, version, false, null));
                agents.RegisterV3(hostname, 1, version, false, null);
                Assert.True(SpinWait.SpinUntil(() => _server.ReadLog().Contains("sending property collectors to agent '" + hostname + "'"), 60000));
                Assert.Subset(scope.Resolve<IIssueService>().GetIssueConnectors().Select(c => c.Name).ToHashSet(),
                    new[] { "GitHub-Default", "Bitbucket-Default", "Kiln-Default", "CodePlex-Hg-Default", "CodePlex-Git-Default", "TFS-Default" }.ToHashSet());

                bash.PlugIn.Properties.Single(p => p.Name == "Executable").Value = "bash";
                Assert.True(core.SavePropertyCollector(bash).IsOverridden);
                BuildsServerModule.CreateDefaults(_server.Container);
                Assert.Equal(collectors.Count, core.GetPropertyCollectors().Count());
                Assert.Equal("bash", core.GetPropertyCollectorById(bash.Id).PlugIn.Properties.Single(p => p.Name == "Executable").Value);
                var reverted = core.RevertPropertyCollector(bash.Id);
                Assert.False(reverted.IsOverridden);
                Assert.Equal("bash.exe", reverted.PlugIn.Properties.Single(p => p.Name == "Executable").Value);
            }
        }

        /// <summary>
        /// The .NET release list beside the program: the start stores the dotnet actions' default runtime
        /// collectors, one per listed runtime (the mapping's id) besides the Default one, and the DotNet
        /// Build action the server serves offers the listed runtime and SDK versions.
        /// </summary>
        [Fact]
        public void TheDotNetReleaseListGivesTheDotNetActionsTheirCollectorsAndVersions()
        {
            var project = ConfigurationTests.NewProject(_server);
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var collectors = session.Resolve<ICoreService>().GetPropertyCollectors().ToList();
                Assert.Contains(collectors, c => c.Namespace == "NetCore.App.Default");
                var runtime = Assert.Single(collectors, c => c.Namespace == "NetCore.App.2.2.0");
                Assert.Equal((new Guid("74c49edc-4c49-4726-a22e-5ae0e89c1ddf"), PropertyCollectorRunOn.Agent), (runtime.Id, runtime.RunOn));
                var action = session.Resolve<IConfigurationService>().GetActionByName(ConfigurationTests.NewConfiguration(session, project, "DotNet"), "DotNet Build");
                Assert.Contains("NetCore.App.2.2.0", action.Properties.Single(p => p.PropertyName == "PropertyNamespace").ValueOptions.Select(o => o.Id));
                Assert.Contains("2.2.100", action.Properties.Single(p => p.PropertyName == "SdkVersion").ValueOptions.Select(o => o.Id));
            }
        }
    }
}
