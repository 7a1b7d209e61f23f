using Autofac;
using Continua.Shared.Application;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// The server's module, run by ModuleApplication: creates and registers every server class,
    /// grouped by area, and advertises the server's services when the application starts.
    /// </summary>
    public class BuildsServerModule : IModule
    {
        public void OnModuleSetup(ContainerBuilder builder)
        {
            RegisterPlugIns();
            RegisterDatabase(builder);
            RegisterSessions(builder);
            RegisterMembership(builder);
            RegisterCore(builder);
            RegisterConfigurationsAndRepositories(builder);
            RegisterBuildEngine(builder);
            RegisterUnitTestsAndCleanup(builder);
            RegisterBuilds(builder);
            RegisterServices(builder);
        }

        public void OnModuleStart(IContainer container)
        {
        }

        public void OnModuleStop(IContainer container)
        {
        }

        /// <summary>
        /// The static registrations: DTO mappings, protobuf, actions, plug-in tables.
        /// </summary>
        private static void RegisterPlugIns()
        {
        }

        /// <summary>
        /// The database factory, its mappings and the Dapper data classes.
        /// </summary>
        private static void RegisterDatabase(ContainerBuilder builder)
        {
        }

        /// <summary>
        /// Sessions: the unit of work each service call and background task runs in.
        /// </summary>
        private static void RegisterSessions(ContainerBuilder builder)
        {
        }

        /// <summary>
        /// Users, groups, roles, access control and authorization.
        /// </summary>
        private static void RegisterMembership(ContainerBuilder builder)
        {
        }

        /// <summary>
        /// Projects, server properties and info, property collectors, variable namespaces, shared
        /// resources, the activity stream.
        /// </summary>
        private static void RegisterCore(ContainerBuilder builder)
        {
        }

        /// <summary>
        /// Configurations, repositories and the repository monitor.
        /// </summary>
        private static void RegisterConfigurationsAndRepositories(ContainerBuilder builder)
        {
            builder.RegisterType<ConfigurationManager>().As<IConfigurationManager>().InstancePerLifetimeScope();
            builder.RegisterType<Repositories.RepositoryManager>().As<Repositories.IRepositoryManager>().InstancePerLifetimeScope();
            builder.RegisterType<Repositories.RepositoryMonitor>().As<Repositories.IRepositoryMonitor>().As<IStartableSingleton>().As<IStoppableSingleton>().SingleInstance();
        }

        /// <summary>
        /// The build controller and queue, the stage queue and the agents.
        /// </summary>
        private static void RegisterBuildEngine(ContainerBuilder builder)
        {
        }

        /// <summary>
        /// Unit-test results and the build expiration policies.
        /// </summary>
        private static void RegisterUnitTestsAndCleanup(ContainerBuilder builder)
        {
        }

        /// <summary>
        /// The builds module's managers, controllers, caches, monitors and messaging.
        /// </summary>
        private static void RegisterBuilds(ContainerBuilder builder)
        {
        }

        /// <summary>
        /// The WCF services, registered as their contracts (ContinuaDIInstanceProvider resolves the
        /// contract per call).
        /// </summary>
        private static void RegisterServices(ContainerBuilder builder)
        {
        }
    }
}
