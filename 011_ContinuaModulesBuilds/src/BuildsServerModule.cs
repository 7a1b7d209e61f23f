using Autofac;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Services.DataTransferObjects;
using Continua.Modules.Builds.Triggers;
using Continua.Shared.Application;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Continua.Shared.Data.Hibernate;
using Continua.Shared.Extensibility;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Variables;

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
            VariableDTOMappings.ConfigureVariables();
            Shared.Expressions.ExpressionDTOMappings.Configure();
            BuildDTOMappings.Configure();
            Continua.Common.Services.ProtoConfigure.ConfigureProtoBuf(100);
            Continua.Stepping.ActionRegistration.Register();
            Actions.ActionRegistration.Register();
            Shared.PropertyCollectors.PropertyCollectorPlugInRegistration.Register();
            PropertyCollectors.PropertyCollectorPlugInRegistration.Register();
            MetricCalculatorPlugInRegistration.Register();
            TriggerPlugInRegistration.Register();
            RepositoryPlugInRegistration.Register();
            BuildsPermissionSetRegistration.Register();
            TypeRegistry<BuildEventHandlerPlugIn>.Register<TagRepositoryBuildEventHandlerPlugIn>();
        }

        /// <summary>
        /// The database factory, its mappings and the Dapper data classes.
        /// </summary>
        private static void RegisterDatabase(ContainerBuilder builder)
        {
            // The broker is made here because the entity listener that the session factory is
            // built with publishes through it; it is started in OnModuleStart.
            var messageBroker = new MessageBroker(Log.Write);
            var databaseFactory = new NHibernateDatabaseFactory(Log.Write);
            databaseFactory.RegisterMappings(typeof(BuildsServerModule).Assembly);
            databaseFactory.InitialiseDatabase(new EntityEventListener(messageBroker, Log.Write));

            builder.RegisterInstance(messageBroker).As<IMessageBroker>();
            builder.RegisterInstance(databaseFactory).As<IDatabaseFactory>();
            builder.RegisterType<VersionData>().As<IVersionData>().SingleInstance();
            builder.RegisterType<Data.Dapper.BuildData>().AsSelf();
            builder.RegisterType<Data.Dapper.BuildExpiryPolicyData>().AsSelf();
            builder.RegisterType<Data.Dapper.ChangesetData>().AsSelf();
            builder.RegisterType<Data.Dapper.ConfigurationData>().As<Data.Dapper.IConfigurationData>().AsSelf();
            builder.RegisterType<Data.Dapper.RepositoryData>().AsSelf();
            builder.RegisterType<Data.Dapper.StageData>().AsSelf();
            builder.RegisterType<Data.Dapper.UnitTestData>().AsSelf();
            builder.RegisterType<Data.PostgreSql.PostgreSqlData>().AsSelf();
            builder.RegisterType<Data.SqlServer.SqlServerData>().AsSelf();
        }

        /// <summary>
        /// Sessions: the unit of work each service call and background task runs in.
        /// </summary>
        private static void RegisterSessions(ContainerBuilder builder)
        {
            builder.RegisterType<Session>().As<ISession>().InstancePerLifetimeScope();
            builder.RegisterType<SessionFactory>().As<ISessionFactory>().SingleInstance();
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
