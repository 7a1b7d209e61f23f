/*
 * Sets up the server's Autofac container, then starts what must run once the container exists.
 * OnModuleSetup first fills static registries and DTO mappings. It then creates and initialises
 * the NHibernate database factory straight away. Next it registers the rest by area: managers and
 * services get one instance per lifetime scope, and controllers, caches, queues and monitors are
 * single instances, several also exposed as IStartableSingleton or IStoppableSingleton.
 * OnModuleStart takes the built container, starts the message broker, stores default data,
 * schedules the cleanup and registers every service contract with the service directory;
 * OnModuleStop does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Continua.Common.Services.Contracts;
using Continua.Membership;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Configurations.Cache;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.EventHandlers.Interfaces;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Modules.Builds.ImportExport;
using Continua.Modules.Builds.ImportExport.Export;
using Continua.Modules.Builds.Interfaces;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds.Metrics;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.Services;
using Continua.Modules.Builds.Services.DataTransferObjects;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Modules.Builds.Triggers;
using Continua.Modules.Builds.Variables;
using Continua.Services;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Continua.Shared.Data.Hibernate;
using Continua.Shared.Descriptors;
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
        /// <summary>
        /// RegisterPlugIns fills static registries and doesn't use the builder; RegisterDatabase
        /// does real work at this point, creating and initialising the database factory before any
        /// later registration.
        /// </summary>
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

        /// <summary>
        /// Runs after the container is built, so every Resolve here returns a real instance.
        /// </summary>
        public void OnModuleStart(IContainer container)
        {
            // Builds: the broker delivers from now on; the replacement queue subscribes when made.
            container.Resolve<IMessageBroker>().Start();
            // The returned object is discarded; resolving it creates the single instance now
            // rather than on first use.
            container.Resolve<IVariableReferenceReplacementQueue>();

            // Core: the fixed and default property collectors, the default issue connectors.
            CreateDefaults(container);

            // Cleanup: the policies' daily runs.
            ScheduleCleanup(container);

            // Builds: the services the web calls over the named pipe.
            var serviceDirectory = container.Resolve<IServiceDirectory>();
            // The directory gets the same contracts and classes that RegisterServices put in the
            // container; only the artifact transfer and file streaming services pass true.
            serviceDirectory.Register<IArtifactService, ArtifactService>();
            serviceDirectory.Register<IArtifactTransferService, ArtifactTransferService>(true);
            serviceDirectory.Register<IBuildEventHandlerService, BuildEventHandlerService>();
            serviceDirectory.Register<IBuildExpirationPolicyService, BuildExpirationPolicyService>();
            serviceDirectory.Register<IBuildLogService, BuildLogService>();
            serviceDirectory.Register<IBuildService, BuildService>();
            serviceDirectory.Register<IBuildUIService, BuildUIService>();
            serviceDirectory.Register<IConfigurationMetricsService, ConfigurationMetricsService>();
            serviceDirectory.Register<IConfigurationService, ConfigurationService>();
            serviceDirectory.Register<IFileStreamingService, FileStreamingService>(true);
            serviceDirectory.Register<IImportExportService, ImportExportService>();
            serviceDirectory.Register<IIssueService, IssueService>();
            serviceDirectory.Register<IProjectService, ProjectService>();
            serviceDirectory.Register<IRepositoryService, RepositoryService>();
            serviceDirectory.Register<ISharedResourceService, SharedResourceService>();
            serviceDirectory.Register<ITriggerService, TriggerService>();
            serviceDirectory.Register<IUnitTestService, UnitTestService>();
            serviceDirectory.Register<IVariablesService, VariablesService>();

            // Membership
            serviceDirectory.Register<IMembershipService, MembershipService>();

            // Core
            serviceDirectory.Register<ICoreService, CoreService>();

            // Builds, kept last: the agents' services, which agents on other machines call over TCP
            // (RegisterIP, where the start ends under Mono: README, Known limits).
            serviceDirectory.Register<IAgentCallbackService, AgentCallbackService>();
            // Each agent contract is registered twice, once by Register like the others and once
            // by RegisterIP.
            serviceDirectory.RegisterIP<IAgentCallbackService, AgentCallbackService>();
            serviceDirectory.Register<IAgentRegistrationService, AgentRegistrationService>();
            serviceDirectory.RegisterIP<IAgentRegistrationService, AgentRegistrationService>();
        }

        /// <summary>
        /// The module does no work when it stops.
        /// </summary>
        public void OnModuleStop(IContainer container)
        {
        }

        /// <summary>
        /// Stores at each start what the server holds from the first: the fixed and default property
        /// collectors and the default issue connectors.
        /// </summary>
        public static void CreateDefaults(IContainer container)
        {
            // Public and static, taking the built container; the defaults from both managers are
            // written by the one SaveChanges after both calls.
            using (var session = container.Resolve<ISessionFactory>().CreateSessionAsSystem())
            {
                // global:: starts the lookup at the root namespace rather than inside
                // Continua.Modules.Builds.
                session.Resolve<global::Continua.Properties.IPropertyCollectorManager>().CreateDefaults();
                session.Resolve<IIssueManager>().CreateDefaults();
                session.Database.SaveChanges();
            }
        }

        /// <summary>
        /// Cleanup: each minute, the rules of every policy whose hour (server time) has come today
        /// and that has not run since, for the policy's scope, each in a session of its own;
        /// ExecutePolicies sets the policy's LastExecuted.
        /// </summary>
        public static void ScheduleCleanup(IContainer container)
        {
            // Resolved once when the task is scheduled; each run opens its own system sessions
            // from it.
            var sessionFactory = container.Resolve<ISessionFactory>();
            // Runs each minute under the name BuildCleanup; finding the due policies and executing
            // them happen in separate sessions.
            container.Resolve<IApplicationScheduler>().AddTask("BuildCleanup", TimeSpan.FromMinutes(1), () =>
            {
                List<BuildCleanupPolicy> due;
                using (var session = sessionFactory.CreateSessionAsSystem())
                {
                    // All policies are loaded, then filtered in memory. For HourToExecute 2, hour
                    // is today at 02:00 local time. At 02:01 a policy last run yesterday, or never
                    // (null counts as DateTime.MinValue), is due, because LastExecuted is compared
                    // with that hour converted to UTC. Once ExecutePolicies sets LastExecuted, the
                    // policy is not due again until tomorrow at 02:00. A server started at 15:00
                    // still runs the policy once that day, since only hour <= now is required.
                    due = (from policy in session.Database.Query<BuildCleanupPolicy>(false).ToList()
                           let hour = DateTime.Today.AddHours(policy.HourToExecute)
                           where hour <= DateTime.Now && (policy.LastExecuted ?? DateTime.MinValue) < hour.ToUniversalTime()
                           select policy).ToList();
                }

                // The due list is fixed and its session closed before any policy runs; two due
                // policies with the same project and configuration each call ExecutePolicies.
                foreach (var policy in due)
                {
                    using (var session = sessionFactory.CreateSessionAsSystem())
                        session.Resolve<IBuildExpirationPolicyManager>().ExecutePolicies(projectId: policy.ProjectId, configurationId: policy.ConfigurationId);
                }
            }, TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// The static registrations: DTO mappings, protobuf, actions, plug-in tables.
        /// </summary>
        private static void RegisterPlugIns()
        {
            // These run before any builder registration and change only static state.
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
            // One build event handler plug-in is added directly to the static TypeRegistry.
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
            // The factory is created, given this assembly's mappings and initialised now, during
            // setup; the mappings are registered before InitialiseDatabase.
            var databaseFactory = new NHibernateDatabaseFactory(Log.Write);
            databaseFactory.RegisterMappings(typeof(BuildsServerModule).Assembly);
            // The listener gets the same broker that is registered below as IMessageBroker, so the
            // container and the database listener share one object.
            databaseFactory.InitialiseDatabase(new EntityEventListener(messageBroker, Log.Write));

            // RegisterInstance hands out these existing objects instead of creating new ones.
            builder.RegisterInstance(messageBroker).As<IMessageBroker>();
            builder.RegisterInstance(databaseFactory).As<IDatabaseFactory>();
            // VersionData is a single instance; the Dapper data classes below use Autofac's
            // default lifetime, a new instance for each resolution.
            builder.RegisterType<VersionData>().As<IVersionData>().SingleInstance();
            builder.RegisterType<Data.Dapper.BuildData>().AsSelf();
            builder.RegisterType<Data.Dapper.BuildExpiryPolicyData>().AsSelf();
            builder.RegisterType<Data.Dapper.ChangesetData>().AsSelf();
            // ConfigurationData is the only data class here that is also exposed through an
            // interface.
            builder.RegisterType<Data.Dapper.ConfigurationData>().As<Data.Dapper.IConfigurationData>().AsSelf();
            builder.RegisterType<Data.Dapper.RepositoryData>().AsSelf();
            builder.RegisterType<Data.Dapper.StageData>().AsSelf();
            builder.RegisterType<Data.Dapper.UnitTestData>().AsSelf();
            // Both the PostgreSQL and the SQL Server data classes are registered; nothing here
            // decides which one a caller resolves.
            builder.RegisterType<Data.PostgreSql.PostgreSqlData>().AsSelf();
            builder.RegisterType<Data.SqlServer.SqlServerData>().AsSelf();
        }

        /// <summary>
        /// Sessions: the unit of work each service call and background task runs in.
        /// </summary>
        private static void RegisterSessions(ContainerBuilder builder)
        {
            // Each lifetime scope gets one Session, while the factory is shared by all.
            builder.RegisterType<Session>().As<ISession>().InstancePerLifetimeScope();
            builder.RegisterType<SessionFactory>().As<ISessionFactory>().SingleInstance();
        }

        /// <summary>
        /// Users, groups, roles, access control and authorization.
        /// </summary>
        private static void RegisterMembership(ContainerBuilder builder)
        {
            // Permission sets go into the static TypeRegistry, not the container;
            // BuildsPermissionSetRegistration in RegisterPlugIns adds more.
            TypeRegistry<PermissionSet>.Register<AdministrationPermissionSet>();
            TypeRegistry<PermissionSet>.Register<ProjectsPermissionSet>();
            builder.RegisterType<AuthorizationManager>().As<IAuthorizationManager>().InstancePerLifetimeScope();
            builder.RegisterType<AclManager>().As<IAclManager>().InstancePerLifetimeScope();
            builder.RegisterType<UserManager>().As<IUserManager>().InstancePerLifetimeScope();
            builder.RegisterType<GroupManager>().As<IGroupManager>().InstancePerLifetimeScope();
            builder.RegisterType<RoleManager>().As<IRoleManager>().InstancePerLifetimeScope();
            // MembershipService is registered with its area rather than in RegisterServices, and
            // OnModuleStart adds it to the service directory.
            builder.RegisterType<MembershipService>().As<IMembershipService>().InstancePerLifetimeScope();
        }

        /// <summary>
        /// Projects, server properties and info, property collectors, variable namespaces, shared
        /// resources, the activity stream.
        /// </summary>
        private static void RegisterCore(ContainerBuilder builder)
        {
            // Static mapping setup, done while registering and after RegisterDatabase has already
            // initialised the factory.
            CoreDTOMappings.Configure();
            // The global:: prefixes pick the root Continua namespaces for these core types.
            builder.RegisterType<global::Continua.Projects.ProjectManager>().As<global::Continua.Projects.IProjectManager>().InstancePerLifetimeScope();
            builder.RegisterType<global::Continua.Properties.ServerPropertyManager>().As<global::Continua.Properties.IServerPropertyManager>().InstancePerLifetimeScope();
            // ServerInfo is the only single instance in this group.
            builder.RegisterType<ServerInfo>().As<IServerInfo>().SingleInstance();
            builder.RegisterType<global::Continua.Properties.PropertyCollectorManager>().As<global::Continua.Properties.IPropertyCollectorManager>().InstancePerLifetimeScope();
            builder.RegisterType<global::Continua.Variables.VariableNamespaceManager>().As<global::Continua.Variables.IVariableNamespaceManager>().InstancePerLifetimeScope();
            builder.RegisterType<global::Continua.SharedResources.SharedResourceManager>().As<global::Continua.SharedResources.ISharedResourceManager>().InstancePerLifetimeScope();
            builder.RegisterType<global::Continua.ActivityStream.ActivityStreamManager>().As<global::Continua.ActivityStream.IActivityStreamManager>().InstancePerLifetimeScope();
            // Like MembershipService, CoreService is registered with its area instead of in
            // RegisterServices.
            builder.RegisterType<CoreService>().As<ICoreService>().InstancePerLifetimeScope();
        }

        /// <summary>
        /// Configurations, repositories and the repository monitor.
        /// </summary>
        private static void RegisterConfigurationsAndRepositories(ContainerBuilder builder)
        {
            builder.RegisterType<ConfigurationManager>().As<IConfigurationManager>().InstancePerLifetimeScope();
            builder.RegisterType<Repositories.RepositoryManager>().As<Repositories.IRepositoryManager>().InstancePerLifetimeScope();
            // One SingleInstance registration exposed three ways, so the monitor contract, the
            // startable list and the stoppable list all get the same object.
            builder.RegisterType<Repositories.RepositoryMonitor>().As<Repositories.IRepositoryMonitor>().As<IStartableSingleton>().As<IStoppableSingleton>().SingleInstance();
        }

        /// <summary>
        /// The build controller and queue, the stage queue and the agents.
        /// </summary>
        private static void RegisterBuildEngine(ContainerBuilder builder)
        {
            // BuildController is exposed as startable only, while the queue is both startable and
            // stoppable.
            builder.RegisterType<BuildController>().As<IBuildController>().As<IStartableSingleton>().SingleInstance();
            // A single instance, so every caller shares one queue and its lock.
            builder.RegisterType<BuildQueue>().As<IBuildQueue>().As<IStartableSingleton>().As<IStoppableSingleton>().SingleInstance();
            builder.RegisterType<Agents.ServerAgentController>().As<Agents.IServerAgentController>().SingleInstance();
            // The agent manager gets one instance per lifetime scope, while the agent controller
            // and the compatibility cache are shared.
            builder.RegisterType<Agents.ServerAgentManager>().As<Agents.IServerAgentManager>().InstancePerLifetimeScope();
            builder.RegisterType<Agents.ServerAgentCompatibilityCache>().As<Agents.IServerAgentCompatibilityCache>().SingleInstance();
        }

        /// <summary>
        /// Unit-test results and the build expiration policies.
        /// </summary>
        private static void RegisterUnitTestsAndCleanup(ContainerBuilder builder)
        {
            builder.RegisterType<UnitTests.UnitTestManager>().As<UnitTests.IUnitTestManager>().InstancePerLifetimeScope();
            // ScheduleCleanup resolves this manager in a session of its own for each due policy.
            builder.RegisterType<BuildExpirationPolicyManager>().As<IBuildExpirationPolicyManager>().InstancePerLifetimeScope();
        }

        /// <summary>
        /// The builds module's managers, controllers, caches, monitors and messaging.
        /// </summary>
        private static void RegisterBuilds(ContainerBuilder builder)
        {
            // The managers get one instance per lifetime scope; the controllers, caches and queues
            // further down are single instances.
            builder.RegisterType<ArtifactManager>().As<IArtifactManager>().InstancePerLifetimeScope();
            builder.RegisterType<BuildManager>().As<IBuildManager>().InstancePerLifetimeScope();
            builder.RegisterType<BuildSummaryManager>().As<IBuildSummaryManager>().InstancePerLifetimeScope();
            builder.RegisterType<BuildEventBuildManager>().As<IBuildEventBuildManager>().InstancePerLifetimeScope();
            builder.RegisterType<BuildEventRepositoryManager>().As<IBuildEventRepositoryManager>().InstancePerLifetimeScope();
            builder.RegisterType<ChangesetManager>().As<IChangesetManager>().InstancePerLifetimeScope();
            builder.RegisterType<ChangesetUpdateManager>().As<IChangesetUpdateManager>().InstancePerLifetimeScope();
            builder.RegisterType<ExportManager>().As<IExportManager>().InstancePerLifetimeScope();
            builder.RegisterType<ImportManager>().As<IImportManager>().InstancePerLifetimeScope();
            builder.RegisterType<ImportExportManager>().As<IImportExportManager>().InstancePerLifetimeScope();
            builder.RegisterType<ImportValidationManager>().As<IImportValidationManager>().InstancePerLifetimeScope();
            builder.RegisterType<IssueManager>().As<IIssueManager>().InstancePerLifetimeScope();
            builder.RegisterType<TriggerManager>().As<ITriggerManager>().InstancePerLifetimeScope();
            builder.RegisterType<VariableManager>().As<IVariableManager>().InstancePerLifetimeScope();
            // MetricsManager and PropertyBatchCollectionManager are single instances, unlike the
            // other managers here.
            builder.RegisterType<MetricsManager>().As<IMetricsManager>().SingleInstance();
            builder.RegisterType<SharedResourceLockManager>().As<ISharedResourceLockManager>().InstancePerLifetimeScope();
            builder.RegisterType<PropertyBatchCollectionManager>().As<IPropertyBatchCollectionManager>().SingleInstance();
            builder.RegisterType<AgentDescriptorCache>().As<IAgentDescriptorCache>().SingleInstance();
            builder.RegisterType<BuildStatusMessageQueue>().As<IBuildStatusMessageQueue>().SingleInstance();
            builder.RegisterType<BuildUIDataCache>().As<IBuildUIDataCache>().As<IStartableSingleton>().SingleInstance();
            builder.RegisterType<ViewableConfigurationCache>().As<IViewableConfigurationCache>().As<IStartableSingleton>().SingleInstance();
            builder.RegisterType<ImportExportSessionManager>().As<IImportExportSessionManager>().As<IStartableSingleton>().SingleInstance();
            builder.RegisterType<SharedResourceLockController>().As<ISharedResourceLockController>().As<IStartableSingleton>().SingleInstance();
            // IssueController, TriggerController and TriggerMonitor are exposed only through the
            // startable and stoppable lists, not under a contract of their own.
            builder.RegisterType<IssueController>().As<IStartableSingleton>().SingleInstance();
            builder.RegisterType<TriggerController>().As<IStartableSingleton>().SingleInstance();
            builder.RegisterType<LogSessionManager>().As<ILogSessionManager>().As<IStoppableSingleton>().SingleInstance();
            builder.RegisterType<VariableController>().As<IVariableController>().As<IStoppableSingleton>().SingleInstance();
            builder.RegisterType<BuildEventHandlerController>().As<IBuildEventHandlerController>().As<IStoppableSingleton>().SingleInstance();
            // OnModuleStart resolves this singleton so that it exists from the start.
            builder.RegisterType<VariableReferenceReplacementQueue>().As<IVariableReferenceReplacementQueue>().As<IStoppableSingleton>().SingleInstance();
            // Exposed as both startable and stoppable, like BuildQueue.
            builder.RegisterType<StageQueue>().As<IStageQueue>().As<IStartableSingleton>().As<IStoppableSingleton>().SingleInstance();
            builder.RegisterType<TriggerMonitor>().As<IStartableSingleton>().As<IStoppableSingleton>().SingleInstance();
        }

        /// <summary>
        /// The WCF services, registered as their contracts (ContinuaDIInstanceProvider resolves the
        /// contract per call).
        /// </summary>
        private static void RegisterServices(ContainerBuilder builder)
        {
            // Every contract here, together with IMembershipService and ICoreService from their
            // areas, is also added to the service directory in OnModuleStart.
            builder.RegisterType<AgentCallbackService>().As<IAgentCallbackService>().InstancePerLifetimeScope();
            builder.RegisterType<AgentRegistrationService>().As<IAgentRegistrationService>().InstancePerLifetimeScope();
            builder.RegisterType<ArtifactService>().As<IArtifactService>().InstancePerLifetimeScope();
            builder.RegisterType<ArtifactTransferService>().As<IArtifactTransferService>().InstancePerLifetimeScope();
            builder.RegisterType<BuildEventHandlerService>().As<IBuildEventHandlerService>().InstancePerLifetimeScope();
            builder.RegisterType<BuildExpirationPolicyService>().As<IBuildExpirationPolicyService>().InstancePerLifetimeScope();
            builder.RegisterType<BuildLogService>().As<IBuildLogService>().InstancePerLifetimeScope();
            builder.RegisterType<BuildService>().As<IBuildService>().InstancePerLifetimeScope();
            builder.RegisterType<BuildUIService>().As<IBuildUIService>().InstancePerLifetimeScope();
            builder.RegisterType<ConfigurationMetricsService>().As<IConfigurationMetricsService>().InstancePerLifetimeScope();
            builder.RegisterType<ConfigurationService>().As<IConfigurationService>().InstancePerLifetimeScope();
            builder.RegisterType<FileStreamingService>().As<IFileStreamingService>().InstancePerLifetimeScope();
            builder.RegisterType<ImportExportService>().As<IImportExportService>().InstancePerLifetimeScope();
            builder.RegisterType<IssueService>().As<IIssueService>().InstancePerLifetimeScope();
            builder.RegisterType<ProjectService>().As<IProjectService>().InstancePerLifetimeScope();
            builder.RegisterType<RepositoryService>().As<IRepositoryService>().InstancePerLifetimeScope();
            builder.RegisterType<SharedResourceService>().As<ISharedResourceService>().InstancePerLifetimeScope();
            builder.RegisterType<TriggerService>().As<ITriggerService>().InstancePerLifetimeScope();
            builder.RegisterType<UnitTestService>().As<IUnitTestService>().InstancePerLifetimeScope();
            builder.RegisterType<VariablesService>().As<IVariablesService>().InstancePerLifetimeScope();
        }
    }
}
