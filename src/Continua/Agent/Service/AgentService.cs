/*
 * Configures the agent as a service. Command-line parsing selects the run mode and the install
 * credentials. Startup types register the scheduler and the property collector cache, and
 * initialisation adds the agent module, the AgentApplication and the service directory to the
 * container that is already built. Every run mode passes validation.
 */
namespace Continua.Agent.Service
{
    using System.Collections.Generic;
    using Autofac;
    using Continua.Modules.Builds.Agent;
    using Continua.Service.Common;
    using Mono.Options;
    using Shared.Application;
    using Shared.Application.Services;
    using Shared.Configuration;
    using Shared.Logging;
    using Shared;

    public class AgentService : ApplicationServiceBase
    {
        protected override bool ValidateRunMode(RunMode mode)
        {
            // We need to be able to register, or start for testing purposes
            return true;
        }

        protected override IEnumerable<string> ParseArgs(ref RunMode runmode, string[] args, out OptionSet p)
        {
            // The option lambdas cannot capture a ref parameter, so they write to this local,
            // which is copied back after parsing. When several mode flags are given, the last one
            // parsed wins, so "-i -c" gives Console.
            var mode = runmode;
            {
                p = new OptionSet
                {
                    { "i|install", "Install as service.", o => mode = RunMode.Install },
                    { "u|uninstall", "Uninstall service.", o => mode = RunMode.Uninstall },
                    { "c|console", "Run in a console window.", o => mode = RunMode.Console },
                    { "h|help", "Show this message and exit.", o => mode = RunMode.Help },
                    { "user=", "User to install service under.", o => InstallUser = o },
                    { "password=", "Password for the user specified using th -user option.", o => InstallPassword = o }
                };
            }

            // Parse returns the arguments that matched no option, and they are handed back to the
            // caller.
            var unhandled = p.Parse(args);
            runmode = mode;

            return unhandled;
        }

        protected override void RegisterStartupTypes(ContainerBuilder builder)
        {
            builder.RegisterType<ApplicationScheduler>().As<IApplicationScheduler>().SingleInstance();

            builder.RegisterType<PropertyCollectorCache>()
                .As<IPropertyCollectorCache>()
                .SingleInstance();
        }

        protected override bool OnInitialise(IContainer container)
        {
            // A fresh builder collects the new registrations, and Update adds them to the
            // container passed in instead of building a second container.
            var builder = new ContainerBuilder();

            var log = container.Resolve<ILogger>();
            log.Information("Startup", "Starting {0} version {1}. Service: {2}.",
                new object[] { "Continua", Shared.Constants.Constants.ProductVersion, Name });

            builder.RegisterType<AgentModule>();

            // AsImplementedInterfaces makes the single AgentApplication resolvable as
            // IApplication, IApplicationState and IStoppable. Its constructor hooks assembly
            // resolution, so that happens on first resolution.
            builder.Register((ctx, p) => new AgentApplication(ctx.Resolve<AgentModule>(), ctx.Resolve<ILogger>(), ctx.Resolve<IApplicationScheduler>()))
                .SingleInstance()
                .AsImplementedInterfaces();

            builder.Register((ctx, p) =>
                {
                    // The factory runs on first resolution, reading the endpoint port from the
                    // configuration current at that time and passing in the outer container.
                    return new ServiceDirectory(container, AppConfig.Current.Endpoints.Port, log);
                })
                .As<IServiceDirectory>()
                .SingleInstance();

            builder.Update(container);

            return true;
        }
    }
}
