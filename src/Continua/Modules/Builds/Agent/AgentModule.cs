/*
 * Sets up the agent side of the builds module in phases. OnModuleSetup configures static DTO
 * mappings and protobuf, runs the static plug-in registrations, loads add-ins from the application
 * directory, and registers services on the Autofac builder. OnModuleStart works on the built
 * container: it registers the two agent services with the service directory and schedules three
 * recurring tasks. OnModuleStop does nothing. Start resolves singletons that setup registered, so
 * setup must run first.
 */
using Autofac;
using Continua.API.PlugIns;
using Continua.Common.Services;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.Agent.FileSync;
using Continua.Modules.Builds.Agent.Services;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Continua.Shared.Descriptors;
using Continua.Shared.IoC;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Variables;
using System;

namespace Continua.Modules.Builds.Agent
{
    public class AgentModule
    {
        public void OnModuleSetup(ContainerBuilder builder)
        {
            VariableDTOMappings.ConfigureVariables();
            Shared.Expressions.ExpressionDTOMappings.Configure();

            ProtoConfigure.ConfigureProtoBuf(100);
            Continua.Stepping.ActionRegistration.Register();
            new AgentExtensionLoader(new PluginLogger(Shared.Logging.Log.Write), Shared.Constants.Constants.ApplicationDirectoryPath).LoadAddins();
            ActionRegistration.Register();
            Shared.PropertyCollectors.PropertyCollectorPlugInRegistration.Register();
            Builds.PropertyCollectors.PropertyCollectorPlugInRegistration.Register();
            AgentTypeRegistryRegister.Register();
            MetricCalculatorPlugInRegistration.Register();

            // The SFTP connection is registered twice. Here it goes into the static IoC factory
            // for code that resolves through Shared.IoC, and on the next line into Autofac with
            // the default lifetime, which gives a new instance on each resolve.
            Shared.IoC.IoC<ISFTPConnection>.Register(() => new FileSync.SFTPConnection());

            builder.RegisterType<FileSync.SFTPConnection>().As<ISFTPConnection>();
            builder.RegisterType<SystemTimeProvider>().As<ITimeProvider>().SingleInstance();

            // Because of SingleInstance, all three interfaces resolve to the same proxy object.
            // The build controller on the next line is shared between its two interfaces in the
            // same way.
            builder.RegisterType<AgentCallbackProxy>().As<IAgentCallbackProxy>().As<IStartableSingleton>().As<IStoppableSingleton>().SingleInstance();
            builder.RegisterType<AgentBuildController>().As<IAgentBuildController>().As<IStoppableSingleton>().SingleInstance();
            builder.RegisterType<AgentDescriptorCache>().As<IAgentDescriptorCache>().SingleInstance();
            builder.RegisterType<PropertyCollectionController>().As<IPropertyCollectionController>().SingleInstance();

            // These two services have no lifetime modifier, so Autofac creates a new instance for
            // each resolve.
            builder.RegisterType<AgentService>().As<IAgentService>();
            builder.RegisterType<AgentExecutionService>().As<IAgentExecutionService>();
        }

        public void OnModuleStart(IContainer container)
        {
            var serviceDirectory = container.Resolve<IServiceDirectory>();
            serviceDirectory.RegisterIP<IAgentService, AgentService>();
            serviceDirectory.RegisterIP<IAgentExecutionService, AgentExecutionService>();

            // The registration controller is built by hand from resolved dependencies rather than
            // registered in the container.
            var registration = new RegistrationController(container.Resolve<Shared.Logging.ILogger>(), container.Resolve<IPropertyCollectorCache>());
            var buildController = container.Resolve<IAgentBuildController>();
            var propertyController = container.Resolve<IPropertyCollectionController>();
            // tasks
            var appScheduler = container.Resolve<IApplicationScheduler>();
            // The first TimeSpan differs per task: SecondsBetweenRegistrationOfAgent seconds for
            // registration, 3 seconds for pending builds and 1 minute for property collection
            // timeouts.
            appScheduler.AddTask("Registration", TimeSpan.FromSeconds(Constants.SecondsBetweenRegistrationOfAgent), registration.Register, TimeSpan.FromSeconds(12));
            appScheduler.AddTask("ProcessPending", TimeSpan.FromSeconds(3), buildController.ProcessPending, TimeSpan.FromMinutes(1));
            appScheduler.AddTask("PropertyCollectionTimeout", TimeSpan.FromMinutes(1), propertyController.CheckForStateTimeout, TimeSpan.FromSeconds(30));
        }

        public void OnModuleStop(IContainer container)
        {
        }
    }
}
