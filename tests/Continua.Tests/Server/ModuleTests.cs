using System;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Autofac;
using Autofac.Core;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Xunit;

namespace Continua.Tests.Server
{
    [Collection("Server")]
    public class ModuleTests
    {
        /// <summary>
        /// The registrations that cannot resolve yet, each with the first service it needs that no
        /// class implements yet. The list shrinks as the classes land.
        /// </summary>
        private static readonly string[] NotYetResolvable =
        {
            "AgentCallbackService: Continua.Modules.Builds.Agents.IServerAgentController",
            "AgentRegistrationService: Continua.Modules.Builds.Agents.IServerAgentManager",
            "ArtifactService: Continua.Modules.Builds.IBuildController",
            "ArtifactTransferService: Continua.Modules.Builds.IBuildController",
            "BuildExpirationPolicyService: Continua.Modules.Builds.Agents.IServerAgentController",
            "BuildLogService: Continua.Modules.Builds.IBuildController",
            "BuildService: Continua.Modules.Builds.IBuildController",
            "BuildUIService: Continua.Modules.Builds.Agents.IServerAgentCompatibilityCache",
            "ConfigurationService: Continua.Modules.Builds.Agents.IServerAgentManager",
            "FileStreamingService: Continua.Modules.Builds.IBuildController",
            "ImportExportService: Continua.Modules.Builds.IBuildController",
            "IssueService: Continua.Modules.Builds.IBuildController",
            "RepositoryService: Continua.Modules.Builds.IBuildController",
            "TriggerService: Continua.Modules.Builds.Agents.IServerAgentManager",
            "UnitTestService: Continua.Modules.Builds.IBuildController",
        };

        private readonly ServerFixture _server;

        public ModuleTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Every service contract the module registers resolves in a service call's scope, as
        /// ContinuaDIInstanceProvider resolves it, and every startable and stoppable singleton
        /// resolves from the root.
        /// </summary>
        [Fact]
        public void EveryServiceAndSingletonTheModuleRegistersResolves()
        {
            using (var scope = _server.Container.BeginLifetimeScope(b => b.RegisterInstance(new WcfUser("admin")).As<IWcfUser>()))
            {
                var contracts = _server.Container.ComponentRegistry.Registrations.SelectMany(r => r.Services).OfType<TypedService>()
                    .Select(s => s.ServiceType).Where(t => t.IsInterface && t.IsDefined(typeof(ServiceContractAttribute), false)).Distinct().ToList();
                Assert.Contains(typeof(Modules.Builds.Common.Services.Contracts.IBuildService), contracts);

                var failed = contracts.SelectMany(c => _server.Resolve(c, scope))
                    .Concat(_server.Resolve(typeof(IStartableSingleton))).Concat(_server.Resolve(typeof(IStoppableSingleton)))
                    .Where(r => r.Error != null).Select(r => r.Registration.Activator.LimitType.Name + ": " + Missing(r.Error))
                    .Distinct().OrderBy(f => f).ToList();
                Assert.True(NotYetResolvable.SequenceEqual(failed), string.Join("\n", failed));
            }
        }

        /// <summary>
        /// The service that the innermost resolution failed on.
        /// </summary>
        private static string Missing(Exception error)
        {
            while (error.InnerException is DependencyResolutionException)
                error = error.InnerException;
            return Regex.Match(error.Message, @"Cannot resolve parameter '(\S+) ").Groups[1].Value;
        }
    }
}
